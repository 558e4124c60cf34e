/*
 * Lists diff entries in a two-column grid and colours each row by change kind. The constructor
 * turns each GhxDiffEntry into a private Row of display strings, because the columns and colour
 * triggers bind by property name. An empty list produces one placeholder row, so the grid is never
 * blank. Showing the window is left to the caller.
 */
using System.Windows;
using System.Windows.Controls;

namespace DriftGH;

internal class ChangeDetailsForm : Window
{
    public ChangeDetailsForm(List<GhxDiffEntry> changes)
    {
        Title = "Commit changes - details";
        Width = 420;
        Height = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        DarkTheme.ApplyWindowChrome(this);

        var panel = new DockPanel { Margin = new Thickness(12) };

        var closeBtn = new Button
        {
            Content = "Close",
            Height = 32,
            IsDefault = true,
            IsCancel = true,
            Margin = new Thickness(0, 8, 0, 0),
        };
        DarkTheme.StyleButton(closeBtn);
        closeBtn.Click += (s, e) => Close();
        // The button is docked at the bottom and added before the list, so the DockPanel's last
        // child, the list, fills the remaining space.
        DockPanel.SetDock(closeBtn, Dock.Bottom);

        var listView = new ListView();
        DarkTheme.StyleListView(listView);
        var gridView = new GridView();
        gridView.Columns.Add(new GridViewColumn
        {
            Header = "Change",
            Width = 90,
            DisplayMemberBinding = new System.Windows.Data.Binding("ChangeTypeText"),
        });
        gridView.Columns.Add(new GridViewColumn
        {
            Header = "Component",
            Width = 280,
            DisplayMemberBinding = new System.Windows.Data.Binding("DisplayName"),
        });
        listView.View = gridView;

        // Rows are coloured only when ChangeType's text is exactly "Added", "Removed" or
        // "Modified". The "-" placeholder matches no trigger and keeps the plain text colour.
        var items = changes.Count > 0
            ? changes.Select(c => new Row { ChangeTypeText = c.ChangeType.ToString(), DisplayName = c.DisplayName }).ToList()
            : new List<Row> { new() { ChangeTypeText = "-", DisplayName = "No changes detected" } };
        listView.ItemsSource = items;

        var itemStyle = new Style(typeof(ListViewItem));
        itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, DarkTheme.Text));
        AddColorTrigger(itemStyle, "Added", DarkTheme.AddedColor);
        AddColorTrigger(itemStyle, "Removed", DarkTheme.RemovedColor);
        AddColorTrigger(itemStyle, "Modified", DarkTheme.ModifiedColor);
        listView.ItemContainerStyle = itemStyle;

        panel.Children.Add(closeBtn);
        panel.Children.Add(listView);
        Content = panel;
    }

    /// <summary>
    /// Each DataTrigger compares the row's bound ChangeTypeText with the given string and, on a
    /// match, overrides the style's default foreground with a new brush of that colour.
    /// </summary>
    private static void AddColorTrigger(Style itemStyle, string changeTypeText, System.Windows.Media.Color color)
    {
        var trigger = new DataTrigger
        {
            Binding = new System.Windows.Data.Binding("ChangeTypeText"),
            Value = changeTypeText,
        };
        trigger.Setters.Add(new Setter(Control.ForegroundProperty, new System.Windows.Media.SolidColorBrush(color)));
        itemStyle.Triggers.Add(trigger);
    }

    /// <summary>
    /// WPF bindings resolve properties, not fields, so the display values must stay properties for
    /// the columns and triggers to find them.
    /// </summary>
    private class Row
    {
        public string ChangeTypeText { get; set; }
        public string DisplayName { get; set; }
    }
}
