/*
 * Holds the editable printer settings, the printer list and the commands that act on them. The
 * constructor copies values from the printer service's Settings into bindable properties.
 * ApplySettings writes them back, adds a rotation taken from the preview's orientation, and sends
 * the preview's cached element images to the selected printer, either stitched into one bitmap or
 * as separate images. PaperMode drives the gap-related properties, and RefreshPrinters reloads the
 * printer list and selects its first entry.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using MultiTables.Models;
using MultiTables.Services;
using ReactiveUI;
using Svg.Skia;
using System;
using System.IO;
using System.Reactive;
using Avalonia;
using Avalonia.Threading;
using MultiTables.i18n;

namespace MultiTables.ViewModels;

public class PrinterSettingsViewModel : ViewModelBase
{
    private PrinterService _printerService;
    private readonly PreviewViewModel _previewViewModel;
    public PreviewViewModel PreviewViewModel => _previewViewModel;


    private List<string> _availablePrinters = new List<string>();
    /// <summary>
    /// Keys are the PaperMode values the code branches on: 0 turns on the gap settings, and 1
    /// forces Gap to 0 when settings are applied.
    /// </summary>
    public Dictionary<int, string> Papers { get; } = new()
    {
        { 1, Strings.PaperType_1 },
        { 0,  Strings.PaperType_0}
    };


    public List<string> AvailablePrinters
    {
        get => _availablePrinters;
        set => this.RaiseAndSetIfChanged(ref _availablePrinters, value);
    }


    private string? _selectedPrinter;



    public string? SelectedPrinter
    {
        get => _selectedPrinter;
        set => this.RaiseAndSetIfChanged(ref _selectedPrinter, value);
    }

    public PrinterSettingsViewModel(PreviewViewModel previewViewModel, PrinterService printerService)
    {
        _printerService = printerService;
        _previewViewModel = previewViewModel;
        // PaperMode is assigned before Gap because its setter sets Gap to 3 for mode 0; the later
        // Gap assignment then replaces that default with the stored value.
        Darkness = _printerService.Settings.Darkness;
        PaperMode = _printerService.Settings.PaperMode;
        Speed = _printerService.Settings.Speed;
        Copies = _printerService.Settings.Copies;
        Gap = _printerService.Settings.Gap;
        HeightOffset = _printerService.Settings.HeightOffset;
        WidthOffset = _printerService.Settings.WidthOffset;
        AvailablePrinters  = _printerService.AvailablePrinters;
        // This is null when the service reports no printers, and then the print and calibration
        // commands send nothing.
        SelectedPrinter = _printerService.AvailablePrinters.FirstOrDefault();
        
        ApplySettings = ReactiveCommand.Create(() =>
        {
            _printerService.Settings.Darkness = Darkness;
            _printerService.Settings.Speed = Speed;
            _printerService.Settings.Copies = Copies;
            _printerService.Settings.PaperMode = PaperMode;
            _printerService.Settings.HeightOffset = HeightOffset;
            _printerService.Settings.WidthOffset = WidthOffset;
            _printerService.Settings.Rotate = PreviewViewModel.IsVertical ? 0 : 90;
            // Mode 1 always sends Gap 0, overwriting whatever the user entered, and the bound Gap
            // property changes with it.
            if(PaperMode == 1) { Gap = 0; }
            _printerService.Settings.Gap = Gap;
            
            // Mode 1 without gaps between elements prints one stitched bitmap; every other
            // combination prints each cached image separately. Elements without a cached image are
            // left out on both paths.
            if (PaperMode == 1 && !IsGapBetweenElements)
            {
                // StitchImages needs at least one rendered image, as PrintMultiple does below.
                if(SelectedPrinter != null && previewViewModel.ListStackElements.Any(el => el.CachedImage is not null))
                    _printerService.Print(StitchImages(previewViewModel.ListStackElements, previewViewModel.IsVertical,2), SelectedPrinter);   
            }
            else
            {
                var images = previewViewModel.ListStackElements
                    .Where(el => el.CachedImage is not null) // Берем только подготовленные
                    .Select(el => el.CachedImage!)
                    .ToList();
                if (images.Count > 0 && SelectedPrinter != null)
                {
                    _printerService.PrintMultiple(images,SelectedPrinter);
                }
            }
        });

        AutoCalibration = ReactiveCommand.Create(() =>
        {
            if(SelectedPrinter != null)
            _printerService.AutoCalibrate(SelectedPrinter);
        });

        RefreshPrinters = ReactiveCommand.Create(() =>
        {
            _printerService.RefreshPrinters();
            AvailablePrinters = _printerService.AvailablePrinters;
            // An empty result is replaced with a new list instance, so RaiseAndSetIfChanged sees a
            // different reference and notifies the binding.
            if(_printerService.AvailablePrinters.Count <= 0)
            {
                AvailablePrinters = new List<string>();
            }
            SelectedPrinter = _printerService.AvailablePrinters.FirstOrDefault();
        });
    }

    
    private int _paperMode;
    private int _heightOffset;
    private int _widthOffset;
    private bool _isVisibleGap;
    private bool _isGapBetweenElements;
    
    private int? _speed;

    public int HeightOffset
    {
        get => _heightOffset;
        set => this.RaiseAndSetIfChanged(ref _heightOffset,value);
    }    
    
    public int WidthOffset
    {
        get => _widthOffset;
        set => this.RaiseAndSetIfChanged(ref _widthOffset,value);
    }
    
    public int PaperMode
    {
        get => _paperMode;
        set
        {
            // The branch below runs even when the value is unchanged, so assigning 0 again still
            // resets Gap to 3 and turns IsGapBetweenElements off.
            this.RaiseAndSetIfChanged(ref _paperMode, value);

            if (value == 0)
            {
                IsVisibleGap = true;
                Gap = 3;
                IsGapBetweenElements = false;
            }
            else
            {
                IsVisibleGap = false;
            }
            
            // IsGapBetweenEnabled is computed from PaperMode, so it needs its own notification.
            this.RaisePropertyChanged(nameof(IsGapBetweenEnabled));
        }
    }
    
    public bool IsVisibleGap
    {
        get => _isVisibleGap;
        set => this.RaiseAndSetIfChanged(ref _isVisibleGap, value);
    }

    public int? Speed
    {
        get => _speed;
        set => this.RaiseAndSetIfChanged(ref _speed,value);
    }    
    
    private int? _darkness;
    private int? _gap;
    private int? _copies;

    public int? Darkness
    {
        get => _darkness;
        set => this.RaiseAndSetIfChanged(ref _darkness, value);
    }

    public int? Gap
    {
        get => _gap;
        set => this.RaiseAndSetIfChanged(ref _gap, value);
    }

    public int? Copies
    {
        get => _copies;
        set => this.RaiseAndSetIfChanged(ref _copies, value);
    }

    public bool IsGapBetweenElements
    {
        get => _isGapBetweenElements;
        set => this.RaiseAndSetIfChanged(ref _isGapBetweenElements, value);
    }

    public bool IsGapBetweenEnabled => PaperMode != 0;
    
    public ReactiveCommand<Unit,Unit> ApplySettings { get;}
    public ReactiveCommand<Unit,Unit> AutoCalibration { get;}
    public ReactiveCommand<Unit,Unit> RefreshPrinters { get;}

    /// <summary>
    /// Draws the elements' cached images into one RenderTargetBitmap, in a column when isVertical
    /// and in a row otherwise. Neighbours overlap by borderThickness pixels, and the other
    /// dimension takes the largest image's size. For example, three horizontal images each 100
    /// pixels wide with a border of 2 give a width of 300 - 2*2 = 296; they start at x 0, 98 and
    /// 196, and the last ends at 296. With no cached image it throws InvalidOperationException,
    /// which is why ApplySettings checks for one first.
    /// </summary>
    public static Bitmap StitchImages(
        ObservableCollection<StackElements> elements,
        bool isVertical, int borderThickness = 2)
    {
        var images = elements.Select(el => el.CachedImage)
            .Where(img => img is not null)
            .ToList();
        if (images.Count == 0) throw new InvalidOperationException("No images to stitch");

        // Считаем итоговые размеры с учетом обводок
        // В горизонтальном режиме: сумма ширин - (кол-во-1) * обводка
        int totalWidth = isVertical 
            ? images.Max(i => i!.PixelSize.Width) 
            : images.Sum(i => i!.PixelSize.Width) - borderThickness * (images.Count - 1);

        int totalHeight = isVertical
            ? images.Sum(i => i!.PixelSize.Height) - borderThickness * (images.Count - 1)
            : images.Max(i => i!.PixelSize.Height);

        var rtb = new RenderTargetBitmap(new PixelSize(totalWidth, totalHeight));

        using (var context = rtb.CreateDrawingContext())
        {
            double currentOffset = 0;

            foreach (var img in images)
            {
                var rect = isVertical
                    ? new Rect(0, currentOffset, img!.PixelSize.Width, img.PixelSize.Height)
                    : new Rect(currentOffset, 0, img!.PixelSize.Width, img.PixelSize.Height);

                context.DrawImage(img, rect);

                // Сдвиг: накладываем их так, чтобы правая обводка первой встала на левую обводку второй
                currentOffset += isVertical
                    ? img.PixelSize.Height - borderThickness
                    : img.PixelSize.Width - borderThickness;
            }
            return rtb;
        }
    }
}
