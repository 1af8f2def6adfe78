using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Controls.Primitives;
using MultiTables.Models;
using MultiTables.Services;
using MultiTables.ViewModels;
using MultiTables.i18n;
using MultiTables.Dialogues;
using ReactiveUI;
namespace MultiTables.Views;

public partial class MainWindow : Window
{
}
