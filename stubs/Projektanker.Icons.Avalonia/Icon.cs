// Stand-in for Projektanker.Icons.Avalonia's Icon control (package not served here):
// shows the initials of the icon's name (at most two, "al" for fa-align-left) as plain text, about
// as wide as a real icon glyph.
using System;
using System.Linq;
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
        icon.Text = string.Concat(icon.Value.Split(' ')[^1].Replace("fa-", "")
            .Split('-', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(word => word[0])));

    public string Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }
}
