/*
 * A WPF progress window that the user cannot close; only the code's own Close call dismisses it.
 * SetProgress clamps a fraction to 0..1 and can also replace the status text. The bar's look comes
 * from a control template that is parsed from XAML once and then cached in a static field for
 * every dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Grasshopper;
using Grasshopper.Kernel;

namespace DriftGH;

/// <summary>Minimal centered, non-resizable progress window for a single long-running operation, styled with the dark theme's field/accent colors.</summary>
internal class ProgressDialog : Window
{
    private readonly TextBlock _statusText;
    private readonly ProgressBar _bar;
    /// <summary>
    /// Stays false until Close runs, so the Closing handler cancels the title-bar close button,
    /// Alt+F4 or any other close request.
    /// </summary>
    private bool _allowClose;

    public ProgressDialog(string title, string initialStatus)
    {
        Title = title;
        Width = 360;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        DarkTheme.ApplyWindowChrome(this);

        Closing += (s, e) => { if (!_allowClose) { e.Cancel = true; } };
        var stack = new StackPanel { Margin = new Thickness(16) };
        _statusText = new TextBlock
        {
            Text = initialStatus,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        };
        stack.Children.Add(_statusText);
        _bar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Value = 0,
            Height = 8,
            Background = DarkTheme.FieldBackground,
            Foreground = DarkTheme.Accent,
            BorderThickness = new Thickness(0),
            Template = ProgressBarTemplate(),
        };
        stack.Children.Add(_bar);
        Content = stack;
    }

    public void SetProgress(double fraction, string? status = null)
    {
        // Clamps the fraction to the bar's 0..1 range, e.g. 1.3 becomes 1 and -0.2 becomes 0. A
        // null status keeps the current text.
        _bar.Value = Math.Max(0, Math.Min(1, fraction));
        if (status != null)
        {
            _statusText.Text = status;
        }
    }

    /// <summary>
    /// The new keyword hides Window.Close rather than overriding it. A call made through a
    /// Window-typed reference skips the flag, so the Closing handler cancels that close.
    /// </summary>
    public new void Close()
    {
        _allowClose = true;
        base.Close();
    }

    private static ControlTemplate ProgressBarTemplate()
    {
        if (_template != null)
        {
            return _template;
        }
        // The indicator is scaled horizontally from its left edge by the bar's Value. Because
        // Maximum is 1, Value is the fill fraction: a Value of 0.25 draws a quarter-width bar.
        _template = (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\""
            + " xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ProgressBar\">"
            + "  <Border Background=\"{TemplateBinding Background}\" CornerRadius=\"4\" SnapsToDevicePixels=\"True\">"
            + "    <Grid ClipToBounds=\"True\">"
            + "      <Rectangle x:Name=\"PART_Indicator\" Fill=\"{TemplateBinding Foreground}\""
            + "                  HorizontalAlignment=\"Stretch\" RadiusX=\"4\" RadiusY=\"4\""
            + "                  RenderTransformOrigin=\"0,0\">"
            + "        <Rectangle.RenderTransform>"
            + "          <ScaleTransform ScaleX=\"{Binding Value, RelativeSource={RelativeSource TemplatedParent}}\" ScaleY=\"1\"/>"
            + "        </Rectangle.RenderTransform>"
            + "      </Rectangle>"
            + "    </Grid>"
            + "  </Border>"
            + "</ControlTemplate>");
        return _template;
    }

    /// <summary>
    /// The parsed template is shared by every ProgressDialog instance.
    /// </summary>
    private static ControlTemplate? _template;
}
