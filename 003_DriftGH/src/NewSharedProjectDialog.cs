/*
 * Collects the settings for publishing a definition to a new repository: owner, repository name,
 * file path inside it and a private flag, while the server address is kept exactly as passed to
 * the constructor. The caller reads the results through the public properties after the dialog
 * closes, and they reflect a confirmed choice when ShowDialog returns true from the Create button.
 * The owner and repository name are HistoryTextBox controls whose entries are committed on Create;
 * the path box is a plain TextBox preset to main.ghx and keeps no history.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DriftGH;

internal class NewSharedProjectDialog : Window
{
    private readonly string _serverAddress;
    private readonly HistoryTextBox _ownerField;
    private readonly HistoryTextBox _repoNameField;
    private readonly TextBox _pathBox;
    private readonly CheckBox _privateBox;

    public string ServerAddress => _serverAddress;
    /// <summary>
    /// Both parts are trimmed and joined with a slash, so two empty fields give just "/"; nothing
    /// is validated here.
    /// </summary>
    public string Repo => _ownerField.Text.Trim() + "/" + _repoNameField.Text.Trim();
    public string Path => _pathBox.Text.Trim();
    /// <summary>
    /// An unset checkbox counts as public.
    /// </summary>
    public bool IsPrivate => _privateBox.IsChecked ?? false;

    public NewSharedProjectDialog(string defaultServer)
    {
        Title = "Push as new";
        Width = 450;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        DarkTheme.ApplyWindowChrome(this);

        // Spacing scales with the window font size; with a FontSize of 12, for example, the gap
        // under a label is 4.8 and under a field 11.52.
        double spaceVerySmall = FontSize * 0.4;
        double spaceSmall = FontSize * 0.96;

        var stack = new StackPanel
        {
            Margin = new Thickness(16),
        };

        // Logo
        var logoWidth = Width * 0.7;
        // The logo takes 70% of the window width and keeps a 169:50 aspect ratio, so at width 450
        // it is 315 wide and about 93.2 high.
        var logo = new System.Windows.Controls.Image
        {
            Source = Icons.DriftDarkLogo(),
            Width = logoWidth,
            Height = logoWidth * (50.0 / 169.0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 16),
        };
        RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.Linear);
        stack.Children.Add(logo);

        // Fields
        _serverAddress = defaultServer;
        // The same "owner" key is passed in the pull dialog, whereas the repo name here uses
        // "newRepoName" rather than that dialog's "repoName".
        _ownerField = AddField(stack, "Repo owner name", "owner", spaceVerySmall, spaceSmall, "e.g. octocat");
        _repoNameField = AddField(stack, "Repo name", "newRepoName", spaceVerySmall, spaceSmall, "e.g. yourRepoName");

        // File path field with default
        var pathLabel = new TextBlock
        {
            Text = "File path (folder/file.ghx)",
            Foreground = DarkTheme.Text,
            Margin = new Thickness(0, 0, 0, spaceVerySmall),
        };
        stack.Children.Add(pathLabel);

        _pathBox = new TextBox
        {
            Text = "main.ghx",
            Margin = new Thickness(0, 0, 0, spaceSmall),
        };
        DarkTheme.StyleTextBox(_pathBox, true);
        stack.Children.Add(_pathBox);

        // Private repo checkbox
        _privateBox = new CheckBox
        {
            Content = "Private repository",
            IsChecked = false,
            Margin = new Thickness(0, 0, 0, 16),
        };
        DarkTheme.StyleCheckBox(_privateBox);
        stack.Children.Add(_privateBox);

        // Buttons
        var buttonRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };

        var createBtn = new Button
        {
            Content = "Create",
            Width = 85,
            Height = 36.8,
            IsDefault = true,
        };
        DarkTheme.StyleButton(createBtn);
        createBtn.Click += (_, _) =>
        {
            _ownerField.CommitToHistory();
            _repoNameField.CommitToHistory();
            // Setting DialogResult to true closes the modal window and makes ShowDialog return
            // true; the history commits run first, while the fields are still intact.
            DialogResult = true;
        };

        // No Click handler is needed: IsCancel lets Escape or this button close the modal dialog
        // with DialogResult false.
        var cancelBtn = new Button
        {
            Content = "Cancel",
            Width = 85,
            Height = 36.8,
            Margin = new Thickness(8, 0, 0, 0),
            IsCancel = true,
        };
        DarkTheme.StyleButton(cancelBtn);

        buttonRow.Children.Add(createBtn);
        buttonRow.Children.Add(cancelBtn);
        stack.Children.Add(buttonRow);

        Content = stack;
    }

    /// <summary>
    /// Adds a label and then a HistoryTextBox to the panel, with gap1 below the label and gap2
    /// below the box, and returns the box so the caller can keep it in a field for later reads.
    /// </summary>
    private static HistoryTextBox AddField(StackPanel root, string labelText, string fieldKey, double gap1, double gap2, string? placeholder = null)
    {
        var label = new TextBlock
        {
            Text = labelText,
            Foreground = DarkTheme.Text,
            Margin = new Thickness(0, 0, 0, gap1),
        };

        var textBox = new HistoryTextBox(fieldKey, placeholder)
        {
            Margin = new Thickness(0, 0, 0, gap2),
        };

        root.Children.Add(label);
        root.Children.Add(textBox);
        return textBox;
    }
}
