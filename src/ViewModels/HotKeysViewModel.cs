/*
 * Supplies the keyboard shortcut list shown to the user, pairing each localized description with
 * the key names to display. The entries are built once in the constructor and only describe the
 * shortcuts; no key handling happens here.
 */
using MultiTables.i18n;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MultiTables.ViewModels;

/// <summary>
/// Keys starts as an empty list, so initializers such as Keys = { "Ctrl", "Z" } add to that list
/// instead of replacing it.
/// </summary>
public class HotkeyItem
{
    public string Description { get; set; } = string.Empty;
    public List<string> Keys { get; set; } = new();
}

public class HotKeysViewModel : ViewModelBase
{
    public ObservableCollection<HotkeyItem> Hotkeys { get; }

    public HotKeysViewModel()
    {
        // The entries appear in the order listed, and the mouse actions "Click" and "Scroll" are
        // shown as keys as well. The localized descriptions are read once, at construction.
        Hotkeys = new ObservableCollection<HotkeyItem>
    {
        new HotkeyItem { Description = Strings.NewElement_Description, Keys = { "Ctrl", "Enter" } },
        new HotkeyItem { Description = Strings.MenuUndo, Keys = { "Ctrl", "Z" } },
        new HotkeyItem { Description = Strings.MenuRedo, Keys = { "Ctrl", "Shift", "Z" } },
        new HotkeyItem { Description = Strings.SelectAll, Keys = { "Ctrl", "A" } },
        new HotkeyItem { Description = Strings.Hotkey_ToggleSelection, Keys = { "Ctrl", "Click" } },
        new HotkeyItem { Description = Strings.Hotkey_RangeSelection, Keys = { "Shift", "Click" } },
        new HotkeyItem { Description = Strings.NewProject_Description, Keys = { "Ctrl", "N" } },
        new HotkeyItem { Description = Strings.Save_Description, Keys = { "Ctrl", "S" } },
        new HotkeyItem { Description = Strings.OpenProject, Keys = { "Ctrl", "O" } },
        new HotkeyItem { Description = Strings.GoPrint_ToolTip, Keys = { "Ctrl", "P" } },
        new HotkeyItem { Description = Strings.FontBold, Keys = { "Ctrl", "B" } },
        new HotkeyItem { Description = Strings.FontItalic, Keys = { "Ctrl", "I" } },
        new HotkeyItem { Description = Strings.ChangeTheme_ToolTip, Keys = { "Ctrl", "Shift", "T" } },
        new HotkeyItem { Description = Strings.ZoomIn_ToolTip, Keys = { "Ctrl", "+" } },
        new HotkeyItem { Description = Strings.ZoomOut_ToolTip, Keys = { "Ctrl", "-" } },
        new HotkeyItem { Description = Strings.ZoomReset_ToolTip, Keys = { "Ctrl", "0" } },
        new HotkeyItem { Description = Strings.Zoom_ToolTip, Keys = { "Ctrl", "Scroll" } },
        new HotkeyItem { Description = Strings.TabExcel, Keys = { "Ctrl", "1" } },
        new HotkeyItem { Description = Strings.TabGraphic, Keys = { "Ctrl", "2" } },
        new HotkeyItem { Description = Strings.TabKlemme, Keys = { "Ctrl", "3" } },
    };
    }
}
