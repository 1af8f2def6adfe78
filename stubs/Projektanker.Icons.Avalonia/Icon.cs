// Stand-in for Projektanker.Icons.Avalonia's Icon control (package not served here):
// shows the icon's name, without its style prefix, as plain text.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/projektanker/icons.avalonia", "Projektanker.Icons.Avalonia")]

namespace Projektanker.Icons.Avalonia;

public class Icon : TextBlock
{
    public static readonly StyledProperty<string> ValueProperty =
        AvaloniaProperty.Register<Icon, string>(nameof(Value), string.Empty);

    static Icon() => ValueProperty.Changed.AddClassHandler<Icon>((icon, _) =>
        icon.Text = icon.Value.Split(' ')[^1].Replace("fa-", ""));

    public string Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }
}
