/*
 * Builds the small ribbon button images. A glyph name selects a path-markup string, which is
 * stroked with a rounded teal pen onto a transparent 32-unit square. The drawing is scaled down
 * when 16 is asked for, then frozen and returned.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace BrariVia {
    internal static class RibbonIcons {
        internal static DrawingImage Create(string name, int size = 32) {
            // An unknown name throws here, before the size is checked, so a call with both a bad
            // name and a bad size reports the name.
            string data = name switch {
                "publish" => "M 6,3 L 21,3 L 27,9 L 27,29 L 6,29 Z M 21,3 V 9 H 27 M 10,13 H 14 M 10,18 H 13 M 18,25 V 15 M 13,20 L 18,15 L 23,20",
                "plumbing" => "M 5,17 H 27 L 25,24 Q 24,27 21,27 H 11 Q 8,27 7,24 Z M 14,17 V 9 Q 14,6 18,6 H 23 V 10 H 19 M 17,27 V 30 M 10,13 V 17 M 7,13 H 13",
                "copy-schedule" => "M 3,4 H 20 V 8 M 3,4 V 23 H 7 M 9,10 H 28 V 29 H 9 Z M 9,16 H 28 M 9,22 H 28 M 16,16 V 29 M 22,16 V 29",
                "apply-schedule" => "M 3,5 H 23 V 27 H 3 Z M 3,11 H 23 M 3,17 H 14 M 3,22 H 14 M 10,11 V 27 M 17,11 V 16 M 17,23 L 21,27 L 29,17",
                "riser" => "M 4,4 H 14 V 28 M 14,9 H 26 M 21,9 V 13 M 26,9 V 13 M 14,18 H 25 M 20,18 V 22 M 25,18 V 22 M 14,27 H 22 M 22,27 V 30",
                "template" => "M 6,3 H 21 L 27,9 V 29 H 6 Z M 21,3 V 9 H 27 M 10,13 H 23 V 25 H 10 Z M 10,18 H 23 M 16,18 V 25",
                _ => throw new ArgumentException("Choose a known ribbon glyph.", nameof(name))
            };
            // Only 16 and 32 are accepted; a request for 24, for example, throws.
            if (size != 16 && size != 32) throw new ArgumentOutOfRangeException(nameof(size));
            var group = new DrawingGroup();
            using (var context = group.Open()) {
                // The transparent square pins the drawing's bounds to 0,0–32,32, so a glyph whose
                // strokes stop short of the edges keeps its place and the image stays square.
                context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 32, 32));
                var pen = new Pen(new SolidColorBrush(Color.FromRgb(0x00, 0xAD, 0x99)), 1.8) {
                    StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round
                };
                context.DrawGeometry(null, pen, Geometry.Parse(data));
            }
            // For 16 the factor is 16 / 32d = 0.5. The d keeps this from being integer division,
            // which would give 0.
            if (size != 32) group.Transform = new ScaleTransform(size / 32d, size / 32d);
            var image = new DrawingImage(group);
            // A frozen image is read-only and can be used from threads other than the one that
            // built it.
            image.Freeze();
            return image;
        }
    }
}
