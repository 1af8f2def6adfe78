/*
 * Shows a workbook's sheets as a grid and reads a column of values from a sheet-qualified cell
 * address. Setting FileExcel rebuilds SheetsList, selects sheet 0 and loads it. Changing
 * SelectedSheetIndex loads that sheet into Table, whose columns are named A, B, C and so on, as in
 * the spreadsheet. ReadValues depends on FileExcel being set first, because it looks up the sheet
 * in that workbook.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using ReactiveUI;

namespace MultiTables.ViewModels;

public class ExcelCellPickerWindowViewModel : ViewModelBase
{
    private DataTable _table = new DataTable();
    public DataTable Table { get => _table; set => this.RaiseAndSetIfChanged(ref _table, value); }

    private string _sheetName = string.Empty;
    public string SheetName
    {
        get => _sheetName;
        private set => this.RaiseAndSetIfChanged(ref _sheetName, value);
    }
    private List<string> _sheetsList = [];
    public List<string> SheetsList { get => _sheetsList; set => this.RaiseAndSetIfChanged(ref _sheetsList, value); }
    private int _selectedSheetIndex = 0;
    public int SelectedSheetIndex
    {
        get => _selectedSheetIndex;
        set
        {
            // Setting the index it already has does nothing, so the sheet is only reloaded when
            // the index changes.
            if (_selectedSheetIndex != value)
            {
                _selectedSheetIndex = value;
                this.RaisePropertyChanged();
                // The selector sends -1 while a new sheet list replaces the old one; no sheet has it.
                if (value >= 0) LoadSheet(value);
            }
        }
    }
    private IWorkbook? _fileExcel;
    public IWorkbook? FileExcel
    {
        get => _fileExcel;
        set
        {
            this.RaiseAndSetIfChanged(ref _fileExcel, value);
            // A new list is filled and then assigned, so the sheet selector shows this workbook's
            // sheets.
            var sheets = new List<string>();
            SheetName = string.Empty;
            for (int i = 0; i < value.NumberOfSheets; i++)
            {
                sheets.Add(value.GetSheetAt(i).SheetName);
            }
            SheetsList = sheets;
            // When the index is already 0 the setter does not load anything, so the explicit
            // LoadSheet(0) makes sure the first sheet is shown.
            SelectedSheetIndex = 0;
            LoadSheet(0);
        }
    }

    void LoadSheet(int index)
    {
        var sheet = _fileExcel.GetSheetAt(index);
        // Sheet-Name setzen
        SheetName = sheet.SheetName;

        Table = ParseSheetToTable(sheet);
    }

    private DataTable ParseSheetToTable(ISheet sheet)
    {
        var dt = new DataTable();

        // 1) Maximale Zellenzahl pro Zeile ermitteln
        int maxCells = 0;
        // NPOI's LastCellNum is one past a row's last cell index, so the largest value is the
        // column count of the grid; rows that do not exist are skipped.
        for (int i = 0; i <= sheet.LastRowNum; i++)
        {
            var row = sheet.GetRow(i);
            if (row != null && row.LastCellNum > maxCells)
                maxCells = row.LastCellNum;
        }

        // 2) Spalten generieren: A, B, C, ... dynamisch
        for (int col = 0; col < maxCells; col++)
        {
            string colName = GetExcelColumnName(col);
            dt.Columns.Add(colName);
        }

        // 3) Zeilen einlesen
        for (int i = 0; i <= sheet.LastRowNum; i++)
        {
            // Missing rows still produce an empty grid row, so grid row i lines up with sheet row
            // i.
            var row = sheet.GetRow(i);
            var dr = dt.NewRow();
            for (int j = 0; j < maxCells; j++)
            {
                var cell = row?.GetCell(j);
                // Missing cells become empty strings; other cells show NPOI's text form of their
                // value.
                dr[j] = cell?.ToString() ?? ""; // Zellinhalt als String
            }
            dt.Rows.Add(dr);
        }

        return dt;
    }

    // Hilfsfunktion: Excel-Spaltenname generieren (0 -> A, 25 -> Z, 26 -> AA ...)
    private string GetExcelColumnName(int index)
    {
        string name = "";
        // Each pass adds a letter in front and moves one base-26 digit up with a shift of one: 27
        // gives "B", then index 0 gives "A", so the result is "AB".
        while (index >= 0)
        {
            name = (char)('A' + (index % 26)) + name;
            index = (index / 26) - 1;
        }
        return name;
    }

    public List<string> ReadValues(string address)
    {
        // A blank address yields an empty list rather than an error, as does every other invalid
        // address below.
        if (string.IsNullOrWhiteSpace(address))
            return new List<string>();

        // Schritt 1: Führendes "=" entfernen
        string cleanAddress = address.TrimStart('=');

        // Schritt 2: Sheet-Name und Zell-Referenz trennen (am ersten "!")
        int exclamationIndex = cleanAddress.IndexOf('!');
        // The address must name its sheet before a "!", as in "Sheet1!A2"; the first "!" splits
        // it.
        if (exclamationIndex < 0)
            return new List<string>(); // Kein Sheet angegeben

        string sheetPart = cleanAddress.Substring(0, exclamationIndex);
        // A quoted name, as in "'My sheet'!A2", loses its quotes, and a doubled quote inside it
        // stands for one.
        if (sheetPart.Length > 1 && sheetPart[0] == '\'' && sheetPart[^1] == '\'')
            sheetPart = sheetPart[1..^1].Replace("''", "'");
        string cellRef = cleanAddress.Substring(exclamationIndex + 1); // z.B. "A2"

        // Schritt 3: Zelle parsen (z.B. A2 => Zeile 2, Spalte A)
        // Einfaches Parsing: Buchstaben am Anfang sind Spalte, danach Zeilennummer
        int i = 0;
        while (i < cellRef.Length && char.IsLetter(cellRef[i])) i++;
        // The reference needs at least one letter followed by something else: "A" alone or "12"
        // alone is rejected.
        if (i == 0 || i == cellRef.Length)
            return new List<string>(); // ungültige Zell-Referenz

        string colRef = cellRef.Substring(0, i).ToUpper(); // A
        string rowRef = cellRef.Substring(i);              // 2

        if (!int.TryParse(rowRef, out int rowIndex))
            return new List<string>(); // ungültige Zeileninfo

        // Spalten-Nummer in 0-basiert umwandeln (A=0, B=1,...)
        int colIndex = 0;
        foreach (char c in colRef)
        {
            // Letters are read as base 26 with A = 1: "AB" gives 1, then 1 × 26 + 2 = 28, and the
            // decrement below makes it 0-based 27.
            colIndex = colIndex * 26 + (c - 'A' + 1);
        }
        colIndex--; // 0-basiert

        // Zeile ist 1-basiert im Excel, also -1 für 0-basiert
        rowIndex--;

        // Schritt 4: Sheet holen
        ISheet? sheet = null;
        // The sheet name is matched without regard to case, and the first match wins.
        for (int sIndex = 0; sIndex < _fileExcel.NumberOfSheets; sIndex++)
        {
            if (_fileExcel.GetSheetAt(sIndex).SheetName.Equals(sheetPart, StringComparison.OrdinalIgnoreCase))
            {
                sheet = _fileExcel.GetSheetAt(sIndex);
                break;
            }
        }

        if (sheet == null)
            return new List<string>();

        // Schritt 5: Alle Zeilen nach unten bis leer auslesen (aus Spalte colIndex)
        List<string> values = new List<string>();

        // Reading goes down the column from the start row and stops at the first empty or missing
        // cell or after the last row: with A2 to A4 filled and A5 empty, "Sheet1!A2" gives 3
        // values.
        for (int row = rowIndex; row <= sheet.LastRowNum; row++)
        {
            var currentRow = sheet.GetRow(row);
            var cell = currentRow?.GetCell(colIndex);

            string value = cell?.ToString() ?? "";

            if (string.IsNullOrEmpty(value))
                break; // Schluss bei leerer Zelle

            values.Add(value);
        }

        return values;
    }
}
