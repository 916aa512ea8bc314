// Stand-in for the WPF-UI library (Wpf.Ui): only the members ObreVan uses, FluentWindow,
// Button.Appearance and ApplicationThemeManager.Apply, under the library's XAML namespace.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls
{
    /// <summary>A plain window; the real library draws its own title bar and backdrop.</summary>
    public class FluentWindow : Window { }

    public enum ControlAppearance { Secondary, Primary }

    /// <summary>A button whose Primary appearance paints it in the accent colour.</summary>
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
            nameof(Appearance), typeof(ControlAppearance), typeof(Button),
            new PropertyMetadata(ControlAppearance.Secondary, (d, _) => ((Button)d).ApplyAppearance()));

        public ControlAppearance Appearance
        {
            get => (ControlAppearance)GetValue(AppearanceProperty);
            set => SetValue(AppearanceProperty, value);
        }

        private void ApplyAppearance()
        {
            if (Appearance == ControlAppearance.Primary)
            {
                Background = new SolidColorBrush(Color.FromRgb(47, 125, 255));
                Foreground = Brushes.White;
            }
            else
            {
                ClearValue(BackgroundProperty);
                ClearValue(ForegroundProperty);
            }
        }
    }
}

namespace Wpf.Ui.Appearance
{
    public static class ApplicationThemeManager
    {
        /// <summary>Applies the light theme's text colour to the element.</summary>
        public static void Apply(FrameworkElement element) =>
            System.Windows.Documents.TextElement.SetForeground(element, new SolidColorBrush(Color.FromRgb(37, 53, 77)));
    }
}
