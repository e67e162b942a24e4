// Stand-in for the WPF-UI control library (not served by any registry here). It holds only the
// controls MainWindow.xaml takes from the WPF-UI XAML namespace, as WPF's own controls, and the
// Appearance property it sets; nothing of the real library's styling.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

/// <summary>How a control is tinted.</summary>
public enum ControlAppearance
{
    Primary,
    Secondary,
}

/// <summary>WPF's button with an <see cref="Appearance"/>.</summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button),
        new PropertyMetadata(ControlAppearance.Secondary));

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }
}

/// <summary>WPF's text block.</summary>
public class TextBlock : System.Windows.Controls.TextBlock
{
}
