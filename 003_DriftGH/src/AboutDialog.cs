/*
 * Builds and shows a modal WPF window about the plugin. The private constructor reads name,
 * version, description and author from DriftGHInfo. It stacks a logo, those text lines and a close
 * button in one vertical panel. The public static Show creates the window, makes Rhino's main
 * window its owner and blocks until it closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace DriftGH;

/// <summary>
/// Modal "About Drift" dialog styled to match the commit dialog.
/// Shows icon, version, description and author from the Grasshopper plugin info.
/// </summary>
internal class AboutDialog : Window
{
    private AboutDialog()
    {
        var info = new DriftGHInfo();

        Title = $"About {info.Name}";
        Width = 450;
        // Width stays at 450 while height follows the content, so a long wrapped description makes
        // the window taller instead of being cut off.
        SizeToContent = SizeToContent.Height;
        // Centering relies on the owner that Show sets before ShowDialog.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        DarkTheme.ApplyWindowChrome(this);

        var stack = new StackPanel { Margin = new Thickness(20) };

        // Icon — Drift dark logo, scaled to ~70% of dialog width to leave margin
        var iconWidth = Width * 0.7;
        // Width is read here before any layout, so it is the 450 set above: the logo is 315 wide
        // and 315 × 50 / 169 ≈ 93.2 tall.
        var icon = new Image
        {
            Source = Icons.DriftDarkLogo(),
            Width = iconWidth,
            Height = iconWidth * (50.0 / 169.0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 16),
        };
        // High-quality scaling applies because the bitmap is drawn at this computed size rather
        // than at its own pixel size.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(icon, System.Windows.Media.BitmapScalingMode.HighQuality);
        stack.Children.Add(icon);

        // Name + version
        stack.Children.Add(new TextBlock
        {
            Text = info.Name,
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = DarkTheme.Text,
            Margin = new Thickness(0, 0, 0, 4),
        });

        var version = info.AssemblyVersion;
        stack.Children.Add(new TextBlock
        {
            Text = $"Version {version}",
            Foreground = DarkTheme.SubText,
            Margin = new Thickness(0, 0, 0, 12),
        });

        // Description
        if (!string.IsNullOrEmpty(info.Description))
        {
            stack.Children.Add(new TextBlock
            {
                Text = info.Description,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = DarkTheme.Text,
                Margin = new Thickness(0, 0, 0, 12),
            });
        }

        // Author
        if (!string.IsNullOrEmpty(info.AuthorName))
        {
            stack.Children.Add(new TextBlock
            {
                Text = $"by {info.AuthorName}",
                Foreground = DarkTheme.SubText,
                Margin = new Thickness(0, 0, 0, 12),
            });
        }

        // Close button
        var closeBtn = new Button
        {
            Content = "Close",
            Width = 85,
            Height = 36.800000000000004,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            IsDefault = true,
            IsCancel = true,
        };
        // Because the button is both default and cancel, Enter and Escape both activate it, and
        // the click handler closes the window.
        DarkTheme.StyleButton(closeBtn);
        closeBtn.Click += (s, e) => Close();
        stack.Children.Add(closeBtn);

        Content = stack;
    }

    /// <summary>Shows the About dialog modally, owned by the Rhino main window.</summary>
    public static void Show()
    {
        var dlg = new AboutDialog();
        WpfInterop.SetRhinoAsOwner(dlg);
        dlg.ShowDialog();
    }
}
