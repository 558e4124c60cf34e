/*
 * Draws 14-pixel square swatch images for hex color strings such as the ten in Colors, caching
 * each by its string.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace DriftGH
{
    internal static class ColorPalette
    {
        public static readonly string[] Colors =
        {
            "#E6194B", "#3CB44B", "#4363D8", "#F58231", "#911EB4",
            "#42D4F4", "#F032E6", "#BFEF45", "#469990", "#9A6324"
        };

        private static readonly Dictionary<string, Image> _iconCache = new();

        public static Image SwatchIcon(string hex)
        {
            // Keys compare exactly, so differently cased spellings of one color get separate
            // bitmaps.
            if (_iconCache.TryGetValue(hex, out var cached)) return cached;
            var bmp = new Bitmap(14, 14);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.None;
                using (var brush = new SolidBrush(ColorTranslator.FromHtml(hex)))
                    g.FillRectangle(brush, 1, 1, 12, 12);
                using (var pen = new Pen(Color.FromArgb(90, 90, 90)))
                    g.DrawRectangle(pen, 1, 1, 11, 11);
            }
            _iconCache[hex] = bmp;
            return bmp;
        }
    }
}
