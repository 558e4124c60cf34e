/*
 * Builds a fixed-width modal message window in code and shows it through two static entry points,
 * which are the only way to create one because the constructor is private. Each entry point
 * constructs the dialog, passes it to WpfInterop.SetRhinoAsOwner, then blocks in ShowDialog until
 * the window closes, and nothing is returned to the caller. An optional action button opens a URL
 * through the shell and then closes the dialog.
 */
using System.Windows;
using System.Windows.Controls;

namespace DriftGH;

/// <summary>
/// Modal dialog that displays a message with an optional link button and icon.
/// </summary>
internal class MessageDialog : Window
{
    private MessageDialog(string message, string title, string? actionLabel = null, string? actionUrl = null, System.Windows.Media.Imaging.BitmapImage? actionIcon = null, string cancelLabel = "OK")
    {
        Title = title;
        Width = 420;
        // Width stays at 420 while the height grows to fit the wrapped message and the button row.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        DarkTheme.ApplyWindowChrome(this);

        var root = new StackPanel
        {
            Margin = new Thickness(16),
        };

        var msg = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            Foreground = DarkTheme.Text,
            Margin = new Thickness(0, 0, 0, 16),
        };
        root.Children.Add(msg);

        var buttonRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };

        // The action button is built only when both the label and the URL are non-empty; a label
        // without a URL leaves just the cancel button.
        if (!string.IsNullOrEmpty(actionLabel) && !string.IsNullOrEmpty(actionUrl))
        {
            var actionContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            if (actionIcon != null)
            {
                actionContent.Children.Add(new System.Windows.Controls.Image
                {
                    Source = actionIcon,
                    Width = 16,
                    Height = 16,
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }
            actionContent.Children.Add(new TextBlock
            {
                Text = actionLabel,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var actionBtn = new Button
            {
                Content = actionContent,
                Height = 36.8,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(0, 0, 8, 0),
            };
            DarkTheme.StyleButton(actionBtn);
            actionBtn.Click += (_, _) =>
            {
                try
                {
                    // UseShellExecute hands the URL to the shell so it opens with its default
                    // handler; any exception from launching is swallowed and the dialog still
                    // closes below.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(actionUrl!) { UseShellExecute = true });
                }
                catch { }
                Close();
            };
            buttonRow.Children.Add(actionBtn);
        }

        // IsCancel makes Escape press this button; it is the Enter default only when actionLabel
        // is null or empty, so when a label is given Enter does not fall to it.
        var cancelBtn = new Button
        {
            Content = cancelLabel,
            Width = 85,
            Height = 36.8,
            IsDefault = string.IsNullOrEmpty(actionLabel),
            IsCancel = true,
        };
        DarkTheme.StyleButton(cancelBtn);
        cancelBtn.Click += (_, _) => Close();
        buttonRow.Children.Add(cancelBtn);

        root.Children.Add(buttonRow);
        Content = root;
    }

    /// <summary>
    /// Plain variant with only the message and an OK button; returns once the user closes the
    /// window.
    /// </summary>
    public static void Show(string message, string title)
    {
        var dlg = new MessageDialog(message, title);
        WpfInterop.SetRhinoAsOwner(dlg);
        dlg.ShowDialog();
    }

    public static void ShowWithAction(string message, string title, string actionLabel, string actionUrl, System.Windows.Media.Imaging.BitmapImage? actionIcon = null, string cancelLabel = "OK")
    {
        var dlg = new MessageDialog(message, title, actionLabel, actionUrl, actionIcon, cancelLabel);
        WpfInterop.SetRhinoAsOwner(dlg);
        dlg.ShowDialog();
    }
}
