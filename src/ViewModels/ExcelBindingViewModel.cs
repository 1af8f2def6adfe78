/*
 * Links named parameters to spreadsheet columns and turns the values read into extra tables.
 * SelectExcel loads a workbook and then either creates the first link or re-reads every existing
 * link's column through the shared picker view model and raises LinksValuesUpdated. Setting
 * CurrentExcelLink opens a picker window whose callback writes the chosen address and values back
 * into that link. Generate takes the longest value list and appends clones of the first table
 * until there is one table per value, all inside a BeginBatch/EndBatch pair on the stack service.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using MultiTables.i18n;
using MultiTables.Models;
using MultiTables.Services;
using MultiTables.Views;
using NPOI.SS.UserModel;
using ReactiveUI;
using Svg.Skia;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using NPOI.XSSF.UserModel;
using Strings = MultiTables.i18n.Strings;
using DynamicData;
using ZXing;
using System.Linq;
using Color = Avalonia.Media.Color;

namespace MultiTables.ViewModels;

public class ExcelBindingViewModel : ViewModelBase
{
    private readonly IStackElementsService _stackService;
    private readonly ObjectCloner _cloner;
    public ExcelBindingViewModel(ExcelCellPickerWindowViewModel excelCellPicker, IStackElementsService stackService, ObjectCloner cloner)
    {
        _stackService = stackService;
        _excelCellPicker = excelCellPicker;
        _cloner = cloner;

        SelectExcelFile = ReactiveCommand.Create(SelectExcel);
        CreateNewParamCommand = ReactiveCommand.Create(CreateNewParam);
        GenerateAll = ReactiveCommand.Create(Generate);
        RemoveExcelLink = ReactiveCommand.Create<LinkExcel>(RemoveParam);
    }

    /// <summary>
    /// Generate returns a Task, so this command's result is the Task that Generate started.
    /// </summary>
    public ReactiveCommand<Unit, Task> GenerateAll { get; }

    private async Task Generate()
    {
        await Task.Run(() =>
        {
            // The count is the longest list over all links, with a null list counting as 0: links
            // holding 3 and 5 values give 5.
            int maxValues = StackLinks.Any()
                ? StackLinks.Max(link => link.ListOfValues?.Count ?? 0)
                : 0;

            // Nothing is generated when no values were read or when IsFirstTemplate is off.
            if (maxValues == 0 || !IsFirstTemplate)
                return;

            StackElements template = _stackService.ListStackElements.FirstOrDefault();
            if (template == null) return;

            _stackService.BeginBatch();

            // Only the tables still missing are cloned, because the template and the tables already
            // there take the first values: 5 values and 1 table add 4 clones, and 5 values and 5
            // tables add none.
            var newStacks = Enumerable.Range(0, Math.Max(0, maxValues - _stackService.ListStackElements.Count))
                .Select(_ =>
                {
                    var s = CloneStackElement(template);
                    s.IsShowBorder = template.IsShowBorder;
                    return s;
                })
                .ToList();

            _stackService.ListStackElements.AddRange(newStacks);

            _stackService.EndBatch();
        });
    }
    private StackElements CloneStackElement(StackElements template)
    {
        // The cloner receives the service's RemoveElement and RemoveList methods, so each clone's
        // removal actions are handled by the same service.
        return _cloner.CloneStack(
            template,
            _stackService.RemoveElement,
            _stackService.RemoveList);
    }
    public bool IsFirstTemplate { get => _isFirstTemplate; set => this.RaiseAndSetIfChanged(ref _isFirstTemplate, value); }
    private bool _isFirstTemplate;
    private IWorkbook? _fileExcel = null;
    public ReactiveCommand<Unit, Task> SelectExcelFile { get; }

    public event Action LinksValuesUpdated;
    private ObservableCollection<LinkExcel> _stackLinks = new();
    public ObservableCollection<LinkExcel> StackLinks
    {
        get => _stackLinks;
        set => this.RaiseAndSetIfChanged(ref _stackLinks, value);
    }
    public string FilenameExcel { get => _filenameExcel; set => this.RaiseAndSetIfChanged(ref _filenameExcel, value); }
    string _filenameExcel;

    private async Task SelectExcel()
    {
        // The storage provider is taken from the program's main window, which owns the dialog.
        var topLevel = TopLevel.GetTopLevel(DesktopMainWindow);
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Strings.ExcelOpenFile,
            AllowMultiple = false,
            FileTypeFilter = new[]
        {
            new FilePickerFileType("Excel")
            {
                Patterns = new[] { "*.xlsx", "*.xls","*.xlsm" }
            }
        }
        });
        // A cancelled dialog returns an empty list, and the method then returns without changing
        // the file name, workbook or links.
        if (files.Count < 1)
            return;
        FilenameExcel = files[0].Name;
        // The workbook is parsed from the file's local path through its own read-only FileStream,
        // which is closed as soon as the workbook is built; WorkbookFactory reads both the binary
        // .xls and the OOXML formats.
        using (FileStream sourceStream = new FileStream(files[0].Path.LocalPath, FileMode.Open, FileAccess.Read))
        {
            _fileExcel = WorkbookFactory.Create(sourceStream, false);
        }
        // On the first load with no links, one empty link is added. Otherwise the picker is given
        // the new workbook and every link's column is re-read from its stored address.
        if (StackLinks.Count == 0)
        {
            CreateNewParam();
        }
        else
        {
            // Assigning FileExcel on the picker also rebuilds its sheet list and loads its first
            // sheet.
            _excelCellPicker.FileExcel = _fileExcel;
            foreach (var item in StackLinks)
            {
                item.ListOfValues = _excelCellPicker.ReadValues(item.ExcelAddress);
            }
            LinksValuesUpdated?.Invoke();
        }
    }

    public LinkExcel CurrentExcelLink
    {
        get => _currentExcelLink;
        set
        {
            this.RaiseAndSetIfChanged(ref _currentExcelLink, value);
            // Only a non-null link opens the picker; setting null just clears the selection.
            if (value != null)
            {
                OpenPicker(value);
            }
        }
    }

    LinkExcel _currentExcelLink;
    readonly ExcelCellPickerWindowViewModel _excelCellPicker;
    ExcelCellPickerWindow _excelCellPickerWindow;
    Task OpenPicker(LinkExcel target)
    {
        // At most one picker window is kept: a visible one is closed before the new one opens.
        if (_excelCellPickerWindow is { IsVisible: true })
        {
            _excelCellPickerWindow.Close();
            _excelCellPickerWindow = null;
        }
        _excelCellPicker.FileExcel = _fileExcel;
        _excelCellPickerWindow = new ExcelCellPickerWindow
        {
            DataContext = _excelCellPicker,
            OnCellPicked = (address, values) =>
            {
                target.ExcelAddress = address;
                target.ListOfValues = values;
                // DynamicData's Replace puts the same item back at its own index, which raises a
                // replace change so views bound to StackLinks show the new address and values.
                _stackLinks.Replace(target, target);
            }
        };
        _excelCellPickerWindow.Show();
        return Task.CompletedTask;
    }

    public ReactiveCommand<Unit, Unit> CreateNewParamCommand { get; }
    void CreateNewParam()
    {
        // The smallest unused "elN" id is chosen: with el1 and el3 present, the new link gets el2.
        int paramIndex = 1;
        var existingIds = StackLinks.Select(x => x.ElementId).ToHashSet();
        while (existingIds.Contains($"el{paramIndex}"))
        {
            paramIndex++;
        }

        StackLinks.Add(new LinkExcel
        {
            ElementId = $"el{paramIndex}",
            ExcelAddress = ""
        });
    }
    void RemoveParam(LinkExcel param) => StackLinks.Remove(param);
    public ReactiveCommand<LinkExcel, Unit> RemoveExcelLink { get; }
}
