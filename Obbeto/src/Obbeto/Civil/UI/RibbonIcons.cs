/*
 * Builds the ribbon button icons in code as frozen WPF DrawingImages, with every coordinate,
 * stroke width and radius given as a fraction of the requested size so one method serves any
 * button size. Each public method fills a DrawingGroup. The three label icons start from the
 * shared LabelBase group and add their own mark, while Cartogram and Rebuild draw from scratch.
 * Every icon passes through Finish, which lays down the full-size backdrop and freezes the result.
 * The brushes are static, frozen once and shared by every icon, and Faded makes a separate copy
 * when partial opacity is needed.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Obbeto.Civil.UI
{
    // Vector icons drawn in code, so the ribbon needs no image assets (and so the
    // bundle ships nothing extra). Each one is a DrawingImage, which WPF raster-
    // ises at the exact size the button asks for.
    internal static class RibbonIcons
    {
        /// <summary>
        /// Frozen brushes cannot be modified, so one instance can back every icon; a frozen
        /// Freezable can also be read from any thread.
        /// </summary>
        private static readonly Brush Fill = Frozen(
            new SolidColorBrush(Color.FromRgb(0x2F, 0x6F, 0xEB)));
        private static readonly Brush Cut = Frozen(
            new SolidColorBrush(Color.FromRgb(0xD6, 0x3B, 0x3B)));
        private static readonly Brush Frame = Frozen(
            new SolidColorBrush(Color.FromRgb(0x8A, 0x94, 0xA3)));
        private static readonly Brush Add = Frozen(
            new SolidColorBrush(Color.FromRgb(0x2E, 0xA0, 0x4F)));

        /// <summary>
        /// Worked numbers for size 32: pad 1.92, cell (32 - 3.84) / 2 = 14.08, corner radius 1.92,
        /// and each tile is inset 0.96 per side, so it is 14.08 - 1.92 = 12.16 wide.
        /// </summary>
        public static ImageSource Cartogram(double size)
        {
            DrawingGroup g = new DrawingGroup();
            double s = size;
            double pad = s * 0.06;
            double cell = (s - 2 * pad) / 2;
            double r = s * 0.06;

            // Local function that captures g, s, pad, cell and r; cx and cy are the column and row
            // index (0 or 1), not coordinates.
            void Cell(double cx, double cy, Brush b, double opacity)
            {
                RectangleGeometry rg = new RectangleGeometry(
                    new Rect(pad + cx * cell + s * 0.03,
                             pad + cy * cell + s * 0.03,
                             cell - s * 0.06, cell - s * 0.06), r, r);
                g.Children.Add(new GeometryDrawing(Faded(b, opacity), null, rg));
            }

            // Left column cut, right column fill — the contrast is the whole idea.
            Cell(0, 0, Cut, 1.0);
            Cell(1, 0, Fill, 1.0);
            // The bottom row reuses the same brushes at 0.55 opacity through Faded, so the shared
            // frozen fields are never altered.
            Cell(0, 1, Cut, 0.55);
            Cell(1, 1, Fill, 0.55);

            // The dashed zero line between cut and fill.
            Pen dash = new Pen(Brushes.White, s * 0.07)
            {
                DashStyle = new DashStyle(new[] { 1.6, 1.0 }, 0),
                DashCap = PenLineCap.Flat
            };
            dash.Freeze();
            // The dashes are in multiples of the pen thickness, and the stroke runs diagonally
            // through the icon's centre, from (0.42s, 0.08s) to (0.58s, 0.92s), across the gap
            // between the two columns.
            g.Children.Add(new GeometryDrawing(null, dash,
                new LineGeometry(new Point(s * 0.42, s * 0.08),
                                 new Point(s * 0.58, s * 0.92))));

            return Finish(g, size);
        }

        public static ImageSource Rebuild(double size)
        {
            // A simple refresh glyph: a three-quarter arc with an arrow head.
            DrawingGroup g = new DrawingGroup();
            double s = size;
            Pen pen = new Pen(Fill, s * 0.12)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            pen.Freeze();

            // InvariantCulture keeps a dot as the decimal separator; under a culture that writes
            // commas, the path text would no longer parse, because commas separate coordinates in
            // path markup. With the large-arc and sweep flags both set to 1, the arc takes the
            // long clockwise way from (0.78s, 0.30s) to (0.22s, 0.62s) at radius 0.32s.
            Geometry arc = Geometry.Parse(string.Format(
                CultureInfo.InvariantCulture,
                "M {0},{1} A {2},{2} 0 1 1 {3},{4}",
                s * 0.78, s * 0.30, s * 0.32, s * 0.22, s * 0.62));
            g.Children.Add(new GeometryDrawing(null, pen, arc));

            // A filled triangle placed at the arc's starting end forms the arrow head.
            Geometry head = Geometry.Parse(string.Format(
                CultureInfo.InvariantCulture,
                "M {0},{1} L {2},{3} L {4},{5} Z",
                s * 0.86, s * 0.08, s * 0.88, s * 0.42, s * 0.56, s * 0.34));
            g.Children.Add(new GeometryDrawing(Fill, null, head));

            return Finish(g, size);
        }

        /// <summary>
        /// Returns an unfinished and unfrozen group, so callers can still add their own mark before
        /// Finish freezes it.
        /// </summary>
        static DrawingGroup LabelBase(double s)
        {
            // A small cross mark (two strokes) with label bars beside it.
            DrawingGroup g = new DrawingGroup();
            Pen markPen = new Pen(Frame, s * 0.08)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            markPen.Freeze();
            g.Children.Add(new GeometryDrawing(null, markPen,
                new LineGeometry(new Point(s * 0.1, s * 0.62), new Point(s * 0.34, s * 0.62))));
            g.Children.Add(new GeometryDrawing(null, markPen,
                new LineGeometry(new Point(s * 0.22, s * 0.5), new Point(s * 0.22, s * 0.74))));

            // Two bars sit on the top row, and a slightly thinner third bar sits under the second
            // one.
            Geometry fillLabel = new RectangleGeometry(new Rect(s * 0.06, s * 0.14, s * 0.26, s * 0.12), s * 0.03, s * 0.03);
            g.Children.Add(new GeometryDrawing(Fill, null, fillLabel));
            Geometry cutLabel = new RectangleGeometry(new Rect(s * 0.38, s * 0.14, s * 0.3, s * 0.12), s * 0.03, s * 0.03);
            g.Children.Add(new GeometryDrawing(Cut, null, cutLabel));
            Geometry frameLabel = new RectangleGeometry(new Rect(s * 0.38, s * 0.34, s * 0.3, s * 0.1), s * 0.03, s * 0.03);
            g.Children.Add(new GeometryDrawing(Frame, null, frameLabel));
            return g;
        }

        public static ImageSource LabelAdd(double size)
        {
            // Adds a new (still editable) numeric label placed by hand.
            double s = size;
            DrawingGroup g = LabelBase(s);
            // The plus is centred at (0.73s, 0.76s) with arms 0.34s long, in the lower right,
            // clear of the bars and the cross mark.
            Pen plus = new Pen(Add, s * 0.13)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            plus.Freeze();
            g.Children.Add(new GeometryDrawing(null, plus,
                new LineGeometry(new Point(s * 0.56, s * 0.76), new Point(s * 0.9, s * 0.76))));
            g.Children.Add(new GeometryDrawing(null, plus,
                new LineGeometry(new Point(s * 0.73, s * 0.59), new Point(s * 0.73, s * 0.93))));
            return Finish(g, size);
        }

        public static ImageSource LabelDelete(double size)
        {
            // An existing number is removed from the drawing.
            double s = size;
            DrawingGroup g = LabelBase(s);
            // The two diagonals span the square from 0.6s to 0.88s in both axes, in the same
            // lower-right area as the plus in LabelAdd.
            Pen cross = new Pen(Cut, s * 0.13)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            cross.Freeze();
            g.Children.Add(new GeometryDrawing(null, cross,
                new LineGeometry(new Point(s * 0.6, s * 0.62), new Point(s * 0.88, s * 0.9))));
            g.Children.Add(new GeometryDrawing(null, cross,
                new LineGeometry(new Point(s * 0.88, s * 0.62), new Point(s * 0.6, s * 0.9))));
            return Finish(g, size);
        }

        public static ImageSource LabelRestore(double size)
        {
            // The annotation is brought back after a delete (a refresh loop).
            double s = size;
            DrawingGroup g = LabelBase(s);
            Pen arrow = new Pen(Add, s * 0.09)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            arrow.Freeze();
            // This arc is a smaller version of the Rebuild arc, with radius 0.16s from (0.90s,
            // 0.70s) to (0.60s, 0.62s), and the filled triangle below caps its end.
            Geometry arc = Geometry.Parse(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "M {0},{1} A {2},{2} 0 1 1 {3},{4}",
                s * 0.90, s * 0.70, s * 0.16, s * 0.60, s * 0.62));
            g.Children.Add(new GeometryDrawing(null, arrow, arc));
            Geometry head = Geometry.Parse(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "M {0},{1} L {2},{3} L {4},{5} Z",
                s * 0.52, s * 0.54, s * 0.70, s * 0.56, s * 0.58, s * 0.72));
            g.Children.Add(new GeometryDrawing(Add, null, head));
            return Finish(g, size);
        }

        static Brush Faded(Brush brush, double opacity)
        {
            // At full opacity the shared brush is returned as is and no copy is made.
            if (opacity >= 1.0) return brush;
            // Clone yields an unfrozen copy whose Opacity can be set; the copy is then frozen like
            // the originals.
            Brush b = brush.Clone();
            b.Opacity = opacity;
            b.Freeze();
            return b;
        }

        static ImageSource Finish(DrawingGroup g, double size)
        {
            // Own the whole canvas, so the image keeps its full square size
            // and the marks keep their place inside it.
            g.Children.Insert(0, new GeometryDrawing(Brushes.Transparent, null,
                new RectangleGeometry(new Rect(0, 0, size, size))));
            // The backdrop is inserted at index 0 so it is drawn first, under every mark; freezing
            // the image makes it immutable and shareable.
            DrawingImage img = new DrawingImage(g);
            img.Freeze();
            return img;
        }

        /// <summary>
        /// Returns the same instance it was given, so it can be used directly in the field
        /// initializers above.
        /// </summary>
        static Brush Frozen(SolidColorBrush b)
        {
            b.Freeze();
            return b;
        }
    }
}
