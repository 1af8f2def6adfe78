/*
 * Drives the side menu: it shows or hides one of three panels, forwards image, code type and badge
 * actions to the main window view model, and lists the SVG badge icons found among the embedded
 * assets. The selected tab index and the visibility flag together decide which IsTabNActive
 * property is true, and every change to either raises all three. MainVM is assigned after
 * construction, and until then the forwarding commands do nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive;
using System.Security.Cryptography;
using Avalonia.Platform;
using MultiTables.Enums;
using MultiTables.Models;
using ReactiveUI;

namespace MultiTables.ViewModels
{
    public class LeftMenuViewModel : ViewModelBase
    {
        public MainWindowViewModel MainVM { get; set; }
        public ExcelBindingViewModel Excel { get; }
        public KlemmeSettingsViewModel Klemme { get; }
        public ReactiveCommand<string, Unit> SelectTabCommand { get; }
        public ReactiveCommand<Unit, Unit> LoadImageCommand { get; }
        public ReactiveCommand<Unit, Unit> SetCodeTypeCommand { get; }
        public ReactiveCommand<MatrixCodeType?, Unit> SetCodeTypeParamCommand { get; }
        public ReactiveCommand<string, Unit> SelectBadgeCommand { get; }

        private int _selectedTabIndex;
        public int SelectedTabIndex 
        { 
            get => _selectedTabIndex;
            private set { this.RaiseAndSetIfChanged(ref _selectedTabIndex, value); RaiseTabActives(); }
        }

        private bool _isShow;
        public bool IsShow
        {
            get => _isShow;
            set { this.RaiseAndSetIfChanged(ref _isShow, value); RaiseTabActives(); }
        }

        /// <summary>
        /// At most one of these is true. A selected index outside 0..2 makes all three false even
        /// while the panel is shown.
        /// </summary>
        public bool IsTab0Active => SelectedTabIndex == 0 && IsShow;
        public bool IsTab1Active => SelectedTabIndex == 1 && IsShow;
        public bool IsTab2Active => SelectedTabIndex == 2 && IsShow;

        private void RaiseTabActives()
        {
            this.RaisePropertyChanged(nameof(IsTab0Active));
            this.RaisePropertyChanged(nameof(IsTab1Active));
            this.RaisePropertyChanged(nameof(IsTab2Active));
        }

        public ObservableCollection<BadgesItem> Badges { get; } = new();

        public LeftMenuViewModel(ExcelBindingViewModel excel, KlemmeSettingsViewModel klemme)
        {
            Excel = excel;
            Klemme = klemme;

            // The command parameter arrives as a string, and text that does not parse as an
            // integer is ignored.
            SelectTabCommand = ReactiveCommand.Create<string>(tabStr =>
            {
                if (int.TryParse(tabStr, out int index)) ToggleTab(index);
            });
            // The null-conditional calls make these commands no-ops while MainVM is unset.
            // SetCodeTypeCommand passes null, and SetCodeTypeParamCommand passes its own argument.
            LoadImageCommand = ReactiveCommand.Create(() => MainVM?.LoadImage());
            SetCodeTypeCommand = ReactiveCommand.Create(() => MainVM?.SetCodeType(null));
            SetCodeTypeParamCommand = ReactiveCommand.Create<MatrixCodeType?>(type => MainVM?.SetCodeType(type));
            SelectBadgeCommand = ReactiveCommand.Create<string>(path => MainVM?.SetBadge(path));
            LoadBadges();
        }

        /// <summary>
        /// Pressing the tab that is already open hides the panel. Any other press selects that tab
        /// and shows the panel, so pressing tab 1 while tab 0 is open switches panels in one step.
        /// </summary>
        private void ToggleTab(int index)
        {
            if (IsShow && SelectedTabIndex == index)
            {
                IsShow = false;
            }
            else
            {
                SelectedTabIndex = index;
                IsShow = true;
            }
        }

        /// <summary>
        /// Runs once, from the constructor. Files are kept by a case-insensitive ".svg" extension
        /// check, and each badge stores the full avares URI of its asset as its IconPath.
        /// </summary>
        private void LoadBadges()
        {
            var uri = new Uri("avares://MultiTables/Assets/Badges/");
            var assets = AssetLoader.GetAssets(uri, uri);

            foreach (var asset in assets)
            {
                if(Path.GetExtension(asset.AbsolutePath).ToLower() != ".svg")
                    continue;

                var item = new BadgesItem { IconPath = asset.AbsoluteUri};
                Badges.Add(item);
            }
        }
    }
}
