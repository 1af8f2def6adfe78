// Stand-in for Projektanker.Icons.Avalonia's MenuItem.Icon attached property (package not served
// here): gives the menu item an Icon with the given value.
using Avalonia;

namespace Projektanker.Icons.Avalonia;

public class MenuItem
{
    public static readonly AttachedProperty<string> IconProperty =
        AvaloniaProperty.RegisterAttached<MenuItem, global::Avalonia.Controls.MenuItem, string>("Icon", string.Empty);

    static MenuItem() => IconProperty.Changed.AddClassHandler<global::Avalonia.Controls.MenuItem>((item, _) =>
        item.Icon = new Icon { Value = GetIcon(item) });

    public static string GetIcon(global::Avalonia.Controls.MenuItem item) => item.GetValue(IconProperty);

    public static void SetIcon(global::Avalonia.Controls.MenuItem item, string value) => item.SetValue(IconProperty, value);
}
