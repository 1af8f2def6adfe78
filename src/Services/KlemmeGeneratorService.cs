/*
 * Builds runs of numbered terminal labels. Generate makes one StackElements per column, holding
 * one single-section Element per row, and each number comes from the column, row, direction and
 * mirror options. Size, orientation and border settings are copied from the injected
 * IStackElementsService, and each new element and stack is wired to its removal handlers.
 * GetMarkingRange applies the same clamps and counts the first and last number, the distinct
 * numbers and the total cells, without building anything.
 */
using System;
using System.Collections.Generic;
using MultiTables.Enums;
using MultiTables.Models;

namespace MultiTables.Services;

public class KlemmeGeneratorService : IKlemmeGeneratorService
{
    private readonly IStackElementsService _stackService;

    public KlemmeGeneratorService(IStackElementsService stackService)
    {
        _stackService = stackService;
    }

    public List<StackElements> Generate(KlemmeGenerateOptions options)
    {
        var result = new List<StackElements>();

        // Rows, Columns and Step below 1 are raised to 1, so the step is always positive;
        // GetMarkingRange uses the same clamps, so its range matches this output.
        int rows = Math.Max(1, options.Rows);
        int columns = Math.Max(1, options.Columns);

        // SingleRow → всегда одна строка (даже если пользователь ввёл >1)
        if (options.Direction == KlemmeDirection.SingleRow)
            rows = 1;

        int step = Math.Max(1, options.Step);

        for (int col = 0; col < columns; col++)
        {
            // Each column's size and border settings are the service's values at the moment of the
            // call.
            var se = new StackElements
            {
                IsVertical = _stackService.IsVertical,
                Height = _stackService.Height,
                Width = _stackService.CombinedWidth,
                IsShowBorder = _stackService.IsShowBorder,
                BorderRadius = _stackService.BorderRadius,
                BorderThick = _stackService.BorderThick,
            };

            for (int row = 0; row < rows; row++)
            {
                // With 2 rows, 3 columns, Vertical, no mirror, start 1 and step 10, column 1 row 1
                // gets index 1*2+1 = 3, so it shows 31.
                int index = GetIndex(row, col, rows, columns, options.Direction, options.Mirror);
                int displayNumber = options.StartNumber + index * step;

                var section = new Section
                {
                    Text = BuildNumberText(displayNumber, options),
                    FontSize = options.FontSize,
                    RotateAngle = options.RotateAngle,
                    IsBold = options.IsBold,
                };

                var element = new Element();
                element.Sections.Add(section);
                // These subscriptions let the service handle removal requests that these objects
                // raise later.
                element.RequestRemoveSelf += _stackService.RemoveElement;

                se.ElementsList.Add(element);
            }

            se.CollectionChanged += _stackService.RemoveList;
            result.Add(se);
        }

        return result;
    }

    public KlemmeMarkingRange GetMarkingRange(KlemmeGenerateOptions options)
    {
        int rows = Math.Max(1, options.Rows);
        int columns = Math.Max(1, options.Columns);

        if (options.Direction == KlemmeDirection.SingleRow)
            rows = 1;

        int step = Math.Max(1, options.Step);

        // Vertical and Horizontal number every cell, and any other direction numbers per column.
        // For 3 rows by 4 columns, start 5, step 2, Vertical gives 12 numbers from 5 to 27, while
        // SingleRow forces one row and gives 4 numbers from 5 to 11 in 4 cells.
        int uniqueCount = options.Direction switch
        {
            KlemmeDirection.Vertical or KlemmeDirection.Horizontal => rows * columns,
            _ => columns,
        };

        int totalCells = rows * columns;

        int last = options.StartNumber + (uniqueCount - 1) * step;
        return new KlemmeMarkingRange(options.StartNumber, last, uniqueCount, totalCells);
    }

    /// <summary>
    /// Возвращает ИНДЕКС (0-based) с учётом зеркалирования.
    /// </summary>
    private static int GetIndex(int r, int c, int rows, int cols,
        KlemmeDirection direction, KlemmeMirror mirror)
    {
        // Mirroring reverses the column index, the row index or both before the direction sets the
        // order; with 5 columns and Horizontal mirror, column 0 uses index 4. Vertical counts down
        // each column first, Horizontal across each row first, and other directions use the column
        // alone.
        int mcol = (mirror == KlemmeMirror.Horizontal || mirror == KlemmeMirror.Both) ? (cols - 1 - c) : c;
        int mrow = (mirror == KlemmeMirror.Vertical || mirror == KlemmeMirror.Both) ? (rows - 1 - r) : r;

        return direction switch
        {
            KlemmeDirection.Vertical => mcol * rows + mrow,
            KlemmeDirection.Horizontal => mrow * cols + mcol,
            _ => mcol,
        };
    }

    private static string BuildNumberText(int number, KlemmeGenerateOptions options)
    {
        // PadLeft pads with zeros up to NumberPadding characters and never truncates: 7 with
        // padding 3 gives "007", and 1234 stays "1234".
        string numberStr = number.ToString().PadLeft(Math.Max(0, options.NumberPadding), '0');
        return options.Prefix + numberStr + options.Suffix;
    }
}

/// <summary>
/// Rows, Columns and Step are not limited here; Generate and GetMarkingRange clamp values below 1.
/// </summary>
public class KlemmeGenerateOptions
{
    public int Rows { get; set; } = 1;
    public int Columns { get; set; } = 5;
    public int NumberPadding { get; set; }
    public KlemmeDirection Direction { get; set; }
    public KlemmeMirror Mirror { get; set; }
    public int StartNumber { get; set; } = 1;
    public int Step { get; set; } = 1;
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
    public double FontSize { get; set; } = 16;
    public int RotateAngle { get; set; }
    public bool IsBold { get; set; }
}

/// <summary>
/// First and Last are the start number and the number at the highest index. UniqueCount is how many
/// distinct numbers appear, and TotalCells is the number of labels including repeats.
/// </summary>
public readonly record struct KlemmeMarkingRange(
    int First,
    int Last,
    int UniqueCount,
    int TotalCells);
