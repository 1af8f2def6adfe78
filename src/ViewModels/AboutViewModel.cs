/*
 * Backs the About page with the display version and a localized link text, and opens a URL with
 * the system's default handler by choosing a launch method for the current operating system.
 */
using Avalonia.Controls;
using Avalonia.Media;
using MultiTables.i18n;
using MultiTables.Models;
using MultiTables.Services;
using MultiTables.Views;
using NPOI.SS.UserModel;
using ReactiveUI;
using Svg.Skia;
using System;
using System.Diagnostics;
using System.Reactive;
using System.Runtime.InteropServices;
using Avalonia.Platform.Storage;
using NPOI.XSSF.UserModel;
using Strings = MultiTables.i18n.Strings;
using DynamicData;
using ZXing;
using Color = Avalonia.Media.Color;

namespace MultiTables.ViewModels;

public class AboutViewModel : ViewModelBase
{
    public AboutViewModel()
    {
    }
    public string Version => VersionHelper.GetDisplayVersion();
    public string Url => Strings.ElegirUrl;
    public void OpenUrl(string url)
    {
        try
        {
            // Windows hands the URL to its registered handler through shell execution, Linux
            // passes it to xdg-open and macOS to open; on any other platform nothing is started.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Windows
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // Linux
                Process.Start("xdg-open", url);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // MacOS
                Process.Start("open", url);
            }
        }
        catch
        {
            // Ignorar
        }
    }
}
