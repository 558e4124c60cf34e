/*
 * Shows a small window with a wrapping status message that the user cannot close. Its Closing
 * handler cancels every close until the class's own Close sets a flag, and callers can change the
 * message through SetStatus.
 */
using System.Windows;
using System.Windows.Controls;

namespace DriftGH;

/// <summary>
/// Window shown while DriftGH waits for a freshly-opened Grasshopper
/// document to load. The user cannot close it; only <see cref="Close"/> does.
/// </summary>
internal class OpeningDocumentDialog : Window
{
    private readonly TextBlock _statusText;
    /// <summary>
    /// Stays false until Close runs, and nothing resets it.
    /// </summary>
    private bool _allowClose;

    public OpeningDocumentDialog()
    {
        Title = "Opening Document";
        Width = 360;
        // Width is fixed, so the height grows with the wrapped text.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;

        DarkTheme.ApplyWindowChrome(this);

        Closing += (_, e) =>
        {
            if (!_allowClose)
                e.Cancel = true;
        };

        var stack = new StackPanel { Margin = new Thickness(16) };

        _statusText = new TextBlock
        {
            Text = "Waiting for the document to open. This can take a moment for large files...",
            TextWrapping = TextWrapping.Wrap,
        };
        stack.Children.Add(_statusText);

        Content = stack;
    }

    public void SetStatus(string text) => _statusText.Text = text;

    /// <summary>
    /// Because this hides Window.Close with new, a call made through a Window-typed reference runs
    /// the base Close, and the handler cancels it.
    /// </summary>
    public new void Close()
    {
        _allowClose = true;
        base.Close();
    }
}
