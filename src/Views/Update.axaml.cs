/*
 * Code-behind for the update window: once the window has opened, it starts the view model's update
 * check, whose state the bound controls then display.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using MultiTables.ViewModels;

namespace MultiTables.Views
{
    public partial class Update : Window
    {
        public Update()
        {
            InitializeComponent();
        }

        protected override async void OnOpened(EventArgs e)
        {
            base.OnOpened(e);

            // Запускаем проверку обновлений при открытии окна
            if (DataContext is UpdateViewModel viewModel)
            {
                // Nothing runs when DataContext is null or not an UpdateViewModel.
                await viewModel.CheckForUpdateAsync();
            }
        }
    }
}
