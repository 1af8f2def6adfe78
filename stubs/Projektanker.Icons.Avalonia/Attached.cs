// Stand-in for Projektanker.Icons.Avalonia's Attached.Icon property (package not served here):
// puts an Icon with the given value into the content of a button or other content control.
using Avalonia;
using Avalonia.Controls;

namespace Projektanker.Icons.Avalonia;

public class Attached
{
    public static readonly AttachedProperty<string> IconProperty =
        AvaloniaProperty.RegisterAttached<Attached, ContentControl, string>("Icon", string.Empty);

    static Attached() => IconProperty.Changed.AddClassHandler<ContentControl>((control, _) =>
        control.Content = new Icon { Value = GetIcon(control) });

    public static string GetIcon(ContentControl control) => control.GetValue(IconProperty);

    public static void SetIcon(ContentControl control, string value) => control.SetValue(IconProperty, value);
}
