/*
 * Drives each designer job end to end through the services that App.CreateServices joins, mostly
 * through a MainWindowViewModel that NewMain takes from a fresh provider. Commands run by
 * subscribing to their Execute observables. Tests that need visuals show MainWindow or a dialog
 * headlessly, send it key, mouse and click input, and run queued dispatcher jobs before inspecting
 * visual or logical descendants. Results that arrive later, such as cached stack images, rendered
 * text and undo history, are awaited through Until rather than asserted at once.
 */
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using MultiTables.Enums;
using MultiTables.Models;
using MultiTables.Services;
using MultiTables.ViewModels;
using MultiTables.Views;
using NPOI.XSSF.UserModel;
using Xunit;
using static MultiTables.Tests.TestApp;

namespace MultiTables.Tests;

/// <summary>One test per job of the designer, each through the services App.CreateServices joins.</summary>
public class JobTests
{
    /// <summary>
    /// Each call builds a new service provider, so view models from separate calls share none of
    /// its singletons; the provider is also handed out for tests that resolve services directly.
    /// </summary>
    internal static MainWindowViewModel NewMain(out ServiceProvider services)
    {
        services = App.CreateServices();
        return services.GetRequiredService<MainWindowViewModel>();
    }

    internal static Section FirstSection(StackElements stack) => stack.ElementsList[0].Sections[0];

    [AvaloniaFact]
    public void Stacks_sections_and_elements_are_added_edited_reordered_and_deleted()
    {
        var vm = NewMain(out var services);
        vm.BorderThick = 3;
        // ReactiveUI's Execute returns an observable that does nothing until it is subscribed, so
        // each command call ends with Subscribe; these two calls add two stacks.
        vm.AddNewElement.Execute(null!).Subscribe();
        vm.AddNewElement.Execute(null!).Subscribe();
        var first = vm.ListStackElements[0];
        // The new stack's first section is numbered 1, and the stack takes the BorderThick of 3
        // that was set on the view model before it was added.
        Assert.Equal(("1", 3), (FirstSection(first).Text, first.BorderThick));

        // AddRowCommand gives the stack a second element, and raising SectionsCount to 3 fills the
        // first element with sections numbered 1, 2 and 3.
        first.AddRowCommand.Execute().Subscribe();
        first.ElementsList[0].SectionsCount = 3;
        Assert.Equal(2, first.ElementsList.Count);
        Assert.Equal(new[] { "1", "2", "3" }, first.ElementsList[0].Sections.Select(s => s.Text));

        // A press with both modifier flags false makes this section the only selection, so
        // SectionFontUp acts on it and it stays active.
        vm.OnSectionPressed(FirstSection(first), false, false);
        vm.SectionFontUp.Execute().Subscribe();
        Assert.Same(FirstSection(first), vm.ActiveSection);
        Assert.Equal(42, FirstSection(first).FontSize);

        // Moving index 0 to 1 through the shared stack service shows up at once in the view
        // model's list.
        services.GetRequiredService<IStackElementsService>().MoveStackElement(0, 1);
        Assert.Same(first, vm.ListStackElements[1]);

        // The assertion shows that DeleteSelectedCommand removes the other stack and keeps this
        // one, whose IsPrinting was cleared just before.
        first.IsPrinting = false;
        vm.DeleteSelectedCommand.Execute().Subscribe();
        Assert.Same(first, Assert.Single(vm.ListStackElements));
    }

    [AvaloniaFact]
    public void Canvas_hot_keys_select_undo_and_zoom()
    {
        var vm = NewMain(out _);
        var window = new MainWindow { DataContext = vm };
        window.Show();
        vm.AddNewElement.Execute(null!).Subscribe();
        Dispatcher.UIThread.RunJobs();

        // Ctrl+A selects every section on the canvas; the single new stack has one section, so the
        // count is 1.
        window.KeyPress(Key.A, RawInputModifiers.Control, PhysicalKey.A, "a");
        Assert.Equal(1, vm.SelectionCount);

        // One Ctrl wheel step is expected to bring ViewScale to 1.1, compared to three decimal
        // places.
        window.MouseWheel(new Point(400, 300), new Vector(0, 1), RawInputModifiers.Control);
        Assert.Equal(1.1, vm.ViewScale, 3);

        // Delete on a section holding an SVG clears its media, so both the SVG flag and the image
        // path are reset.
        vm.ActiveSection.ImagePath = SaveSvg("key.svg");
        Assert.True(vm.ActiveSection.IsSvg);
        window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        Assert.False(vm.ActiveSection.IsSvg);
        Assert.Null(vm.ActiveSection.ImagePath);
        window.Close();
    }

    [AvaloniaFact]
    public void Canvas_sections_show_their_media_width_and_selection()
    {
        var vm = NewMain(out _);
        var window = new MainWindow { DataContext = vm };
        window.Show();
        vm.AddNewElement.Execute(null!).Subscribe();
        var element = vm.ListStackElements[0].ElementsList[0];
        element.SectionsCount = 2;
        var (media, plain) = (element.Sections[0], element.Sections[1]);
        var png = Path.Combine(Root, "canvas.png");
        // A generated QR code saved as PNG gives the first section a raster image while the second
        // keeps none, so the two views can be told apart.
        MatrixCodeGenerator.GenerateCode("png", MatrixCodeType.QRCode, 64).Save(png);
        media.ImagePath = png;
        Dispatcher.UIThread.RunJobs();

        // View finds a section's border by its name and data context; Overlay takes the second
        // child of the grid inside it, which the later asserts show is visible only for the
        // selected section.
        Border View(Section s) => window.GetVisualDescendants().OfType<Border>().Single(b => b.Name == "SectionBorder" && b.DataContext == s);
        Border Overlay(Section s) => (Border)((Grid)View(s).Child!).Children[1];
        var image = View(media).GetVisualDescendants().OfType<Image>().Single();
        Assert.True(image.IsVisible);
        Assert.Same(media.ImageBitmap, image.Source);
        // The border's laid-out width must match the VisualWidth the model computes, to one
        // decimal place.
        Assert.Equal(media.VisualWidth, View(media).Bounds.Width, 1);
        var handle = window.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Classes.Contains("stack-drag-handle"));
        Assert.Equal(30, ((Grid)handle.Parent!).RowDefinitions[0].ActualHeight, 1);

        // Point (6, 45) in the media section's own coordinates is translated into window space, so
        // the press and release land inside that section and select it.
        var besideImage = View(media).TranslatePoint(new Point(6, 45), window)!.Value;
        window.MouseDown(besideImage, MouseButton.Left);
        window.MouseUp(besideImage, MouseButton.Left);
        Assert.Same(media, vm.ActiveSection);
        Assert.True(Overlay(media).IsVisible);
        Assert.False(Overlay(plain).IsVisible);
        media.ImagePath = SaveSvg("canvas.svg");
        Dispatcher.UIThread.RunJobs();
        Assert.NotNull(View(media).GetVisualDescendants().OfType<Avalonia.Svg.Skia.Svg>().Single(v => v.IsEffectivelyVisible).Picture);

        // Records every property change the view model raises, so that after a font step and a
        // Delete the selection summary properties for font size and code are shown to be
        // refreshed.
        var raised = new List<string?>();
        vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        vm.SectionFontUp.Execute().Subscribe();
        window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        Assert.Contains(nameof(vm.SelectionFontSize), raised);
        Assert.Contains(nameof(vm.SelectionIsCode), raised);
        window.Close();
    }

    [AvaloniaFact]
    public void Klemme_generator_numbers_columns_from_its_inputs()
    {
        var vm = NewMain(out _);
        vm.AddNewElement.Execute(null!).Subscribe();
        var klemme = vm.LeftMenuViewModel.Klemme;
        // Vertical with 2 rows and 3 columns yields three stacks of two labels; numbers start at
        // 10 and rise by 5, so the six labels run from X10 to 10 + 5 × 5 = X35. The count of three
        // shows the stack added earlier is not kept.
        klemme.KlemmeDirectionIndex = (int)KlemmeDirection.Vertical;
        klemme.KlemmeRows = 2;
        klemme.KlemmeColumns = 3;
        klemme.KlemmeStartNumber = 10;
        klemme.KlemmeStep = 5;
        klemme.KlemmePrefix = "X";
        klemme.GenerateKlemmeCommand.Execute().Subscribe();

        Assert.Equal(3, vm.ListStackElements.Count);
        Assert.Equal(new[] { "X10", "X15", "X20", "X25", "X30", "X35" },
            vm.ListStackElements.SelectMany(s => s.ElementsList).Select(e => e.Sections[0].Text));
        Assert.True(vm.IsCombinedWidth);
    }

    [AvaloniaFact]
    public async Task Excel_column_bound_to_an_element_shows_its_values()
    {
        var vm = NewMain(out var services);
        var excel = vm.LeftMenuViewModel.Excel;
        // An in-memory workbook holds a header in B1 and values in B2 and B3; handing it to the
        // picker selects its first sheet, Data.
        var workbook = new XSSFWorkbook();
        var sheet = workbook.CreateSheet("Data");
        sheet.CreateRow(0).CreateCell(1).SetCellValue("Name");
        sheet.CreateRow(1).CreateCell(1).SetCellValue("K1");
        sheet.CreateRow(2).CreateCell(1).SetCellValue("K2");
        var picker = services.GetRequiredService<ExcelCellPickerWindowViewModel>();
        picker.FileExcel = workbook;
        Assert.Equal("Data", picker.SheetName);

        vm.AddNewElement.Execute(null!).Subscribe();
        excel.CreateNewParamCommand.Execute().Subscribe();
        var link = Assert.Single(excel.StackLinks);
        // From B2 the picker reads K1 and K2 down the column; the section text refers to the link
        // as <$ followed by its element id and >.
        link.ExcelAddress = "=Data!B2";
        link.ListOfValues = picker.ReadValues(link.ExcelAddress);
        FirstSection(vm.ListStackElements[0]).Text = "Klemme <$" + link.ElementId + ">";
        // With the first stack as template and two values, GenerateAll leaves two stacks. Awaiting
        // the command's observable yields a task, which is awaited in turn.
        excel.IsFirstTemplate = true;
        await await excel.GenerateAll.Execute();

        Assert.Equal(2, vm.ListStackElements.Count);
        // Rendered text appears later, so the last stack is awaited through Until before the first
        // is checked directly; a second run still leaves two stacks, not four.
        await Until(() => FirstSection(vm.ListStackElements[1]).RenderedText == "Klemme K2");
        Assert.Equal("Klemme K1", FirstSection(vm.ListStackElements[0]).RenderedText);
        await await excel.GenerateAll.Execute();
        Assert.Equal(2, vm.ListStackElements.Count);

        // The sheet selector follows a second workbook and shows its first sheet.
        workbook.CreateSheet("Spare");
        // Reassigning the same workbook, now with a second sheet, lets the combo box pick Spare; a
        // new three-sheet workbook must then reset both the combo box and SheetName to its first
        // sheet.
        picker.FileExcel = workbook;
        var window = new ExcelCellPickerWindow { DataContext = picker };
        window.Show();
        var sheets = window.GetVisualDescendants().OfType<ComboBox>().Single();
        sheets.SelectedIndex = 1;
        Assert.Equal("Spare", picker.SheetName);
        var next = new XSSFWorkbook();
        next.CreateSheet("Next");
        next.CreateSheet("Other");
        next.CreateSheet("Last");
        picker.FileExcel = next;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal((3, "Next", "Next"), (sheets.ItemCount, sheets.SelectionBoxItem, picker.SheetName));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Media_image_svg_eps_badge_and_codes_fill_the_selected_section()
    {
        var vm = NewMain(out _);
        vm.AddNewElement.Execute(null!).Subscribe();
        var section = FirstSection(vm.ListStackElements[0]);
        vm.SelectAllSections();

        var png = Path.Combine(Root, "pic.png");
        MatrixCodeGenerator.GenerateCode("png", MatrixCodeType.QRCode, 64).Save(png);
        section.ImagePath = png;
        Assert.NotNull(section.ImageBitmap);

        section.ImagePath = SaveSvg("pic.svg");
        Assert.True(section.IsSvg);
        Assert.Contains("<svg", section.SvgContent);

        var eps = Path.Combine(Root, "pic.eps");
        // The minimal EPS has a bounding box and one rf line with 0 0 10 10; the converted SVG is
        // expected to carry a rect with the same numbers.
        File.WriteAllText(eps, "%!PS-Adobe-3.0 EPSF-3.0\n%%BoundingBox: 0 0 20 20\n0 0 10 10 rf\n");
        section.ImagePath = eps;
        Assert.True(section.IsSvg);
        Assert.Contains("<rect x=\"0\" y=\"0\" width=\"10\" height=\"10\"/>", section.SvgContent);

        vm.SetBadge("avares://MultiTables/Assets/Badges/blank.svg");
        Assert.True(section.IsSvg);

        // Media is cleared first so the section can become a code; the digits are awaited as
        // rendered text before SetCodeType turns them into a barcode bitmap, and the left menu
        // command then switches the type to QR code.
        section.ImagePath = null;
        section.ImageBitmap = null;
        section.Text = "4006381333931";
        await Until(() => section.RenderedText == "4006381333931");
        vm.SetCodeType(MatrixCodeType.Barcode);
        Assert.True(section.IsCode);
        Assert.NotNull(section.ImageBitmap);
        vm.LeftMenuViewModel.SetCodeTypeParamCommand.Execute(MatrixCodeType.QRCode).Subscribe();
        Assert.Equal(MatrixCodeType.QRCode, section.CodeType);
    }

    [AvaloniaFact]
    public async Task Preview_renders_the_stacks_to_an_image()
    {
        var vm = NewMain(out var services);
        vm.AddNewElement.Execute(null!).Subscribe();
        vm.AddNewElement.Execute(null!).Subscribe();
        // The image generator renders both stacks straight away; the view model's own rendering
        // fills each CachedImage later, and the preview shares the very same list.
        var image = services.GetRequiredService<IImageGeneratorService>().GenerateImage(vm.ListStackElements, 8);
        Assert.True(image.PixelSize.Width > 0 && image.PixelSize.Height > 0);

        await Until(() => vm.ListStackElements.All(s => s.CachedImage != null));
        Assert.Same(vm.ListStackElements, vm.PreviewViewModel.ListStackElements);
    }

    [AvaloniaFact]
    public async Task Printer_settings_are_kept_and_labels_go_to_the_printer()
    {
        var vm = NewMain(out var services);
        vm.AddNewElement.Execute(null!).Subscribe();
        await Until(() => vm.ListStackElements[0].CachedImage != null);
        var settings = services.GetRequiredService<PrinterSettingsViewModel>();
        Assert.Equal(new[] { "GoDEX_G500", "GoDEX_EZ" }, settings.AvailablePrinters);
        Assert.Equal("GoDEX_G500", settings.SelectedPrinter);

        settings.Darkness = 12;
        settings.Speed = 3;
        settings.Copies = 2;
        settings.PaperMode = 0;
        // The printer folder is removed first, so Single sees only the page this ApplySettings run
        // writes for GoDEX_G500.
        if (Directory.Exists(PrinterDir)) Directory.Delete(PrinterDir, true);
        settings.ApplySettings.Execute().Subscribe();

        var page = Assert.Single(Directory.GetFiles(PrinterDir, "GoDEX_G500-page*.prn"));
        Assert.Contains("^H12", File.ReadAllText(page));
        // A new settings view model on the same printer service reads back darkness, speed and
        // copies, so the values outlive the view model that set them.
        var reopened = new PrinterSettingsViewModel(vm.PreviewViewModel, services.GetRequiredService<PrinterService>());
        Assert.Equal((12, 3, 2), (reopened.Darkness, reopened.Speed, reopened.Copies));

        // Continuous paper with nothing rendered prints nothing.
        services.GetRequiredService<IStackElementsService>().Clear();
        // After all stacks are cleared, paper mode 1 adds no file, so the folder still holds only
        // the page from the first run.
        settings.PaperMode = 1;
        settings.ApplySettings.Execute().Subscribe();
        Assert.Single(Directory.GetFiles(PrinterDir));
    }

    [AvaloniaFact]
    public async Task Saved_project_reopens_equal_and_new_project_asks_to_save()
    {
        var vm = NewMain(out _);
        vm.AddNewElement.Execute(null!).Subscribe();
        vm.ElHeight = 12;
        vm.BorderThick = 3;
        FirstSection(vm.ListStackElements[0]).Text = "Saved";
        FirstSection(vm.ListStackElements[0]).IsBold = true;
        vm.PathProject = Path.Combine(Root, "project.fenvarex");
        await vm.SaveToFile();

        var other = NewMain(out _);
        // Loading into a view model from a separate provider checks that text, bold, element
        // height and border thickness survive the file.
        await other.LoadFromFile(vm.PathProject);
        var section = FirstSection(Assert.Single(other.ListStackElements));
        Assert.Equal(("Saved", true), (section.Text, section.IsBold));
        Assert.Equal((12.0, 3), (other.ElHeight, other.BorderThick));

        var window = new MainWindow { DataContext = other };
        window.Show();
        // The dialog is shown owned by the window without being awaited, so its second button can
        // be clicked through a routed Click event; that choice comes back as No.
        var answer = new SaveConfirmationDialog().ShowDialog<SaveConfirmationResult>(window);
        var dialog = Assert.IsType<SaveConfirmationDialog>(Assert.Single(window.OwnedWindows));
        dialog.GetLogicalDescendants().OfType<Button>().ElementAt(1).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(SaveConfirmationResult.No, await answer);

        other.ListStackElements.Clear();
        await other.NewProject.Execute();
        Assert.Equal(string.Empty, other.PathProject);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Undo_and_redo_step_through_edits()
    {
        var vm = NewMain(out _);
        vm.AddNewElement.Execute(null!).Subscribe();
        // The add is awaited into the undo history first; undo then removes the stack, and redo
        // restores it with section text 1.
        await Until(() => vm.CanUndo);
        vm.ExecuteUndo();
        Assert.Empty(vm.ListStackElements);
        vm.ExecuteRedo();
        Assert.Equal("1", FirstSection(Assert.Single(vm.ListStackElements)).Text);
    }

    [AvaloniaFact]
    public void Theme_choice_is_saved_and_restored_at_start()
    {
        var theme = App.CreateServices().GetRequiredService<IThemeService>();
        // Each new provider reads the choice saved by the last toggle, so the second service
        // reports the flipped value and the application's theme variant follows it; the final
        // toggle restores the starting theme for later tests.
        var dark = theme.IsDarkTheme;
        theme.ToggleTheme();
        Assert.Equal(!dark, App.CreateServices().GetRequiredService<IThemeService>().IsDarkTheme);
        Assert.Equal(!dark ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light,
            Application.Current!.RequestedThemeVariant);
        theme.ToggleTheme();
    }

    [AvaloniaFact]
    public async Task Update_check_finds_the_newer_release_and_downloads_it()
    {
        var update = new UpdateViewModel(new GitHubApiService(new HttpClient(), "owner", "repo"), new FileDownloaderService());
        await update.CheckForUpdateAsync();
        Assert.True(update.IsUpdateAvailable);
        Assert.Contains("99.0.0", update.StatusMessage);

        var file = Path.Combine(Root, "setup.bin");
        Assert.True(await new FileDownloaderService().DownloadFileAsync(Updates!.BaseUrl + "owner/repo/download/99.0.0", file));
        Assert.Equal("owner/repo 99.0.0", File.ReadAllText(file));
    }

    [AvaloniaFact]
    public void About_view_shows_version_and_strings()
    {
        var about = new AboutView { DataContext = new AboutViewModel() };
        about.Show();
        var texts = about.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(VersionHelper.GetDisplayVersion(), texts);
        Assert.Contains(MultiTables.i18n.Strings.AppName, texts);
        Assert.False(string.IsNullOrEmpty(about.Title));
        about.Close();
    }

    [AvaloniaFact]
    public async Task Help_and_user_guide_hand_xdg_open_web_addresses()
    {
        var menu = new MainMenu();
        // Both help menu items are found by their localized header and clicked through routed
        // Click events; Opened is expected to get one https address per click.
        foreach (var header in new[] { MultiTables.i18n.Strings.MenuHelp, MultiTables.i18n.Strings.MenuUserGuide })
            menu.GetLogicalDescendants().OfType<MenuItem>().Single(m => Equals(m.Header, header)).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

        await Until(() => File.Exists(Opened) && File.ReadAllLines(Opened).Length == 2);
        Assert.All(File.ReadAllLines(Opened), address => Assert.Equal(Uri.UriSchemeHttps, new Uri(address).Scheme));
    }

    internal static string SaveSvg(string name)
    {
        // Writes a 10 by 10 SVG holding one rect under Root and returns its path.
        var path = Path.Combine(Root, name);
        File.WriteAllText(path, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"10\" height=\"10\"><rect width=\"5\" height=\"5\"/></svg>");
        return path;
    }
}
