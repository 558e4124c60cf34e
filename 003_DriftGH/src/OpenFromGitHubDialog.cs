/*
 * Asks for the owner, repository name and file path of a definition to pull, with a Previous
 * project field that can fill all three at once from an earlier owner/repo/path entry. The server
 * address is passed in and exposed unchanged; the other values are read as trimmed field text
 * through the public properties once ShowDialog returns true. On Open the three fields commit
 * their own history, and the combined owner/repo/path string is remembered under
 * "previousProject", the same key the Previous project field is created with.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DriftGH;

internal class OpenFromGitHubDialog : Window
{
    private readonly string _serverAddress;
    private readonly HistoryTextBox _previousProjectField;
    private readonly HistoryTextBox _ownerField;
    private readonly HistoryTextBox _repoNameField;
    private readonly HistoryTextBox _pathField;

    public string ServerAddress => _serverAddress;
    public string OwnerName => _ownerField.Text.Trim();
    public string RepositoryName => _repoNameField.Text.Trim();
    public string Repo => OwnerName + "/" + RepositoryName;
    public string Path => _pathField.Text.Trim();

    public OpenFromGitHubDialog(string defaultServer)
    {
        Title = "Pull from GitHub";
        Width = 450;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        DarkTheme.ApplyWindowChrome(this);

        double spaceVerySmall = FontSize * 0.4;
        double spaceSmall = FontSize * 0.96;

        var stack = new StackPanel
        {
            Margin = new Thickness(16),
        };

        var logoWidth = Width * 0.7;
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

        _serverAddress = defaultServer;
        _previousProjectField = AddField(stack, "Previous project", "previousProject", spaceVerySmall, spaceSmall, "owner/repo/path.ghx");
        _ownerField = AddField(stack, "Repo owner name", "owner", spaceVerySmall, spaceSmall, "e.g. octocat");
        _repoNameField = AddField(stack, "Repo name", "repoName", spaceVerySmall, spaceSmall, "e.g. yourRepoName");
        _pathField = AddField(stack, "File path (folder/file.ghx)", "path", spaceVerySmall, spaceSmall, "e.g. main.ghx");

        // Split with a limit of 3 keeps further slashes in the path:
        // "octocat/demo/models/main.ghx" sets owner octocat, repo demo and path models/main.ghx.
        // Fields without a matching part keep their text, and a null value becomes an empty string
        // that splits into one empty part and clears only the owner field.
        _previousProjectField.OnValueSelected = value =>
        {
            var parts = (value ?? string.Empty).Split('/', 3);
            if (parts.Length >= 1) _ownerField.Text = parts[0];
            if (parts.Length >= 2) _repoNameField.Text = parts[1];
            if (parts.Length >= 3) _pathField.Text = parts[2];
            _previousProjectField.Text = value;
        };

        var buttonRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
        };

        var openBtn = new Button
        {
            Content = "Open",
            Width = 85,
            Height = 36.8,
            IsDefault = true,
        };
        DarkTheme.StyleButton(openBtn);
        openBtn.Click += (_, _) =>
        {
            // Only these three fields commit their own history; the Previous project field is not
            // committed, and the recombined string below is stored for it instead of whatever was
            // typed there.
            _ownerField.CommitToHistory();
            _repoNameField.CommitToHistory();
            _pathField.CommitToHistory();
            // Built from the trimmed properties in the same owner/repo/path shape that the
            // selection handler splits apart again.
            FieldHistoryStore.Remember("previousProject", $"{OwnerName}/{RepositoryName}/{Path}");
            DialogResult = true;
        };
        buttonRow.Children.Add(openBtn);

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
        buttonRow.Children.Add(cancelBtn);

        stack.Children.Add(buttonRow);
        Content = stack;
    }

    /// <summary>
    /// Appends a label and then a HistoryTextBox created with fieldKey and the placeholder, spacing
    /// them with gap1 and gap2, and returns the box for the caller to keep.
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
