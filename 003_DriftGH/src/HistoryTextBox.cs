/*
 * A WPF input field built as a bordered grid holding a TextBox, an optional placeholder overlay
 * and a chevron button. Clicking into the text or on the chevron opens a popup that lists the
 * values FieldHistoryStore holds under FieldKey. Picking a row passes the value to
 * OnValueSelected, or writes it into Text if no handler is set, and the × on a row calls Forget
 * for that value. The static _openPopup lets only one such popup stay open across all instances.
 * While a popup is open, a handler on the owning window closes it when a click lands outside the
 * field, and that handler is detached again when the popup closes. Values are added to the history
 * only when the consumer calls CommitToHistory.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace DriftGH
{
    internal class HistoryTextBox : Border
    {
        private readonly TextBox _textBox;
        private readonly Button _historyButton;
        /// <summary>
        /// The chevron is kept in a field so the button's hover handlers can recolor its stroke.
        /// </summary>
        private readonly Path _chevron;
        // Only one history popup is open at a time, app-wide; clicking anywhere
        // outside it closes it and clears focus from this field.
        private static Popup _openPopup;

        /// <summary>
        /// This is the key for the history list, so two boxes given the same key read from and
        /// write to the same list.
        /// </summary>
        public string FieldKey { get; }

        public string Text
        {
            get { return _textBox.Text; }
            set { _textBox.Text = value; }
        }

        public HistoryTextBox(string fieldKey, string placeholder = null)
        {
            FieldKey = fieldKey;
            Height = 28;
            Background = DarkTheme.FieldBackground;
            BorderBrush = DarkTheme.FieldBorder;
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(4);

            var grid = new Grid();
            // The text column takes all the remaining width, and the button column is sized to the
            // button's width of 28.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _textBox = new TextBox();
            DarkTheme.StyleEmbeddedTextBox(_textBox);
            _textBox.GotFocus += (s, e) => BorderBrush = DarkTheme.Accent;
            _textBox.LostFocus += (s, e) => BorderBrush = DarkTheme.FieldBorder;
            // Open recents on a single click into the field, deferred until
            // the click itself has been processed.
            _textBox.PreviewMouseDown += (s, e) =>
            {
                // Every mouse-down in the text reaches this line; while this field's popup is
                // already open, the guard at the top of ShowHistory turns repeated clicks into
                // no-ops.
                Dispatcher.BeginInvoke(new Action(ShowHistory));
            };
            Grid.SetColumn(_textBox, 0);

            TextBlock placeholderText = null;
            if (!string.IsNullOrEmpty(placeholder))
            {
                // Hit testing is turned off so clicks pass through the overlay to the TextBox that
                // shares its column.
                placeholderText = new TextBlock
                {
                    Text = placeholder,
                    Foreground = DarkTheme.SubText,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 4, 0),
                    IsHitTestVisible = false
                };
                Grid.SetColumn(placeholderText, 0);

                // The placeholder shows only when the box is unfocused and empty; text set through
                // the Text property raises TextChanged, so setting a value from code also hides
                // it.
                void UpdatePlaceholder()
                {
                    placeholderText.Visibility =
                        _textBox.IsFocused || !string.IsNullOrEmpty(_textBox.Text)
                            ? Visibility.Collapsed
                            : Visibility.Visible;
                }

                _textBox.GotFocus += (s, e) => UpdatePlaceholder();
                _textBox.LostFocus += (s, e) => UpdatePlaceholder();
                _textBox.TextChanged += (s, e) => UpdatePlaceholder();
            }

            // ▾ chevron drawn as a path.
            var chevron = new Path
            {
                Data = Geometry.Parse("M 0,0 L 4,4 L 8,0"),
                Stroke = DarkTheme.SubText,
                StrokeThickness = 1.4,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 8,
                Height = 5,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            _chevron = chevron;

            _historyButton = new Button { Content = chevron, Width = 28 };
            DarkTheme.StyleIconButton(_historyButton);
            _historyButton.Click += (s, e) => ShowHistory();
            _historyButton.MouseEnter += (s, e) => _chevron.Stroke = DarkTheme.Text;
            _historyButton.MouseLeave += (s, e) => _chevron.Stroke = DarkTheme.SubText;
            Grid.SetColumn(_historyButton, 1);

            // The placeholder is added after the TextBox so that it draws on top of it.
            grid.Children.Add(_textBox);
            if (placeholderText != null)
                grid.Children.Add(placeholderText);
            grid.Children.Add(_historyButton);
            Child = grid;
        }

        /// <summary>
        /// This handler is read each time ShowHistory runs, so assigning a new one takes effect the
        /// next time the popup opens.
        /// </summary>
        public Action<string> OnValueSelected { get; set; }

        private void ShowHistory()
        {
            // Already showing this field's popup — don't close and immediately
            // reopen (that would flicker and could re-enter on the same click).
            if (_openPopup != null && _openPopup.IsOpen && _openPopup.PlacementTarget == this)
                return;

            // Close any other field's open popup first.
            if (_openPopup != null)
                _openPopup.IsOpen = false;

            // An empty list is handled by BuildPopup, which shows a "(no saved values)" line
            // instead of rows.
            var items = FieldHistoryStore.Get(FieldKey);
            // A consumer's handler, when set, replaces the default of typing
            // the selected value into the box.
            var selectAction = OnValueSelected ?? (value => Text = value);
            // A deleted value is removed from the store and the popup closes, so the next opening
            // rebuilds the list without that value.
            var popup = BuildPopup(items, ActualWidth, selectAction,
                onDelete: value => FieldHistoryStore.Forget(FieldKey, value));
            popup.PlacementTarget = this;
            popup.Placement = PlacementMode.Bottom;

            // StaysOpen is kept (needed to delete a value without it closing),
            // so any click that lands outside this field closes the popup.
            var owner = Window.GetWindow(this);
            // IsMouseOver covers the whole field, text box and chevron included, so clicks on the
            // field itself leave the popup open for ShowHistory to handle.
            MouseButtonEventHandler outsideClickHandler = (s, e) =>
            {
                if (IsMouseOver)
                    return;
                // Closing here raises Closed, which unregisters this same handler from the window.
                popup.IsOpen = false;

                // Clear keyboard focus from the text box once the click has
                // been processed.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_textBox.IsFocused)
                        Keyboard.ClearFocus();
                }));
            };
            // The final true argument (handledEventsToo) makes the handler run even for clicks
            // that other elements have already marked handled. With no owning window no handler is
            // added, so the popup closes only through a row action or when another field opens its
            // own popup.
            if (owner != null)
                owner.AddHandler(UIElement.PreviewMouseDownEvent, outsideClickHandler, true);

            popup.Closed += (s, e) =>
            {
                if (owner != null)
                    owner.RemoveHandler(UIElement.PreviewMouseDownEvent, outsideClickHandler);
                // The equality check stops this popup's Closed event from clearing the slot if
                // another field's popup has already taken it.
                if (_openPopup == popup)
                    _openPopup = null;
            };

            popup.IsOpen = true;
            // The slot is set after the popup opens, so the guard at the top recognizes it on the
            // next click.
            _openPopup = popup;
        }

        // Persists the current value to this field's history list. Call on
        // Button submit, not on LostFocus — LostFocus fires while still typing.
        public void CommitToHistory()
        {
            // Text is trimmed before it is stored, and the null-conditional passes null to
            // Remember if Text is null.
            FieldHistoryStore.Remember(FieldKey, Text?.Trim());
        }

        private static Popup BuildPopup(List<string> items, double width, Action<string> onSelect, Action<string> onDelete)
        {
            // WPF popup animations such as Fade need AllowsTransparency, and it also lets the
            // rounded corners and drop shadow render outside an opaque window background.
            var popup = new Popup { StaysOpen = true, AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade };

            var border = new Border
            {
                Background = DarkTheme.FieldBackground,
                BorderBrush = DarkTheme.FieldBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Width = Math.Max(120, width),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 12,
                    ShadowDepth = 2,
                    Opacity = 0.4,
                    Color = Colors.Black
                }
            };

            var list = new StackPanel();
            if (items.Count == 0)
            {
                list.Children.Add(new TextBlock
                {
                    Text = "(no saved values)",
                    Foreground = DarkTheme.SubText,
                    Margin = new Thickness(10, 8, 10, 8)
                });
            }
            else
            {
                // Rows appear in the order that FieldHistoryStore.Get returned them, one row per
                // value and duplicates included.
                foreach (var value in items)
                    list.Children.Add(BuildRow(value, popup, onSelect, onDelete));
            }

            border.Child = list;
            popup.Child = border;
            return popup;
        }

        private static UIElement BuildRow(string value, Popup popup, Action<string> onSelect, Action<string> onDelete)
        {
            var row = new Grid { Height = 30, Background = Brushes.Transparent };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var label = new TextBlock
            {
                Text = value,
                Foreground = DarkTheme.Text,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            Grid.SetColumn(label, 0);
            // Each row's handlers capture that row's value. Selection runs before the popup
            // closes, so the Closed cleanup happens after the text has been updated.
            label.MouseLeftButtonUp += (s, e) =>
            {
                onSelect(value);
                popup.IsOpen = false;
            };
            // The hover handlers sit on the label but change the whole row's background, switching
            // between RowHover and Transparent.
            label.MouseEnter += (s, e) => row.Background = DarkTheme.RowHover;
            label.MouseLeave += (s, e) => row.Background = Brushes.Transparent;

            var deleteButton = new Button { Content = "×", Width = 28, FontSize = 15 };
            DarkTheme.StyleDeleteMarker(deleteButton);
            Grid.SetColumn(deleteButton, 1);
            // Delete closes the popup rather than rebuilding the list, so the rows shown never
            // include a value that has already been forgotten.
            deleteButton.Click += (s, e) =>
            {
                onDelete(value);
                popup.IsOpen = false;
            };

            row.Children.Add(label);
            row.Children.Add(deleteButton);
            return row;
        }
    }
}
