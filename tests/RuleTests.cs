using System.Text.Json;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using MultiTables.Enums;
using MultiTables.Models;
using MultiTables.Services;
using MultiTables.ViewModels;
using NPOI.XSSF.UserModel;
using Xunit;
using static MultiTables.Tests.TestApp;

namespace MultiTables.Tests;

/// <summary>The rules and branches the jobs rest on.</summary>
public class RuleTests
{
    [AvaloniaFact]
    public void Klemme_numbers_follow_direction_mirror_padding_and_clamps()
    {
        var generator = App.CreateServices().GetRequiredService<IKlemmeGeneratorService>();
        // Texts runs the generator for a set of options and flattens the result to each element's
        // first section text, in stack order.
        string[] Texts(KlemmeGenerateOptions o) =>
            generator.Generate(o).SelectMany(s => s.ElementsList).Select(e => e.Sections[0].Text).ToArray();

        var horizontal = new KlemmeGenerateOptions
        {
            Direction = KlemmeDirection.Horizontal, Mirror = KlemmeMirror.Both,
            Rows = 2, Columns = 2, Step = 0, NumberPadding = 2, Suffix = "A",
        };
        // Columns hold rows; Both mirrors reverse both indexes, and step 0 counts as 1.
        Assert.Equal(new[] { "04A", "02A", "03A", "01A" }, Texts(horizontal));
        // Padding 2 writes 4 as 04 before suffix A, and the marking range spans numbers 1 to 4.
        Assert.Equal(new KlemmeMarkingRange(1, 4, 4, 4), generator.GetMarkingRange(horizontal));

        // SingleRow makes three labels even with three rows given, counting up from 7, so the
        // range runs from 7 to 9.
        var single = new KlemmeGenerateOptions { Direction = KlemmeDirection.SingleRow, Rows = 3, Columns = 3, StartNumber = 7 };
        Assert.Equal(new[] { "7", "8", "9" }, Texts(single));
        Assert.Equal(new KlemmeMarkingRange(7, 9, 3, 3), generator.GetMarkingRange(single));

        var same = new KlemmeGenerateOptions { Direction = KlemmeDirection.Same, Rows = 2, Columns = 2, Mirror = KlemmeMirror.Vertical };
        // Same repeats each number, so two columns of two rows give four labels but only the
        // numbers 1 and 2.
        Assert.Equal(new[] { "1", "1", "2", "2" }, Texts(same));
        Assert.Equal(new KlemmeMarkingRange(1, 2, 2, 4), generator.GetMarkingRange(same));
    }

    [AvaloniaFact]
    public async Task Undo_history_skips_edits_that_end_unchanged_and_drops_redo_on_a_new_edit()
    {
        var vm = JobTests.NewMain(out _);
        var height = vm.ElHeight;
        // Raising ElHeight and then setting it back leaves no undo entry; the half-second delay
        // and RunJobs give the history time to record before CanUndo is checked.
        vm.ElHeight = height + 5;
        vm.ElHeight = height;
        await Task.Delay(500);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.False(vm.CanUndo);

        vm.AddNewElement.Execute(null!).Subscribe();
        await Until(() => vm.CanUndo);
        vm.ExecuteUndo();
        // After an undo a redo step exists, and the next edit, here a height change, must drop it.
        Assert.True(vm.CanRedo);
        vm.ElHeight = height + 5;
        await Until(() => vm.CanUndo);
        Assert.False(vm.CanRedo);
    }

    [AvaloniaFact]
    public void Excel_address_reads_down_its_column_until_an_empty_cell_and_rejects_bad_addresses()
    {
        var workbook = new XSSFWorkbook();
        workbook.CreateSheet("First sheet").CreateRow(0).CreateCell(0).SetCellValue("F1");
        var sheet = workbook.CreateSheet("Terminals");
        // Column index 27 is AB, and row indexes 1, 2 and 4 are Excel rows 2, 3 and 5, so reading
        // from AB2 stops at the empty AB4: X1 and X2, but not X4. Sheet name and column letters
        // match regardless of case.
        foreach (var (row, value) in new[] { (1, "X1"), (2, "X2"), (4, "X4") })
            sheet.CreateRow(row).CreateCell(27).SetCellValue(value);
        var picker = App.CreateServices().GetRequiredService<ExcelCellPickerWindowViewModel>();
        picker.FileExcel = workbook;

        Assert.Equal(new[] { "X1", "X2" }, picker.ReadValues("=terminals!ab2"));
        // A sheet name with a space is given in single quotes.
        Assert.Equal(new[] { "F1" }, picker.ReadValues("='First sheet'!A1"));
        // Blank text, no sheet, no column, no row, trailing characters and an unknown sheet each
        // yield an empty result.
        foreach (var bad in new[] { " ", "AB2", "Terminals!AB", "Terminals!2", "Terminals!AB2x", "Missing!AB2" })
            Assert.Empty(picker.ReadValues(bad));
    }

    [AvaloniaFact]
    public async Task Update_reports_a_missing_release_and_a_failed_download()
    {
        // With no published release the newest tag's archive is offered.
        Updates!.Released = false;
        var tag = await new GitHubApiService(new HttpClient(), "owner", "repo").GetLatestReleaseInfoAsync();
        Updates.Released = true;
        Assert.Equal("99.0.0", tag?.TagName);
        Assert.True(await new FileDownloaderService().DownloadFileAsync(tag!.Value.DownloadUrl, Path.Combine(Root, "tag.zip")));

        var update = new UpdateViewModel(new GitHubApiService(new HttpClient(), "owner", "repo/moved"), new FileDownloaderService());
        await update.CheckForUpdateAsync();
        Assert.False(update.IsUpdateAvailable);
        Assert.Equal(MultiTables.i18n.Strings.UpdateStatusMessage_ConnectionError, update.StatusMessage);

        // The path owner/repo/missing matches no route, so the download gets 404 and the
        // downloading error is shown.
        await update.StartUpdateProcessAsync("99.0.0", Updates!.BaseUrl + "owner/repo/missing", Path.Combine(Root, "missing.bin"));
        Assert.Equal(MultiTables.i18n.Strings.UpdateStatusMessage_DownloadingError, update.StatusMessage);
    }

    [AvaloniaFact]
    public async Task Project_load_keeps_media_drops_bad_image_data_and_ignores_an_empty_project()
    {
        var vm = JobTests.NewMain(out _);
        vm.AddNewElement.Execute(null!).Subscribe();
        vm.AddNewElement.Execute(null!).Subscribe();
        JobTests.FirstSection(vm.ListStackElements[0]).ImagePath = JobTests.SaveSvg("saved.svg");
        var png = Path.Combine(Root, "saved.png");
        MatrixCodeGenerator.GenerateCode("saved", MatrixCodeType.QRCode, 32).Save(png);
        JobTests.FirstSection(vm.ListStackElements[1]).ImagePath = png;
        vm.PathProject = Path.Combine(Root, "media.fenvarex");
        await vm.SaveToFile();
        // The SVG text and the PNG pixel size are noted before the project is loaded into a second
        // view model for comparison.
        var (svg, size) = (JobTests.FirstSection(vm.ListStackElements[0]).SvgContent,
            JobTests.FirstSection(vm.ListStackElements[1]).ImageBitmap!.PixelSize);

        var other = JobTests.NewMain(out _);
        await other.LoadFromFile(vm.PathProject);
        var loadedSvg = JobTests.FirstSection(other.ListStackElements[0]);
        Assert.Equal((true, svg), (loadedSvg.IsSvg, loadedSvg.SvgContent));
        Assert.Equal(size, JobTests.FirstSection(other.ListStackElements[1]).ImageBitmap!.PixelSize);

        var dto = StackSerializer.FromJson(File.ReadAllText(vm.PathProject))!;
        // Replacing every stored image's data with text that is not base64 makes the PNG section
        // load without a bitmap, while the SVG section still loads as SVG.
        dto.Images.ForEach(image => image.Data = "not base64");
        File.WriteAllText(vm.PathProject, JsonSerializer.Serialize(dto));
        await other.LoadFromFile(vm.PathProject);
        Assert.Null(JobTests.FirstSection(other.ListStackElements[1]).ImageBitmap);
        Assert.True(JobTests.FirstSection(other.ListStackElements[0]).IsSvg);

        // A file holding JSON null is ignored, and the two stacks already loaded stay.
        File.WriteAllText(vm.PathProject, "null");
        await other.LoadFromFile(vm.PathProject);
        Assert.Equal(2, other.ListStackElements.Count);
    }

    [AvaloniaFact]
    public async Task Stack_service_renders_the_stacks_of_an_assigned_list_and_a_stack_that_lost_an_element()
    {
        var service = (StackElementsService)App.CreateServices().GetRequiredService<IStackElementsService>();
        service.AddNewElement();
        var old = service.ListStackElements[0];
        var kept = new StackElements();
        kept.AddRowCommand.Execute().Subscribe();
        // After a new list is assigned, a change to a stack from the old list raises no
        // StateChanged.
        service.ListStackElements = new System.Collections.ObjectModel.ObservableCollection<StackElements> { kept };
        service.AddNewElement();
        var stack = service.ListStackElements[1];
        await Until(() => kept.CachedImage != null && stack.CachedImage != null);
        var changed = false;
        service.StateChanged += () => changed = true;
        old.BorderThick = 2;
        Assert.False(changed);

        // Adding a row and then removing that element through the service must each end with the
        // stack no longer dirty.
        stack.AddRowCommand.Execute().Subscribe();
        await Until(() => !stack.IsDirty);
        service.RemoveElement(stack.ElementsList[1]);
        await Until(() => !stack.IsDirty);
    }

    [AvaloniaFact]
    public async Task Selection_follows_single_toggle_and_range_presses_and_drops_removed_sections()
    {
        var vm = JobTests.NewMain(out _);
        vm.AddNewElement.Execute(null!).Subscribe();
        var element = vm.ListStackElements[0].ElementsList[0];
        element.SectionsCount = 4;
        var s = element.Sections.ToArray();

        // A plain press selects s[1]; the second flag extends to s[3] (three, s[3] active); both
        // flags add s[0] for four; the first flag alone toggles s[0] off, leaving s[3] active; the
        // second flag alone on s[0] spans back to four.
        vm.OnSectionPressed(s[1], false, false);
        vm.OnSectionPressed(s[3], false, true);
        Assert.Equal((3, s[3]), (vm.SelectionCount, vm.ActiveSection));
        vm.OnSectionPressed(s[0], true, true);
        Assert.Equal((4, s[0]), (vm.SelectionCount, vm.ActiveSection));
        vm.OnSectionPressed(s[0], true, false);
        Assert.Equal((3, s[3]), (vm.SelectionCount, vm.ActiveSection));
        vm.OnSectionPressed(s[0], false, true);
        Assert.Equal((4, s[0]), (vm.SelectionCount, vm.ActiveSection));

        // Cutting the element to two sections drops s[2] and s[3] from the selection, leaving two
        // with s[0] still active.
        element.SectionsCount = 2;
        await Until(() => vm.SelectionCount == 2);
        Assert.Same(s[0], vm.ActiveSection);
    }
}
