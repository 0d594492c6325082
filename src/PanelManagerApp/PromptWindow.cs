/*
 * Builds a confirmation card entirely in code: a header, title and wrapping message stacked above
 * a confirm and a dismiss button, inside a rounded dark border. Both buttons close the window. The
 * confirm button sets _confirmed first, and OnClosed reads that flag to raise exactly one of
 * Confirmed or Dismissed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PanelManagerApp;

/// <summary>
/// A topmost card asking the user to confirm something, styled like RunToast. Closing it any way
/// but the confirm button raises Dismissed.
/// </summary>
public sealed class PromptWindow : Window
{
    /// <summary>
    /// Set only by the confirm button, just before Close, so that OnClosed sees it.
    /// </summary>
    private bool _confirmed;

    public event EventHandler? Confirmed;
    public event EventHandler? Dismissed;

    public PromptWindow(string header, string title, string message, string confirmText, string dismissText)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowActivated = false;              // don't take keyboard focus from the sim
        ShowInTaskbar = false;
        // The window takes the card's size. MaxWidth 380 on the stack is what makes the message
        // wrap instead of widening the window.
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var confirm = Button(confirmText, "#3D6EA5", "#FFFFFF");
        confirm.Click += (_, _) => { _confirmed = true; Close(); };
        var dismiss = Button(dismissText, "#1B222C", "#7C8CA1");
        dismiss.Margin = new Thickness(8, 0, 0, 0);
        dismiss.Click += (_, _) => Close();

        var stack = new StackPanel { MaxWidth = 380 };
        stack.Children.Add(Text(header, "#54637A", 10, bold: true));
        var titleText = Text(title, "#D8E2EE", 16, bold: true);
        titleText.Margin = new Thickness(0, 4, 0, 0);
        stack.Children.Add(titleText);
        var body = Text(message, "#D8E2EE", 12);
        body.TextWrapping = TextWrapping.Wrap;
        body.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(body);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
        };
        buttons.Children.Add(confirm);
        buttons.Children.Add(dismiss);
        stack.Children.Add(buttons);

        Content = new Border
        {
            Background = Hex("#0D1118"),
            BorderBrush = Hex("#3D6EA5"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 12, 16, 12),
            Child = stack,
        };
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        (_confirmed ? Confirmed : Dismissed)?.Invoke(this, EventArgs.Empty);
    }

    private static Button Button(string text, string background, string foreground) => new()
    {
        Content = text,
        Padding = new Thickness(14, 6, 14, 6),
        BorderThickness = new Thickness(0),
        Background = Hex(background),
        Foreground = Hex(foreground),
    };

    private static TextBlock Text(string text, string hex, double size, bool bold = false) => new()
    {
        Text = text,
        Foreground = Hex(hex),
        FontSize = size,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
    };

    /// <summary>
    /// BrushConverter parses "#RRGGBB" strings; a plain colour string yields a solid brush, which
    /// the cast relies on.
    /// </summary>
    private static SolidColorBrush Hex(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
}
