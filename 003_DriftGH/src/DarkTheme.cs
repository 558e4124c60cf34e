/*
 * Holds one dark palette as static colours and frozen brushes, plus helpers that paint WPF windows
 * and controls by setting their properties directly rather than through styles or resources. Each
 * helper overwrites only the properties it names, so a property set after the call wins. Freezing
 * each brush makes it immutable, and that is what lets the static instances be reused across
 * threads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DriftGH;

/// <summary>
/// The dark colours every dialog and field shares, and the calls that put them on a window or
/// control. Brushes are frozen, so they can be shared between windows.
/// </summary>
internal static class DarkTheme
{
    /// <summary>
    /// These three are plain colours, not brushes, so a caller that needs one as a brush builds it.
    /// </summary>
    public static readonly Color AddedColor = Color.FromRgb(0x73, 0xC9, 0x91);
    public static readonly Color RemovedColor = Color.FromRgb(0xF1, 0x4C, 0x4C);
    public static readonly Color ModifiedColor = Color.FromRgb(0xE2, 0xC0, 0x8D);

    public static readonly SolidColorBrush WindowBackground = Frozen(0x1E, 0x1E, 0x1E);
    public static readonly SolidColorBrush Text = Frozen(0xE6, 0xE6, 0xE6);
    public static readonly SolidColorBrush SubText = Frozen(0x9D, 0x9D, 0x9D);
    public static readonly SolidColorBrush FieldBackground = Frozen(0x2B, 0x2B, 0x2B);
    public static readonly SolidColorBrush FieldBorder = Frozen(0x44, 0x44, 0x44);
    public static readonly SolidColorBrush Accent = Frozen(0x3B, 0x8E, 0xEA);
    public static readonly SolidColorBrush RowHover = Frozen(0x37, 0x37, 0x3D);

    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Without Freeze, a static brush would belong to the thread that first touched this class,
        // and a window on another dispatcher thread could not use it.
        brush.Freeze();
        return brush;
    }

    public static void ApplyWindowChrome(Window window)
    {
        window.Background = WindowBackground;
        window.Foreground = Text;
    }

    public static void StyleButton(Button button)
    {
        button.Background = FieldBackground;
        button.Foreground = Text;
        button.BorderBrush = FieldBorder;
    }

    /// <summary>A borderless button that shows only its content, such as a chevron.</summary>
    public static void StyleIconButton(Button button)
    {
        button.Background = Brushes.Transparent;
        button.BorderThickness = new Thickness(0);
        button.Foreground = SubText;
    }

    /// <summary>
    /// Delete markers share the icon-button look, so a change to StyleIconButton changes both.
    /// </summary>
    public static void StyleDeleteMarker(Button button) => StyleIconButton(button);

    public static void StyleTextBox(TextBox textBox, bool bordered)
    {
        textBox.Background = FieldBackground;
        textBox.Foreground = Text;
        textBox.CaretBrush = Text;
        textBox.BorderBrush = FieldBorder;
        // The border brush is set even when bordered is false; the zero thickness alone hides it.
        textBox.BorderThickness = new Thickness(bordered ? 1 : 0);
        textBox.Padding = new Thickness(4, 3, 4, 3);
    }

    /// <summary>A text box inside a field that draws its own border.</summary>
    public static void StyleEmbeddedTextBox(TextBox textBox)
    {
        // The order matters: StyleTextBox sets FieldBackground, and the next line replaces it with
        // Transparent. The other way round would leave the opaque field colour.
        StyleTextBox(textBox, false);
        textBox.Background = Brushes.Transparent;
        textBox.VerticalContentAlignment = VerticalAlignment.Center;
    }

    public static void StyleCheckBox(CheckBox checkBox) => checkBox.Foreground = Text;

    public static void StyleListView(ListView listView)
    {
        listView.Background = FieldBackground;
        listView.Foreground = Text;
        listView.BorderBrush = FieldBorder;
    }
}
