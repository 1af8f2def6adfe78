/*
 * Holds the main window's state: it passes stack layout settings (height, width, border,
 * orientation) through to a shared stack service, relays selection changes as property
 * notifications, and applies formatting edits to every selected section. Text linked to
 * spreadsheet columns is resolved in a delayed background pass. Service state changes, link
 * collection changes and link value updates all call ScheduleTextRender, which replaces "<$id>"
 * placeholders by stack index and then builds code images on the UI thread. Projects are saved as
 * JSON through StackSerializer. Loading clears the service and the selection, restores settings
 * and links, schedules a render and resets undo history.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using ReactiveUI;
using MultiTables.Converters;
using MultiTables.Enums;
using MultiTables.i18n;
using MultiTables.Models;
using MultiTables.Services;
using MultiTables.Views;

namespace MultiTables.ViewModels;

public class MainWindowViewModel : ViewModelBase
{
    // Services
    private readonly IThemeService _themeService;
    /// <summary>
    /// Shared with the preview: UpdatePreview gives the preview this service's collection. Most
    /// layout properties below read and write the service directly and keep no local copy.
    /// </summary>
    private readonly IStackElementsService _stackService;
    private readonly IUndoRedoService _undoRedoService;
    /// <summary>
    /// Holds the primary section and the multi-selection. Its Changed event drives
    /// OnSelectionChanged, and Targets reads Selected from it, so every panel edit goes through
    /// this object.
    /// </summary>
    private readonly SectionSelectionService _selection;

    // Child VMs
    private readonly PreviewViewModel _previewViewModel;
    private readonly LeftMenuViewModel _leftMenuViewModel;
    private readonly PrinterSettingsViewModel _printerSettingsViewModel;

    // Commands
    public ReactiveCommand<Unit, Unit>             SelectAllCommand             { get; }
    public ReactiveCommand<Unit, Unit>             InvertSelectionCommand       { get; }
    public ReactiveCommand<Unit, Unit>             DeleteSelectedCommand        { get; }
    public ReactiveCommand<Unit, Unit>             DeleteUnselectedCommand      { get; }
    public ReactiveCommand<Unit, Unit>             ToggleTheme                  { get; }
    public ReactiveCommand<Unit, Unit>             RotateElement                { get; }
    public ReactiveCommand<Element, Unit>          AddNewElement                { get; }
    public ReactiveCommand<StackElements, Unit>    CopyStackElement             { get; }
    public ReactiveCommand<TextAlignment, Unit>    ElementTextAlignment         { get; }
    public ReactiveCommand<VerticalAlignment, Unit> ElementVerticalAlignment     { get; }
    public ReactiveCommand<Element, Unit>          GoPrint                      { get; }
    public ReactiveCommand<Unit, Unit>             SectionFontUp                { get; }
    public ReactiveCommand<Unit, Unit>             SectionFontDown              { get; }
    public ReactiveCommand<Unit, Unit>             ZoomInCommand                { get; }
    public ReactiveCommand<Unit, Unit>             ZoomOutCommand               { get; }
    public ReactiveCommand<Unit, Unit>             ZoomResetCommand             { get; }
    public ReactiveCommand<Unit, Unit>             NewProject                   { get; }
    public ReactiveCommand<Unit, Unit>             UndoCommand                  { get; }
    public ReactiveCommand<Unit, Unit>             RedoCommand                  { get; }

    // Проброс дочерних ViewModel'ей наружу
    public PreviewViewModel PreviewViewModel => _previewViewModel;

    /// <summary>
    /// These have no backing field and read the service live. Bindings only see new values because
    /// the HistoryChanged handler in the constructor raises both names.
    /// </summary>
    public bool CanUndo => _undoRedoService.CanUndo;
    public bool CanRedo => _undoRedoService.CanRedo;

    /// <summary>
    /// The selection is cleared before the undo, so the panel shows no section afterwards.
    /// UndoCommand and RedoCommand call the service directly and keep the selection.
    /// </summary>
    public void ExecuteUndo()
    {
        _selection.Clear();
        _undoRedoService.Undo();
    }

    public void ExecuteRedo()
    {
        _selection.Clear();
        _undoRedoService.Redo();
    }
    public LeftMenuViewModel LeftMenuViewModel => _leftMenuViewModel;

    // ---- Обёртки над IStackElementsService ---------------------------------
    public ObservableCollection<StackElements> ListStackElements => _stackService.ListStackElements;

    /// <summary>
    /// Zoom factor for the preview. The zoom commands keep it within 0.4 to 5.0, but the setter
    /// itself takes any value.
    /// </summary>
    private double _viewScale = 1.0;
    public double ViewScale
    {
        get => _viewScale;
        set
        {
            // RaiseAndSetIfChanged notifies only ViewScale. The two derived properties are raised
            // by hand after it, even when the value did not change.
            this.RaiseAndSetIfChanged(ref _viewScale, value);
            this.RaisePropertyChanged(nameof(ViewScalePercentText));
            this.RaisePropertyChanged(nameof(InverseViewScale));
        }
    }

    /// <summary>
    /// Инверсионное масштабирование для привязки внутренних элементов превью (например, текстов).
    /// Имитирует компенсацию зума: большие масштабы уменьшают влияние увеличения,
    /// малые масштабы позволяют элементам оставаться практически пропорционально уменьшенными, не исчезая на нуле.
    /// </summary>
    public double InverseViewScale
    {
        get
        {
            // Covers zero, near-zero and negative scales, which would divide by zero or flip sign,
            // by returning the neutral factor.
            if (ViewScale <= 0.0001) return 1.0;
            
            // Используем ослабленную инверсию (вместо полной 1/Scale).
            // Формула: InverseScale = 1 + F * (1/Scale - 1), где F = 0.8 - коэффициент инверсии.
            // Это позволяет не дать тексту стать гигантским при сильном уменьшении зума,
            // но при этом текст всё же уменьшается при уменьшении окна.
            // При 1) Scale = 1.0 -> InverseScale = 1.0 2) Scale = 2.0 -> InverseScale = 0.6 3) Scale = 0.5 -> InverseScale = 1.8
            return 1.0 + 0.8 * ((1.0 / ViewScale) - 1.0);
        }
    }

    /// <summary>
    /// F0 rounds to a whole percent. After one zoom-in the scale is 1.0 + 0.1, which is slightly
    /// above 1.1 in binary floating point and still shows "110%". The minimum 0.4 shows "40%".
    /// </summary>
    public string ViewScalePercentText => $"{ViewScale * 100:F0}%";

    private string _pathProject;
    public string PathProject
    {
        get => _pathProject;
        set => this.RaiseAndSetIfChanged(ref _pathProject, value);
    }

    private string _nameProject;
    public string NameProject
    {
        get => _nameProject;
        set
        {
            // WindowTitle is computed from this name, so the setter raises it by hand, even when
            // the name was unchanged.
            this.RaiseAndSetIfChanged(ref _nameProject, value);
            // уведомить об изменении вычисляемого свойства
            this.RaisePropertyChanged(nameof(WindowTitle));
        }
    }

    public string WindowTitle
    {
        get
        {
            // A null, empty or whitespace name shows only the application name. NewProjectAsync
            // relies on this when it sets the name to string.Empty.
            if (!string.IsNullOrWhiteSpace(NameProject))
                return NameProject + " - " + Strings.AppName;
            return Strings.AppName;
        }
    }
    public double ElHeight
    {
        get => _stackService.Height;
        set
        {
            // Exact double comparison: only an identical value skips writing the service and
            // raising the event.
            if (_stackService.Height == value) return;
            _stackService.Height = value;
            this.RaisePropertyChanged();
        }
    }
    
    /// <summary>
    /// Same pass-through pattern as ElHeight for the width and border settings below. Changes made
    /// directly on the service reach bindings through OnStackServicePropertyChanged.
    /// </summary>
    public bool IsCombinedWidth
    {
        get => _stackService.IsCombinedWidth;
        set
        {
            if (_stackService.IsCombinedWidth == value) return;
            _stackService.IsCombinedWidth = value;
            this.RaisePropertyChanged();
        }
    }

    public double CombinedWidth
    {
        get => _stackService.CombinedWidth;
        set
        {
            if (_stackService.CombinedWidth == value) return;
            _stackService.CombinedWidth = value;
            this.RaisePropertyChanged();
        }
    }

    public int BorderRadius
    {
        get => _stackService.BorderRadius;
        set
        {
            if (_stackService.BorderRadius == value) return;
            _stackService.BorderRadius = value;
            this.RaisePropertyChanged();
        }
    }

    public int BorderThick
    {
        get => _stackService.BorderThick;
        set
        {
            if (_stackService.BorderThick == value) return;
            _stackService.BorderThick = value;
            this.RaisePropertyChanged();
        }
    }

    public bool IsShowBorder
    {
        get => _stackService.IsShowBorder;
        set
        {
            if (_stackService.IsShowBorder == value) return;
            _stackService.IsShowBorder = value;
            this.RaisePropertyChanged();
        }
    }

    public bool IsVertical
    {
        get => _stackService.IsVertical;
        set
        {
            // Unlike the other wrappers, this setter has no equality check. Every set writes the
            // service, updates the preview orientation and the icon, and raises. false picks
            // ArrowLeftRight, which matches the field's initial icon, and true picks ArrowUpDown.
            _stackService.IsVertical = value;
            this.PreviewViewModel.IsVertical = value;
            FaStringVerticalIcon = !value
                ? VerticalIconType.ArrowLeftRight.GetEnumMemberValue()
                : VerticalIconType.ArrowUpDown.GetEnumMemberValue();
            this.RaisePropertyChanged();
        }
    }

    private bool _isCustomSelect;
    public bool IsCustomSelect
    {
        get => _isCustomSelect;
        set
        {
            // The local field is updated and raised first, then copied to the service. The service
            // is written even when the value is unchanged.
            this.RaiseAndSetIfChanged(ref _isCustomSelect, value);
            _stackService.IsCustomSelect = value;
        }
    }

    private bool _isWindowActive;
    public bool IsWindowActive
    {
        get => _isWindowActive;
        set => this.RaiseAndSetIfChanged(ref _isWindowActive, value);
    }
    // ---- Выделение секций --------------------------------------------------

    /// <summary>
    /// Primary (focused) section — «лидер» multi-selection. Panel-binding для SectionProperties
    /// использует именно её: вся правая панель работает с primary, свойства применяются ко всем
    /// выделенным секциям через Targets.
    /// </summary>
    public Section ActiveSection
    {
        // Returns the primary section. Setting null clears the whole selection, and setting a
        // section replaces any multi-selection with that one section, so a binding that writes
        // here drops the other selected sections.
        get => _selection.Primary;
        set
        {
            if (value == null) _selection.Clear();
            else _selection.SelectSingle(value);
        }
    }

    /// <summary>
    /// These are computed on each read and have no fields. They refresh only because
    /// OnSelectionChanged raises their names.
    /// </summary>
    public IReadOnlyList<Section> SelectedSections => _selection.Selected;
    public int SelectionCount                      => _selection.Count;
    public bool HasMultiSelection                  => _selection.Count > 1;
    /// <summary>
    /// The resource format string gets the selection count as its only argument.
    /// </summary>
    public string SelectionCountText              => string.Format(Strings.MultiSelection_Format, _selection.Count);

    /// <summary>
    /// Секции, на которые должны распространяться правки из панели Properties:
    /// все выделенные секции (primary + N).
    /// </summary>
    private IReadOnlyList<Section> Targets => _selection.Selected;

    // ---- Обработчики жестов от NodeVisual ----------------------------------

    /// <summary>
    /// Вызывается на Pointer.Pressed по узлу секции.
    /// Раскладка по флагам:
    ///   toggle → toggle секции в/из выделения
    ///   range  → диапазон [primary..target]
    ///   default → выделить только эту секцию (primary + одиночное)
    /// </summary>
    public void OnSectionPressed(Section section, bool toggle, bool range)
    {
        // If both flags are true, toggle wins and range is ignored.
        if (toggle) _selection.Toggle(section);
        else if (range) _selection.SelectRange(section);
        else _selection.SelectSingle(section);
    }

    /// <summary>Вызывается на GotFocus узла. Меняет Primary, не трогая остальное выделение.</summary>
    public void OnSectionFocused(Section section)
    {
        _selection.SetPrimary(section);
    }

    /// <summary>Выделить все секции всех элементов всех STACK'ов.</summary>
    public void SelectAllSections()
    {
        _selection.SelectAll();
    }

    /// <summary>
    /// Filled once in the constructor with system font names sorted by name. Fonts installed while
    /// the app runs are not added.
    /// </summary>
    private List<string> _fontFamilies;
    public List<string> FontFamilies
    {
        get => _fontFamilies;
        set => this.RaiseAndSetIfChanged(ref _fontFamilies, value);
    }
    /// <summary>
    /// Read from the theme service on each access. The ThemeChanged subscription in the constructor
    /// raises this name.
    /// </summary>
    public string FaStringToggleTheme => _themeService.FaStringToggleTheme;

    /// <summary>
    /// Starts as ArrowLeftRight, which matches the icon the IsVertical setter picks for false.
    /// </summary>
    private string _faStringVerticalIcon = VerticalIconType.ArrowLeftRight.GetEnumMemberValue();
    public string FaStringVerticalIcon
    {
        get => _faStringVerticalIcon;
        set => this.RaiseAndSetIfChanged(ref _faStringVerticalIcon, value);
    }

    public MainWindowViewModel(
        PreviewViewModel previewViewModel,
        LeftMenuViewModel leftMenuViewModel,
        PrinterSettingsViewModel printerSettingsViewModel,
        IStackElementsService stackService,
        IUndoRedoService undoRedoService,
        SectionSelectionService selection,
        IThemeService themeService)
    {
        _stackService = stackService;
        _undoRedoService = undoRedoService;
        _selection = selection;
        _previewViewModel = previewViewModel;
        _leftMenuViewModel = leftMenuViewModel;
        _printerSettingsViewModel = printerSettingsViewModel;
        _themeService = themeService;
        // Any stack service state change requests a delayed background render instead of rendering
        // synchronously. Bursts of changes collapse in ScheduleTextRender.
        _stackService.StateChanged += () => ScheduleTextRender();
        // Multi-selection: фан-аут из SectionSelectionService.
        _selection.Changed += OnSelectionChanged;

        // Repeats the IsVertical setter's steps for orientation changes that reach the service
        // without going through that setter, so the preview and icon stay in sync.
        _stackService.IsVerticalChanged += (isV) =>
            {
                this.PreviewViewModel.IsVertical = isV;
                FaStringVerticalIcon = !isV
                ? VerticalIconType.ArrowLeftRight.GetEnumMemberValue()
                : VerticalIconType.ArrowUpDown.GetEnumMemberValue();
                this.RaisePropertyChanged(nameof(IsVertical));
            };
        _stackService.PropertyChanged += OnStackServicePropertyChanged;
        _themeService.ThemeChanged += () => this.RaisePropertyChanged(nameof(FaStringToggleTheme));
        // Each link's PropertyChanged is hooked so that changes to ListOfValues schedule a render.
        // A Reset event carries no OldItems, so on Reset the handler walks the items still in the
        // collection instead; LoadFromFile unhooks the links before it clears them.
        _leftMenuViewModel.Excel.StackLinks.CollectionChanged += (s, e) =>
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                foreach (LinkExcel item in _leftMenuViewModel.Excel.StackLinks)
                    item.PropertyChanged -= OnLinkPropertyChanged;
            }
            else
            {
                if (e.OldItems != null)
                    foreach (LinkExcel item in e.OldItems)
                        item.PropertyChanged -= OnLinkPropertyChanged;
                if (e.NewItems != null)
                    foreach (LinkExcel item in e.NewItems)
                        item.PropertyChanged += OnLinkPropertyChanged;
            }
            // Every change to the link collection schedules a render, including Add, Remove and
            // Reset.
            ScheduleTextRender();
        };
        _leftMenuViewModel.Excel.LinksValuesUpdated += () => ScheduleTextRender();

        // Gives the left menu a back-reference to this view model.
        _leftMenuViewModel.MainVM = this;
        FontFamilies = FontManager.Current.SystemFonts.OrderBy(f => f.Name).Select(f => f.Name).ToList();

        ElementTextAlignment        = ReactiveCommand.Create<TextAlignment>(ElementTextAlignmentSetter);
        ElementVerticalAlignment    = ReactiveCommand.Create<VerticalAlignment>(ElementVerticalAlignmentSetter);
        CopyStackElement            = ReactiveCommand.CreateFromTask<StackElements>(CopyStackElementAsync);
        ToggleTheme                 = ReactiveCommand.Create(() => _themeService.ToggleTheme());
        AddNewElement               = ReactiveCommand.Create<Element>(_ => _stackService.AddNewElement());
        GoPrint                     = ReactiveCommand.Create<Element>(_ => Go2Print());
        // Steps of 2, capped at 126. A section at 125 becomes 126, and one at 126 is left alone.
        // Each selected section steps from its own size, so mixed sizes stay mixed.
        SectionFontUp               = ReactiveCommand.Create(() =>
        {
            foreach (var s in Targets)
                if (s.FontSize < 126) s.FontSize = Math.Min(126, s.FontSize + 2);
            this.RaisePropertyChanged(nameof(SelectionFontSize));
        });
        SectionFontDown             = ReactiveCommand.Create(() =>
        {
            // Floor of 2: a section at 3 becomes 2, and one at 2 is skipped.
            foreach (var s in Targets)
                if (s.FontSize > 2) s.FontSize = Math.Max(2, s.FontSize - 2);
            this.RaisePropertyChanged(nameof(SelectionFontSize));
        });
        RotateElement               = ReactiveCommand.Create(() =>
        {
            // Quarter turns wrapped to 0..359. For example 270 + 90 = 360 becomes 0. Each section
            // turns from its own current angle.
            foreach (var s in Targets)
                s.RotateAngle = (s.RotateAngle + 90) % 360;
        });

        // Zoom moves in steps of 0.1 and is clamped to 0.4 to 5.0, so zooming out at 0.4 stays at
        // 0.4.
        ZoomInCommand  = ReactiveCommand.Create(() => { ViewScale = Math.Clamp(ViewScale + 0.1, 0.4, 5.0); });
        ZoomOutCommand = ReactiveCommand.Create(() => { ViewScale = Math.Clamp(ViewScale - 0.1, 0.4, 5.0); });
        ZoomResetCommand = ReactiveCommand.Create(() => { ViewScale = 1.0; });
        NewProject = ReactiveCommand.CreateFromTask(NewProjectAsync);
        // The enabled state follows WhenAnyValue on CanUndo and CanRedo. That only updates because
        // HistoryChanged raises those names. These commands do not clear the selection the way
        // ExecuteUndo does.
        UndoCommand = ReactiveCommand.Create(_undoRedoService.Undo, this.WhenAnyValue(x => x.CanUndo));
        RedoCommand = ReactiveCommand.Create(_undoRedoService.Redo, this.WhenAnyValue(x => x.CanRedo));

        _undoRedoService.HistoryChanged += () =>
        {
            this.RaisePropertyChanged(nameof(CanUndo));
            this.RaisePropertyChanged(nameof(CanRedo));
        };

        // These four commands work on each stack's IsPrinting flag, which is the print selection.
        // They do not touch the section selection.
        SelectAllCommand = ReactiveCommand.Create(() =>
        {
            foreach (var s in ListStackElements) s.IsPrinting = true;
        });
        InvertSelectionCommand = ReactiveCommand.Create(() =>
        {
            foreach (var s in ListStackElements) s.IsPrinting = !s.IsPrinting;
        });
        DeleteSelectedCommand = ReactiveCommand.Create(() =>
        {
            // The matching stacks are copied to a list first, so the loop does not enumerate
            // ListStackElements while RemoveList runs.
            var toDelete = ListStackElements.Where(s => s.IsPrinting).ToList();
            foreach (var s in toDelete) _stackService.RemoveList(s);
        });
        DeleteUnselectedCommand = ReactiveCommand.Create(() =>
        {
            var toDelete = ListStackElements.Where(s => !s.IsPrinting).ToList();
            foreach (var s in toDelete) _stackService.RemoveList(s);
        });

        // Gives the preview the service's collection so it starts out showing the current stacks.
        UpdatePreview();
    }

    private void OnStackServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Service property names are matched by nameof against this class's wrapper names.
        // "Height" is a literal because the wrapper here is called ElHeight. Any property not
        // listed is ignored.
        switch (e.PropertyName)
        {
            case "Height":
                this.RaisePropertyChanged(nameof(ElHeight));
                break;
            case nameof(IsCombinedWidth):
                this.RaisePropertyChanged(nameof(IsCombinedWidth));
                break;
            case nameof(CombinedWidth):
                this.RaisePropertyChanged(nameof(CombinedWidth));
                break;
            case nameof(BorderRadius):
                this.RaisePropertyChanged(nameof(BorderRadius));
                break;
            case nameof(BorderThick):
                this.RaisePropertyChanged(nameof(BorderThick));
                break;
            case nameof(IsShowBorder):
                this.RaisePropertyChanged(nameof(IsShowBorder));
                break;
        }
    }

    /// <summary>
    /// Every property that depends on the selection is recomputed from Targets when read. Any new
    /// property that depends on the selection must be raised here too, or the panel keeps showing
    /// the old value.
    /// </summary>
    private void OnSelectionChanged()
    {
        this.RaisePropertyChanged(nameof(ActiveSection));
        this.RaisePropertyChanged(nameof(SelectedSections));
        this.RaisePropertyChanged(nameof(SelectionCount));
        this.RaisePropertyChanged(nameof(HasMultiSelection));
        this.RaisePropertyChanged(nameof(SelectionCountText));
        // Форматирование панели (Selection*) зависит от Targets; пересчитываем при смене выделения.
        this.RaisePropertyChanged(nameof(SelectionIsBold));
        this.RaisePropertyChanged(nameof(SelectionIsItalic));
        this.RaisePropertyChanged(nameof(SelectionFontFamily));
        this.RaisePropertyChanged(nameof(SelectionFontSize));
        this.RaisePropertyChanged(nameof(SelectionIsCode));
        this.RaisePropertyChanged(nameof(SelectionImagePadding));
        this.RaisePropertyChanged(nameof(SelectionCanUseBarcode));
        this.RaisePropertyChanged(nameof(SelectionCanUseCode128));
        this.RaisePropertyChanged(nameof(SelectionCanUseDataMatrix));
        this.RaisePropertyChanged(nameof(IsAlignLeft));
        this.RaisePropertyChanged(nameof(IsAlignCenter));
        this.RaisePropertyChanged(nameof(IsAlignRight));
        this.RaisePropertyChanged(nameof(IsVAlignTop));
        this.RaisePropertyChanged(nameof(IsVAlignCenter));
        this.RaisePropertyChanged(nameof(IsVAlignBottom));
    }

    // ---- Run: режим форматирования для выбранной(ых) секции -------------------

    /// <summary>Bold для всех выделенных секций. false если нет выделения.</summary>
    public bool SelectionIsBold
    {
        // True only when every selected section is bold. A mixed selection reads false, and
        // setting true then makes all of them bold. An empty selection reads false and the setter
        // does nothing.
        get => Targets.Count > 0 ? Targets.All(s => s.IsBold) : false;
        set { foreach (var s in Targets) s.IsBold = value; }
    }

    public bool SelectionIsItalic
    {
        get => Targets.Count > 0 ? Targets.All(s => s.IsItalic) : false;
        set { foreach (var s in Targets) s.IsItalic = value; }
    }

    /// <summary>Общее имя семейства шрифта выделенных секций; null если оно различается.</summary>
    public string SelectionFontFamily
    {
        get
        {
            // null means either no selection or a mixed selection. The setter ignores null, so a
            // null pushed back by the binding does not change any section's font.
            if (Targets.Count == 0) return null;
            var first = Targets[0].FontFamily;
            return Targets.All(s => s.FontFamily == first) ? first : null;
        }
        set
        {
            if (value == null) return;
            foreach (var s in Targets) s.FontFamily = value;
        }
    }

    /// <summary>
    /// Размер шрифта (по ActiveSection); задаётся всем выделенным секциям.
    /// </summary>
    public double SelectionFontSize
    {
        // Read from the primary section only, or 14 when there is none. The setter clamps before
        // applying to all targets: 200 becomes 126 and 0 becomes 2.
        get => ActiveSection?.FontSize ?? 14;
        set { foreach (var s in Targets) s.FontSize = Math.Clamp(value, 2, 126); }
    }

    /// <summary>Все выделенные секции — коды (штрих/матрица).</summary>
    public bool SelectionIsCode => Targets.Count > 0 ? Targets.All(s => s.IsCode) : false;

    public double SelectionImagePadding
    {
        // Read from the primary section, or 0 when there is none. The setter applies the value
        // unclamped to every selected section.
        get => ActiveSection?.ImagePaddingValue ?? 0;
        set { foreach (var s in Targets) s.ImagePaddingValue = value; }
    }

    /// <summary>Доступность типов кода для всех выделенных секций.</summary>
    public bool SelectionCanUseBarcode => Targets.Count > 0 ? Targets.All(s => s.CanUseBarcode) : false;
    public bool SelectionCanUseCode128 => Targets.Count > 0 ? Targets.All(s => s.CanUseCode128) : false;
    public bool SelectionCanUseDataMatrix => Targets.Count > 0 ? Targets.All(s => s.CanUseDataMatrix) : false;

    private void OnLinkPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LinkExcel.ListOfValues))
            ScheduleTextRender();
    }

    // ---- Фоновый рендеринг текста (Excel-подстановка) ----------------------

    private async Task UpdateRenderedTextAsync(CancellationToken token = default)
    {
        // The top-level stack and link collections are copied on the calling thread, so the
        // background work below iterates snapshots rather than the live ObservableCollections.
        var elements = _stackService.ListStackElements.ToList();
        var links    = _leftMenuViewModel.Excel.StackLinks.ToList();

        // Вычисления (резолв текста + сравнение) — в background thread
        var changed = await Task.Run(() =>
        {
            // One replacement map per stack index: stack i gets row i of each linked column.
            var replacementMaps = BuildReplacementMaps(elements.Count, links);
            var result = new List<(Section section, string newRendered)>();

            for (int i = 0; i < elements.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                var map = replacementMaps[i];

                foreach (var element in elements[i].ElementsList)
                    foreach (var section in element.Sections)
                    {
                        // Sections with null Text are skipped and keep whatever RenderedText they
                        // had.
                        if (section.Text == null) continue;
                        var rendered = ResolveText(section.Text, map);
                        // Only sections whose result differs are collected. Unchanged sections
                        // raise no notification and get no new code image.
                        if (section.RenderedText != rendered)
                            result.Add((section, rendered));
                    }
            }
            return result;
        }, token);

        // Применяем изменения; изображения кодов генерируются на UI-thread
        foreach (var (section, rendered) in changed)
        {
            token.ThrowIfCancellationRequested();
            section.RenderedText = rendered;
            // Code image generation is marshalled to the UI thread with InvokeAsync, and this
            // waits for it before the next section. It passes the same argument 300 as the other
            // generator calls in this class.
            if (section.IsCode && section.RenderedText != null)
                await Dispatcher.UIThread.InvokeAsync(() =>
                    section.ImageBitmap = MatrixCodeGenerator.GenerateCode(section.RenderedText, section.CodeType, 300));
            // Небольшая уступка, чтобы UI успел перерисоваться между секциями
            await Task.Yield();
        }

        // Гарантируем, что каждая code-секция с текстом имеет ImageBitmap (генерация — на UI thread).
        foreach (var el in elements)
        {
            foreach (var element in el.ElementsList)
            {
                foreach (var section in element.Sections)
                {
                    if (section.IsCode && section.ImageBitmap == null && section.RenderedText != null)
                    {
                        token.ThrowIfCancellationRequested();
                        await Dispatcher.UIThread.InvokeAsync(() =>
                            section.ImageBitmap = MatrixCodeGenerator.GenerateCode(section.RenderedText, section.CodeType, 300));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each map key is "&lt;$" + ElementId + "&gt;". For example, a link with ElementId 7, values
    /// ["A","B"] and 3 stacks gives map 0 {"&lt;$7&gt;":"A"}, map 1 {"&lt;$7&gt;":"B"} and an empty
    /// map 2, so stack 2 keeps the literal placeholder. A null cell becomes "". If two links share
    /// an ElementId, the later link overwrites the earlier one in each map.
    /// </summary>
    private static List<Dictionary<string, string>> BuildReplacementMaps(int count, IReadOnlyList<LinkExcel> stackLinks)
    {
        var maps = new List<Dictionary<string, string>>(count);
        for (int i = 0; i < count; i++)
        {
            var map = new Dictionary<string, string>(stackLinks.Count);
            foreach (var sl in stackLinks)
                if (i < sl.ListOfValues.Count)
                    map["<$" + sl.ElementId + ">"] = sl.ListOfValues[i]?.ToString() ?? "";
            maps.Add(map);
        }
        return maps;
    }

    /// <summary>
    /// With an empty map or an empty template, the template is returned as is. Otherwise every key
    /// is replaced in dictionary order, so "Item &lt;$7&gt;" with {"&lt;$7&gt;":"B"} becomes "Item
    /// B". If a replacement value contains another key, a later key may replace that text as well.
    /// </summary>
    private static string ResolveText(string template, Dictionary<string, string> map)
    {
        if (string.IsNullOrEmpty(template) || map.Count == 0) return template;
        var sb = new StringBuilder(template);
        foreach (var (key, val) in map) sb.Replace(key, val);
        return sb.ToString();
    }

    /// <summary>
    /// Render scheduling state. _textRenderRunning is a 0/1 flag set with Interlocked.
    /// _textRenderPending records any requests made during a run, so however many arrive, only one
    /// follow-up run happens after the current one ends.
    /// </summary>
    private CancellationTokenSource? _renderCts;
    private int _textRenderRunning;
    private int _textRenderPending;

    private void ScheduleTextRender(int delayMs = 30)
    {
        // If a run is already active, the request is only marked pending. That run's finally block
        // reschedules, so repeated calls collapse into a single extra run.
        if (Interlocked.Exchange(ref _textRenderRunning, 1) != 0)
        {
            _textRenderPending = 1;
            // If the run ended after the flag was read, its finally block may have missed this
            // request, so it is taken up here.
            if (Volatile.Read(ref _textRenderRunning) == 0 && Interlocked.Exchange(ref _textRenderPending, 0) != 0)
                ScheduleTextRender(delayMs);
            return;
        }

        // Each run gets a fresh token source. The previous source is cancelled and disposed before
        // it is replaced.
        _renderCts?.Cancel();
        _renderCts?.Dispose();
        _renderCts = new CancellationTokenSource();
        var token = _renderCts.Token;

        Task.Run(async () =>
        {
            try
            {
                // The delay, 30 ms by default, lets changes that arrive close together be handled
                // by one run.
                await Task.Delay(delayMs, token);
                await UpdateRenderedTextAsync(token);
                // After the text is updated, the service rerenders everything and the preview gets
                // the collection again.
                _stackService.ForceRerenderAll();
                UpdatePreview();

            }
            catch (OperationCanceledException) { }
            finally
            {
                // The running flag is cleared before pending is checked, so the rescheduled call
                // can take the flag. Cancellation is swallowed above, but this block still runs.
                Interlocked.Exchange(ref _textRenderRunning, 0);
                if (Interlocked.Exchange(ref _textRenderPending, 0) != 0)
                    ScheduleTextRender(delayMs);
            }
        }, token);
    }

    /// <summary>
    /// Keeps at most one printer settings window. The Closed handler sets this back to null, so the
    /// next Go2Print opens a new window instead of activating a closed one.
    /// </summary>
    private Avalonia.Controls.Window? _printerWindow;

    private void Go2Print()
    {
        if (_printerWindow != null)
        {
            _printerWindow.Activate();
            return;
        }

        _printerWindow = new PrinterSettingsView
        {
            DataContext = _printerSettingsViewModel
        };
        _printerWindow.Closed += (_, _) => _printerWindow = null;
        _printerWindow.Show();
    }

    private void UpdatePreview()
    {
        _previewViewModel.ListStackElements = _stackService.ListStackElements;
    }

    /// <summary>
    /// async void: callers cannot await this, and its exceptions are not returned to them. A
    /// cancelled picker returns an empty list, so no section changes.
    /// </summary>
    public async void LoadImage()
    {
        var topLevel = TopLevel.GetTopLevel(DesktopMainWindow);
        if (topLevel == null) return;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title        = Strings.SelectImage,
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(Strings.Images)
                {
                    Patterns = ["*.png", "*.jpg", "*.jpeg", "*.svg", "*.eps", "*.webp"]
                },
                new FilePickerFileType(Strings.AllFiles) { Patterns = ["*.*"] },
            ]
        });

        var file = files.Count > 0 ? files[0] : null;
        if (file is not null)
        {
            var path = file.Path.LocalPath;
            // Путь к изображению присваивается всем выделенным секциям.
            foreach (var s in Targets)
                s.ImagePath = path;
        }
    }
    /// <summary>
    /// null toggles code mode. If every target is already a code, all become plain sections.
    /// Otherwise all become codes, so a selection of three where two are codes ends with all three
    /// as codes. New codes with no type get QRCode. A bitmap is built only when RenderedText is
    /// non-empty. Otherwise the render pass fills it in later.
    /// </summary>
    public void SetCodeType(MatrixCodeType? type)
    {
        var targets = Targets;
        if (targets.Count == 0) return;

        if (type == null)
        {
            bool newState = targets.All(s => s.IsCode);
            foreach (var s in targets)
            {
                s.IsCode = !newState;
                if (s.IsCode)
                {
                    if (s.CodeType == null)
                    {
                        s.CodeType = MatrixCodeType.QRCode;
                        s.CodeIcon = MatrixCodeType.QRCode.GetEnumMemberValue();
                    }
                }
                if (s.IsCode && !string.IsNullOrEmpty(s.RenderedText))
                    s.ImageBitmap = MatrixCodeGenerator.GenerateCode(s.RenderedText, s.CodeType, 300);
            }
        }
        else
        {
            // An explicit type forces every target into code mode with that type and icon,
            // whether or not it was a code before.
            foreach (var s in targets)
            {
                s.IsCode = true;
                s.CodeType = type;
                s.CodeIcon = type.GetEnumMemberValue();
                if (!string.IsNullOrEmpty(s.RenderedText))
                    s.ImageBitmap = MatrixCodeGenerator.GenerateCode(s.RenderedText, s.CodeType, 300);
            }
        }
    }
    /// <summary>
    /// Вызов из SelectableMenu — SVG-иконка badge сохраняется как Section.ImagePath
    /// для всех выделенных секций.
    /// </summary>
    public void SetBadge(string pathIcon)
    {
        // Writes the same ImagePath field that LoadImage sets, so a badge and a loaded image
        // replace each other.
        foreach (var s in Targets)
            s.ImagePath = pathIcon;
    }

    // ---- Выравнивание -----------------------------------------------------
    public bool IsAlignLeft
    {
        get => Targets.Count > 0 && Targets.All(s => s.HorizontalTextAlignment == TextAlignment.Left);
    }

    public bool IsAlignCenter
    {
        get => Targets.Count > 0 && Targets.All(s => s.HorizontalTextAlignment == TextAlignment.Center);
    }

    public bool IsAlignRight
    {
        get => Targets.Count > 0 && Targets.All(s => s.HorizontalTextAlignment == TextAlignment.Right);
    }

    private void ElementTextAlignmentSetter(TextAlignment alignment)
    {
        var targets = Targets;
        if (targets.Count == 0) return;

        // Pressing the alignment that all targets already share resets them to Center. For
        // example, all Left plus pressing Left gives Center, while all Center plus pressing
        // Center stays Center. A mixed selection gets the pressed alignment.
        bool allIsAlign = targets.All(s => s.HorizontalTextAlignment == alignment);
        var newAlign = allIsAlign ? TextAlignment.Center : alignment;
        foreach (var s in targets)
            s.HorizontalTextAlignment = newAlign;

        // The section values changed but the selection did not, so OnSelectionChanged will not
        // fire. The three flags are raised here by hand.
        this.RaisePropertyChanged(nameof(IsAlignLeft));
        this.RaisePropertyChanged(nameof(IsAlignCenter));
        this.RaisePropertyChanged(nameof(IsAlignRight));
    }

    // ---- Вертикальное выравнивание -------------------------------------------------------
    public bool IsVAlignTop
    {
        get => Targets.Count > 0 && Targets.All(s => s.VerticalAlign == VerticalAlignment.Top);
    }

    public bool IsVAlignCenter
    {
        get => Targets.Count > 0 && Targets.All(s => s.VerticalAlign == VerticalAlignment.Center);
    }

    public bool IsVAlignBottom
    {
        get => Targets.Count > 0 && Targets.All(s => s.VerticalAlign == VerticalAlignment.Bottom);
    }

    private void ElementVerticalAlignmentSetter(VerticalAlignment alignment)
    {
        var targets = Targets;
        if (targets.Count == 0) return;
        // Same toggle rule as horizontal alignment: pressing the shared alignment again resets all
        // targets to Center, and the three flags are raised by hand afterwards.
        bool allIsAlign = targets.All(s => s.VerticalAlign == alignment);
        var newAlign = allIsAlign ? VerticalAlignment.Center : alignment;
        foreach (var s in targets)
            s.VerticalAlign = newAlign;
        this.RaisePropertyChanged(nameof(IsVAlignTop));
        this.RaisePropertyChanged(nameof(IsVAlignCenter));
        this.RaisePropertyChanged(nameof(IsVAlignBottom));
    }

    private async Task CopyStackElementAsync(StackElements template)
    {
        var window = DesktopMainWindow;
        if (window == null) return;
        // A closed dialog yields null, which matches no case, so nothing is cloned. Nearby passes
        // insertToEnd false and End passes insertToEnd true.
        var result = await new DuplicateDialog().ShowDialog<DuplicateResult?>(window);
        switch (result)
        {
            case DuplicateResult.Nearby:
                _stackService.CloneStackElement(template, insertToEnd: false);
                break;
            case DuplicateResult.End:
                _stackService.CloneStackElement(template, insertToEnd: true);
                break;
        }
    }

    private async Task NewProjectAsync()
    {
        // The save prompt appears only when stacks exist. An empty project is reset without
        // asking, and Cancel, or Yes with a cancelled Save As, returns before anything is cleared.
        if (ListStackElements.Count > 0)
        {
            var window = DesktopMainWindow;
            if (window == null) return;

            var result = await new SaveConfirmationDialog().ShowDialog<SaveConfirmationResult>(window);
            
            switch (result)
            {
                case SaveConfirmationResult.Yes:
                    if (!string.IsNullOrEmpty(PathProject))
                    {
                        await SaveToFile();
                    }
                    else
                    {
                        await SaveAsToFile();
                        // A cancelled Save As picker leaves no path, and the project is kept.
                        if (string.IsNullOrEmpty(PathProject)) return;
                    }
                    break;
                case SaveConfirmationResult.Cancel:
                    return;
                case SaveConfirmationResult.No:
                    break;
            }
        }

        // Border defaults are set through the wrappers so bindings update. ResetHistory runs last,
        // so any history entries recorded by the resets above are dropped.
        _stackService.Clear(true);
        _selection.Clear();
        PathProject = string.Empty;
        NameProject = string.Empty;
        BorderRadius = 0;
        BorderThick = 5;
        UpdatePreview();
        _undoRedoService.ResetHistory();
    }

    public async Task LoadFromFile(string? filePath = null)
    {
        string json;
        (string Path, string Name)? picked = null;

        // A given path that exists is read directly. A null, blank or missing path falls through
        // to the file picker.
        if (!string.IsNullOrWhiteSpace(filePath) && System.IO.File.Exists(filePath))
        {
            // Загрузка из недавних проектов
            await using var fileStream = System.IO.File.OpenRead(filePath);
            using var sr = new System.IO.StreamReader(fileStream);
            json = await sr.ReadToEndAsync();
        }
        else
        {
            // Обычная загрузка через диалог
            var topLevel = TopLevel.GetTopLevel(DesktopMainWindow);
            if (topLevel == null) return;

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Strings.OpenProject,
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType(Strings.OpenProject_Sub)
                    {
                        Patterns = ["*.fenvarex"]
                    },
                    new FilePickerFileType(Strings.OpenProject)
                    {
                        Patterns = ["*.*"]
                    }
                ]
            });

            var file = files.Count > 0 ? files[0] : null;
            if (file == null) return;

            picked = (file.Path.LocalPath, file.Name);
            await using var stream = await file.OpenReadAsync();
            using var sr = new System.IO.StreamReader(stream);
            json = await sr.ReadToEndAsync();
        }

        // CPU-bound десериализация — в background
        var (dto, stacks) = await Task.Run(() =>
        {
            var dto = StackSerializer.FromJson(json);
            if (dto == null) return (null, null);

            var imageMap  = dto.Images.ToDictionary(a => a.Id, a => a.Data);
            var stringMap = dto.Strings.ToDictionary(a => a.Id, a => a.Data);
            var serializer = new StackSerializer(null!);
            var stacks = dto.Stacks
                .Select(stackDto => serializer.FromStackDto_Public(stackDto, imageMap, stringMap, dto.Height, dto.IsVertical))
                .ToList();
            return (dto, stacks);
        });

        if (dto is null || stacks is null) return;
        // A picked file becomes the project's path and title only once it has been read.
        if (picked != null) (PathProject, NameProject) = picked.Value;

        // Current state is cleared only after a successful parse. Settings are then applied
        // through the wrappers so bindings update. IsVertical is set after the stacks are added,
        // so the preview and icon follow the loaded orientation.
        _stackService.Clear(true);
        _selection.Clear();
        IsCombinedWidth = dto.IsCombinedWidth;
        CombinedWidth = dto.CombinedWidth;
        ElHeight = dto.Height;
        foreach (var stack in stacks)
        {
            // Each loaded stack's CollectionChanged event is subscribed to the service's
            // RemoveList before the stack is added to the shared collection.
            stack.CollectionChanged += _stackService.RemoveList;
            ListStackElements.Add(stack);
        }
        IsVertical = dto.IsVertical;
        IsShowBorder = dto.IsShowBorder;
        BorderRadius = dto.BorderRadius;
        BorderThick = dto.BorderThick;

        // Links are rebuilt with only ElementId and ExcelAddress. The old links are unhooked first,
        // because Clear's Reset event leaves the handler an empty collection. Each Add hooks the
        // link's PropertyChanged through the constructor's collection handler and schedules a
        // render.
        foreach (var link in _leftMenuViewModel.Excel.StackLinks)
            link.PropertyChanged -= OnLinkPropertyChanged;
        _leftMenuViewModel.Excel.StackLinks.Clear();
        foreach (var slDto in dto.StackLinks)
        {
            _leftMenuViewModel.Excel.StackLinks.Add(new LinkExcel
            {
                ElementId = slDto.ElementId,
                ExcelAddress = slDto.ExcelAddress,
            });
        }

        ScheduleTextRender();

        UpdatePreview();
        // History is reset last, so undo cannot step back into the project that was open before.
        _undoRedoService.ResetHistory();
    }

    public async Task SaveAsToFile()
    {
        var topLevel = TopLevel.GetTopLevel(DesktopMainWindow);
        if (topLevel == null) return;

        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Strings.SaveProject,
            SuggestedFileName = "project.fenvarex",
            DefaultExtension = "fenvarex",
            FileTypeChoices =
            [
                new FilePickerFileType(Strings.Project)
                {
                    Patterns = ["*.fenvarex"]
                }
            ]
        });

        if (file == null) return;
        // Path and name are set before serializing, so the title changes as soon as the file is
        // chosen. A cancelled picker changes neither.
        PathProject = file.Path.LocalPath;
        NameProject = file.Name;
        var json = await new StackSerializer(ListStackElements).ToJsonAsync(
            _stackService.IsVertical, _stackService.Height,
            _stackService.IsCombinedWidth, _stackService.CombinedWidth,
            _stackService.IsShowBorder, _stackService.BorderRadius, _stackService.BorderThick,
            _leftMenuViewModel.Excel.StackLinks);
        await using var stream = await file.OpenWriteAsync();
        // Declared after the stream, the writer is disposed first, so its buffered text is flushed
        // before the file stream closes.
        await using var sw = new System.IO.StreamWriter(stream);
        await sw.WriteAsync(json);
    }

    public async Task SaveToFile()
    {
        // With no known path this falls back to Save As. Otherwise WriteAllTextAsync replaces the
        // whole contents of the file at PathProject.
        if (string.IsNullOrEmpty(PathProject))
        {
            await SaveAsToFile();
            return;
        }
        var json = await new StackSerializer(ListStackElements).ToJsonAsync(
            _stackService.IsVertical, _stackService.Height,
            _stackService.IsCombinedWidth, _stackService.CombinedWidth,
            _stackService.IsShowBorder, _stackService.BorderRadius, _stackService.BorderThick,
            _leftMenuViewModel.Excel.StackLinks);
        await System.IO.File.WriteAllTextAsync(PathProject, json);
    }


}
