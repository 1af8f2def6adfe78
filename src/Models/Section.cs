/*
 * One cell of an element row: its share of the row width, text (as typed and as rendered after
 * Excel substitution), font, alignment, rotation, and an optional picture, SVG or generated code.
 * Setting ImagePath loads the file or asset through MediaCacheService into ImageBitmap or
 * SvgContent. StateHash folds everything that changes the printed look.
 */
using System.Linq;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using MultiTables.Converters;
using MultiTables.Enums;
using MultiTables.Services;
using ReactiveUI;

namespace MultiTables.Models;

public class Section : ReactiveObject
{
    /// <summary>
    /// Width ratios are relative weights within the row, so sections that all keep the default 1
    /// share the width equally.
    /// </summary>
    private double _widthRatio = 1;
    /// <summary>
    /// Pixel width set from outside; the main window's divider code adds these values up to find
    /// section boundaries.
    /// </summary>
    private double _visualWidth;
    private string? _text;
    private string? _renderedText;
    private string _fontFamily = "Arial";
    private double _fontSize = 40;
    private bool _isBold;
    private bool _isItalic;
    private bool _isCode;
    private MatrixCodeType? _codeType;
    /// <summary>
    /// Starts as the QR code's EnumMember value, or its name when it has none.
    /// </summary>
    private string _codeIcon = MatrixCodeType.QRCode.GetEnumMemberValue();
    private TextAlignment _horizontalTextAlignment = TextAlignment.Center;
    private VerticalAlignment _verticalAlign = VerticalAlignment.Center;
    private int _rotateAngle;
    private string? _imagePath;
    private Bitmap? _imageBitmap;
    private bool _isSvg;
    private string? _svgContent;
    private double _imagePaddingValue;
    private bool _isActive;

    /// <summary>
    /// The section never raises this on its own; its owner calls NotifyRemoved.
    /// </summary>
    public event Action? Removed;

    public void NotifyRemoved() => Removed?.Invoke();

    public double WidthRatio { get => _widthRatio; set => this.RaiseAndSetIfChanged(ref _widthRatio, value); }

    public double VisualWidth { get => _visualWidth; set => this.RaiseAndSetIfChanged(ref _visualWidth, value); }

    public string? Text
    {
        get => _text;
        set
        {
            this.RaiseAndSetIfChanged(ref _text, value);
            this.RaisePropertyChanged(nameof(ShowText));
        }
    }

    public string? RenderedText
    {
        get => _renderedText;
        set
        {
            // The three Can* checks all read RenderedText, so each change re-raises them for
            // bindings.
            this.RaiseAndSetIfChanged(ref _renderedText, value);
            this.RaisePropertyChanged(nameof(CanUseBarcode));
            this.RaisePropertyChanged(nameof(CanUseCode128));
            this.RaisePropertyChanged(nameof(CanUseDataMatrix));
        }
    }

    public string FontFamily
    {
        get => _fontFamily;
        set
        {
            this.RaiseAndSetIfChanged(ref _fontFamily, value);
            // VisualFontFamily is built anew from the name on each read, so its change has to be
            // raised by hand here.
            this.RaisePropertyChanged(nameof(VisualFontFamily));
        }
    }

    public FontFamily VisualFontFamily => new(FontFamily);

    public double FontSize { get => _fontSize; set => this.RaiseAndSetIfChanged(ref _fontSize, value); }
    public bool IsBold { get => _isBold; set => this.RaiseAndSetIfChanged(ref _isBold, value); }
    public bool IsItalic { get => _isItalic; set => this.RaiseAndSetIfChanged(ref _isItalic, value); }

    public bool IsCode
    {
        get => _isCode;
        set
        {
            // Turning code on or off changes whether the text box shows.
            this.RaiseAndSetIfChanged(ref _isCode, value);
            this.RaisePropertyChanged(nameof(ShowText));
        }
    }

    public MatrixCodeType? CodeType { get => _codeType; set => this.RaiseAndSetIfChanged(ref _codeType, value); }
    public string CodeIcon { get => _codeIcon; set => this.RaiseAndSetIfChanged(ref _codeIcon, value); }

    /// <summary>EAN-13 takes 12 digits, or 13 with the check digit.</summary>
    public bool CanUseBarcode => RenderedText is { Length: 12 or 13 } t && t.All(char.IsAsciiDigit);
    /// <summary>Code 128 encodes printable ASCII only.</summary>
    public bool CanUseCode128 => !string.IsNullOrEmpty(RenderedText) && RenderedText.All(c => c >= ' ' && c <= '~');
    /// <summary>
    /// Data Matrix accepts any non-empty rendered text; null or empty turns it off.
    /// </summary>
    public bool CanUseDataMatrix => !string.IsNullOrEmpty(RenderedText);

    public TextAlignment HorizontalTextAlignment { get => _horizontalTextAlignment; set => this.RaiseAndSetIfChanged(ref _horizontalTextAlignment, value); }
    public VerticalAlignment VerticalAlign { get => _verticalAlign; set => this.RaiseAndSetIfChanged(ref _verticalAlign, value); }
    public int RotateAngle { get => _rotateAngle; set => this.RaiseAndSetIfChanged(ref _rotateAngle, value); }

    /// <summary>
    /// A file or avares path; SVG and EPS land in SvgContent, other pictures in ImageBitmap. Null
    /// only forgets the path.
    /// </summary>
    public string? ImagePath
    {
        get => _imagePath;
        set
        {
            this.RaiseAndSetIfChanged(ref _imagePath, value);
            // Clearing the path leaves the current bitmap, SVG and IsCode as they are.
            if (value is null) return;
            // The media is acquired again even when the path is unchanged, because
            // RaiseAndSetIfChanged only skips the notification and the rest of the setter still
            // runs.
            var media = MediaCacheService.Instance.Acquire(value);
            // Code is switched off first, so a picture replaces a generated code. The setters that
            // follow then re-raise ShowText for the new media.
            IsCode = false;
            SvgContent = media.SvgContent;
            IsSvg = media.IsSvg;
            ImageBitmap = media.Bitmap;
        }
    }

    public Bitmap? ImageBitmap
    {
        get => _imageBitmap;
        set
        {
            this.RaiseAndSetIfChanged(ref _imageBitmap, value);
            // ShowText is computed, so it is re-raised whenever the bitmap changes.
            this.RaisePropertyChanged(nameof(ShowText));
        }
    }

    public bool IsSvg
    {
        get => _isSvg;
        set
        {
            this.RaiseAndSetIfChanged(ref _isSvg, value);
            this.RaisePropertyChanged(nameof(ShowText));
        }
    }

    public string? SvgContent { get => _svgContent; set => this.RaiseAndSetIfChanged(ref _svgContent, value); }

    public double ImagePaddingValue
    {
        get => _imagePaddingValue;
        set
        {
            this.RaiseAndSetIfChanged(ref _imagePaddingValue, value);
            // ImagePadding is derived from this value, so it is re-raised too; a value of 4 gives
            // a padding of 4 on every side.
            this.RaisePropertyChanged(nameof(ImagePadding));
        }
    }

    public Thickness ImagePadding => new(ImagePaddingValue);

    /// <summary>The selection mark that SectionSelectionService sets; the canvas tints marked sections.</summary>
    public bool IsActive { get => _isActive; set => this.RaiseAndSetIfChanged(ref _isActive, value); }

    /// <summary>The text box shows while no picture, SVG or code takes the cell.</summary>
    public bool ShowText => ImageBitmap is null && !IsSvg && !IsCode;

    /// <summary>
    /// HashCode.Combine takes at most eight values, so the fields are folded in two groups together
    /// with what BitmapContentHash.Get gives for the bitmap. VisualWidth, IsActive, CodeIcon and
    /// ImagePath are left out, so selecting a section or laying it out does not change the hash.
    /// The same picture loaded from another path also hashes the same.
    /// </summary>
    public int StateHash => HashCode.Combine(
        HashCode.Combine(WidthRatio, Text, RenderedText, FontFamily, FontSize, IsBold, IsItalic, IsCode),
        HashCode.Combine(CodeType, HorizontalTextAlignment, VerticalAlign, RotateAngle, IsSvg, SvgContent, ImagePaddingValue),
        BitmapContentHash.Get(ImageBitmap));
}
