/*
 * Stateless helpers for placing a riser diagram on a view; each result depends only on the
 * arguments. Paper inches become model feet at a drawing scale, and the paper y value is flipped
 * against the layout height. Text sizes and angles are converted, and alignment words are mapped
 * to horizontal and vertical names. View names are built from a fixed prefix and a cleaned diagram
 * name.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BrariVia {
    public static class RiserDrawingMath {
        public const int ViewScale = 48;
        public const string TextFont = "Arial";
        /// <summary>
        /// Paper inches times the scale gives model inches, and dividing by 12 gives feet. For
        /// example, 2 in at 48 gives 2 * 48 / 12 = 8 ft.
        /// </summary>
        public static double ModelFeet(double paperInches, int scale = ViewScale) {
            return paperInches * scale / 12;
        }

        public static (double X, double Y) ToModel(double x, double y, double layoutHeightInches,
            int scale = ViewScale) {
            // The y value is subtracted from the layout height before scaling. For example, y = 1
            // on an 11 in layout gives 10 in, which is 40 ft at scale 48.
            return (ModelFeet(x, scale), ModelFeet(layoutHeightInches - y, scale));
        }

        /// <summary>
        /// Text size is not multiplied by the view scale; it is only converted from inches to feet.
        /// </summary>
        public static double TextSizeFeet(double paperInches) { return paperInches / 12; }
        public static double RotationRadians(double degrees) { return degrees * Math.PI / 180; }

        public static double Points(double paperInches) {
            // 72 points per inch, rounded to two decimals, so 0.125 in gives 9.
            return Math.Round(paperInches * 72, 2);
        }

        public static string TextTypeName(double paperInches) {
            // The invariant culture keeps a dot as the decimal separator, and 0.## drops trailing
            // zeros. So 0.1 in (7.2 pt) gives "VP Riser 7.2pt", and 0.125 in gives "VP Riser 9pt".
            return "VP Riser " +
                Points(paperInches).ToString("0.##", CultureInfo.InvariantCulture) + "pt";
        }

        public static string Horizontal(string anchor) {
            // Any other value, null included, maps to Center.
            return anchor == "start" ? "Left" : anchor == "end" ? "Right" : "Center";
        }

        public static string Vertical(string valign) {
            // Any other value, null included, maps to Bottom.
            return valign == "top" ? "Top" : valign == "middle" ? "Middle" : "Bottom";
        }

        public static string ViewPrefix(int diagramId) {
            return $"VP RISER {diagramId} - ";
        }

        /// <summary>
        /// A null name becomes empty, each listed reserved character becomes a hyphen, and the
        /// result is upper-cased. The whole string is cut to 120 characters, which can cut into the
        /// name.
        /// </summary>
        public static string ViewName(int diagramId, string diagramName) {
            var name = new StringBuilder();
            foreach (var character in (diagramName ?? "").Trim()) {
                name.Append("{}[]|;<>?`~:\\".Contains(character) ? '-' : character);
            }
            var value = ViewPrefix(diagramId) + name.ToString().ToUpperInvariant();
            return value.Length > 120 ? value.Substring(0, 120) : value;
        }

        public static bool LongEnough(double x1, double y1, double x2, double y2,
            double toleranceFeet) {
            // The comparison is strict, so a segment exactly as long as the tolerance counts as
            // too short.
            return Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)) > toleranceFeet;
        }

        public static string FitMessage(double width, double height, double frameWidth, double frameHeight) {
            // The needed size always shows one decimal; the frame size shows at most one.
            return $"This diagram needs {width:0.0} x {height:0.0} in, but the project's sheet drawing area is {frameWidth:0.#} x {frameHeight:0.#} in. Place it anyway, or rearrange it in BrariVia first.";
        }
    }
}
