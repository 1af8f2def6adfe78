/*
 * Ties an element id to a spreadsheet address and a list of string values. Each property raises
 * change notifications for bound views.
 */
using System.Collections.Generic;
using ReactiveUI;

namespace MultiTables.Models;

public class LinkExcel : ReactiveObject
{
    public string? ElementId
    {
        get => _elementId;
        set => this.RaiseAndSetIfChanged(ref _elementId, value);
    }

    private string? _elementId;

    public string? ExcelAddress
    {
        get => _excelAddress;
        set => this.RaiseAndSetIfChanged(ref _excelAddress, value);
    }

    private string? _excelAddress;

    public List<string> ListOfValues
    {
        get => _listOfValues;
        set => this.RaiseAndSetIfChanged(ref _listOfValues, value);
    }

    /// <summary>
    /// Starts as an empty list, not null.
    /// </summary>
    private List<string> _listOfValues = new();
}
