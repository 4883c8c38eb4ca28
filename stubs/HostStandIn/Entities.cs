// Stands in for the host CAD API (Autodesk.AutoCAD.DatabaseServices): entities as the plug-in builds and reads them —
// curves with their measures, texts, multileaders, hatches, tables — and grip overrules.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Lineweights in hundredths of a millimetre; any standard weight may be cast from its number.</summary>
    public enum LineWeight
    {
        ByLineWeightDefault = -2, ByLayer = -1,
        LineWeight000 = 0, LineWeight018 = 18, LineWeight025 = 25, LineWeight050 = 50, LineWeight060 = 60,
    }

    /// <summary>Numbered from 1 row by row, three columns to a row (top, middle, bottom, base): text placement works from this order.</summary>
    public enum AttachmentPoint { TopLeft = 1, MiddleLeft = 4, BaseLeft = 10 }

    public enum Poly2dType { SimplePoly }
    public enum Poly3dType { SimplePoly }
    public enum ContentType { MTextContent }
    public enum TextAngleType { HorizontalAngle }
    public enum TextAttachmentDirection { Horizontal }
    public enum LeaderType { InVisibleLeader, StraightLeader }
    public enum HatchPatternType { PreDefined }
    public enum HatchStyle { Normal }

    [Flags]
    public enum HatchLoopTypes { Default = 0, External = 1 }

    public enum CellAlignment { MiddleLeft, MiddleCenter }

    public abstract class Entity : DBObject
    {
        public ObjectId LayerId { get; set; }
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public ObjectId LinetypeId { get; set; }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public double LinetypeScale { get; set; } = 1;
        public Transparency Transparency { get; set; }

        public short ColorIndex
        {
            get => Color.ColorIndex;
            set => Color = Color.FromColorIndex(value == 256 ? ColorMethod.ByLayer : value == 0 ? ColorMethod.ByBlock : ColorMethod.ByAci, value);
        }

        /// <summary>
        /// Read-only here; in AutoCAD Layer can also be set by layer name.
        /// </summary>
        public string Layer => LayerId.IsNull ? "" : ((LayerTableRecord)LayerId.Object).Name;

        public void SetDatabaseDefaults(Database db)
        {
            LayerId = db.Clayer;
            LinetypeId = db.ByLayerLinetype;
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            LineWeight = LineWeight.ByLayer;
            TextDefaults(db);
        }

        internal virtual void TextDefaults(Database db) { }

        /// <summary>Moves the entity and, as the host does, the world points and directions of its extended data.</summary>
        public void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            TransformGeometry(transform);
            TransformXData(transform);
        }

        /// <summary>
        /// Entity types that do not override this throw here, among them Ellipse, Spline, the
        /// old-style polylines, Hatch and Table, while AutoCAD transforms them.
        /// </summary>
        internal virtual void TransformGeometry(Matrix3d m) =>
            throw new NotSupportedException("Заместитель не преобразует " + GetType().Name);

        /// <summary>Angle by which a transform turns the X axis in plan.</summary>
        internal static double TurnAngle(Matrix3d m)
        {
            var x = Vector3d.XAxis.TransformBy(m);
            return Math.Atan2(x.Y, x.X);
        }

        public void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir,
            GetGripPointsFlags bitFlags)
        {
            var o = Overrule.Find<GripOverrule>(this);
            if (o != null) o.GetGripPoints(this, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
            else OwnGripPoints(grips);
        }

        public void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            AssertWriteEnabled();
            var o = Overrule.Find<GripOverrule>(this);
            if (o != null) o.MoveGripPointsAt(this, grips, offset, bitFlags);
            else MoveOwnGripPointsAt(grips, offset);
        }

        internal virtual void OwnGripPoints(GripDataCollection grips) { }
        internal virtual void MoveOwnGripPointsAt(GripDataCollection grips, Vector3d offset) { }
    }

    [Flags] public enum GetGripPointsFlags { GripPointsOnly = 1 }
    [Flags] public enum MoveGripPointsFlags { }

    public class GripData
    {
        public Point3d GripPoint { get; set; }
        internal int Index { get; set; }
    }

    public class GripDataCollection : List<GripData> { }

    public abstract class GripOverrule : Overrule
    {
        public virtual void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize,
            Vector3d curViewDir, GetGripPointsFlags bitFlags) => entity.OwnGripPoints(grips);

        public virtual void MoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags) =>
            entity.MoveOwnGripPointsAt(grips, offset);
    }

    // ------------------------------------------------------------------ curves

    /// <summary>
    /// A curve by its parameter. Distances along it are integrated numerically; curves with exact lengths override them.
    /// </summary>
    public abstract class Curve : Entity
    {
        private const int Pieces = 512;

        public bool Closed => IsClosed;
        internal virtual bool IsClosed => StartPoint.DistanceTo(EndPoint) < 1e-10;
        public abstract double StartParam { get; }
        public abstract double EndParam { get; }
        public virtual Point3d StartPoint => GetPointAtParameter(StartParam);
        public virtual Point3d EndPoint => GetPointAtParameter(EndParam);
        public abstract Point3d GetPointAtParameter(double param);
        public abstract Vector3d GetFirstDerivative(double param);
        public Point3d GetPointAtDist(double dist) => GetPointAtParameter(GetParameterAtDistance(dist));

        private double Speed(double t) => GetFirstDerivative(t).Length;
        private double Simpson(double a, double b) => (b - a) / 6 * (Speed(a) + 4 * Speed((a + b) / 2) + Speed(b));

        public virtual double GetDistanceAtParameter(double param)
        {
            double span = param - StartParam;
            int n = Math.Max(1, (int)Math.Ceiling(Pieces * span / (EndParam - StartParam)));
            double h = span / n, sum = 0;
            for (int i = 0; i < n; i++) sum += Simpson(StartParam + i * h, StartParam + (i + 1) * h);
            return sum;
        }

        public virtual double GetParameterAtDistance(double dist)
        {
            double h = (EndParam - StartParam) / Pieces, walked = 0;
            for (int i = 0; ; i++)
            {
                double a = StartParam + i * h, piece = Simpson(a, a + h);
                if (walked + piece < dist && i < Pieces - 1) { walked += piece; continue; }
                double t = a + h * (piece > 0 ? (dist - walked) / piece : 0);
                for (int k = 0; k < 2 && Speed(t) > 0; k++) t -= (Simpson(a, t) - (dist - walked)) / Speed(t);
                return t;
            }
        }
    }

    public sealed class Line : Curve
    {
        /// <summary>
        /// The end points are fixed at construction in this stub; AutoCAD's Line also lets
        /// StartPoint and EndPoint be set.
        /// </summary>
        public Line(Point3d start, Point3d end) { Start = start; End = end; }
        private Point3d Start { get; set; }
        private Point3d End { get; set; }
        public override Point3d StartPoint => Start;
        public override Point3d EndPoint => End;
        public double Length => Start.DistanceTo(End);
        public override double StartParam => 0;
        public override double EndParam => Length;
        public override Point3d GetPointAtParameter(double param) => Start + (End - Start).GetNormal() * param;
        public override Vector3d GetFirstDerivative(double param) => (End - Start).GetNormal();
        public override double GetDistanceAtParameter(double param) => param;
        public override double GetParameterAtDistance(double dist) => dist;
        internal override void TransformGeometry(Matrix3d m) { Start = Start.TransformBy(m); End = End.TransformBy(m); }
    }

    public sealed class Circle : Curve
    {
        public Circle() { }
        /// <summary>
        /// The normal is ignored here and the circle always lies parallel to the XY plane through
        /// its centre; AutoCAD keeps the normal.
        /// </summary>
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        internal override bool IsClosed => true;
        public override double StartParam => 0;
        public override double EndParam => 2 * Math.PI;
        public override Point3d GetPointAtParameter(double param) => Center + new Vector3d(Math.Cos(param), Math.Sin(param), 0) * Radius;
        public override Vector3d GetFirstDerivative(double param) => new Vector3d(-Math.Sin(param), Math.Cos(param), 0) * Radius;
        public override double GetDistanceAtParameter(double param) => param * Radius;
        public override double GetParameterAtDistance(double dist) => dist / Radius;
        /// <summary>
        /// Only the centre moves: the radius is not scaled, unlike AutoCAD, where a scaling
        /// transform changes it.
        /// </summary>
        internal override void TransformGeometry(Matrix3d m) => Center = Center.TransformBy(m);
    }

    public sealed class Arc : Curve
    {
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle)
        {
            Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle;
        }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        internal override bool IsClosed => false;
        public override double StartParam => StartAngle;
        public override double EndParam => EndAngle > StartAngle ? EndAngle : EndAngle + 2 * Math.PI;
        public override Point3d GetPointAtParameter(double param) => Center + new Vector3d(Math.Cos(param), Math.Sin(param), 0) * Radius;
        public override Vector3d GetFirstDerivative(double param) => new Vector3d(-Math.Sin(param), Math.Cos(param), 0) * Radius;
        public override double GetDistanceAtParameter(double param) => (param - StartParam) * Radius;
        public override double GetParameterAtDistance(double dist) => StartParam + dist / Radius;

        internal override void TransformGeometry(Matrix3d m)
        {
            // The centre moves and both angles turn with the X axis, but the radius is not scaled
            // as AutoCAD scales it.
            Center = Center.TransformBy(m); StartAngle += TurnAngle(m); EndAngle += TurnAngle(m);
        }
    }

    public sealed class Ellipse : Curve
    {
        public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
        {
            Center = center; MajorAxis = majorAxis; RadiusRatio = radiusRatio;
            MinorAxis = unitNormal.CrossProduct(majorAxis) * radiusRatio;
            // An angle from the major axis turns into the eccentric-anomaly parameter.
            double Param(double a)
            {
                double t = Math.Atan2(Math.Sin(a), radiusRatio * Math.Cos(a));
                return t < 0 ? t + 2 * Math.PI : t;
            }
            StartParamValue = Param(startAngle);
            EndParamValue = Math.Abs(endAngle - startAngle - 2 * Math.PI) < 1e-12 ? StartParamValue + 2 * Math.PI : Param(endAngle);
            if (EndParamValue <= StartParamValue) EndParamValue += 2 * Math.PI;
        }
        public Point3d Center { get; }
        public Vector3d MajorAxis { get; }
        public Vector3d MinorAxis { get; }
        public double RadiusRatio { get; }
        private double StartParamValue { get; }
        private double EndParamValue { get; }
        public override double StartParam => StartParamValue;
        public override double EndParam => EndParamValue;
        public override Point3d GetPointAtParameter(double param) => Center + MajorAxis * Math.Cos(param) + MinorAxis * Math.Sin(param);
        public override Vector3d GetFirstDerivative(double param) => MinorAxis * Math.Cos(param) - MajorAxis * Math.Sin(param);
    }

    /// <summary>NURBS curve from control points, knots and (optional) weights.</summary>
    public sealed class Spline : Curve
    {
        private readonly Point3d[] _points;
        private readonly double[] _knots;
        private readonly double[] _weights;

        public Spline(int degree, bool rational, bool closed, bool periodic, Point3dCollection controlPoints,
            DoubleCollection knots, DoubleCollection weights, double controlPointTolerance, double knotTolerance)
        {
            // The closed and periodic flags and both tolerances are ignored here, so a periodic
            // spline is not treated as periodic, unlike AutoCAD.
            Degree = degree;
            _points = controlPoints.ToArray();
            _knots = knots.ToArray();
            _weights = rational && weights != null && weights.Count == _points.Length ? weights.ToArray() : _points.Select(_ => 1.0).ToArray();
        }

        public int Degree { get; }
        public override double StartParam => _knots[Degree];
        public override double EndParam => _knots[_points.Length];

        public override Point3d GetPointAtParameter(double param)
        {
            int k = Degree;
            while (k < _points.Length - 1 && param >= _knots[k + 1]) k++;
            // de Boor's algorithm in homogeneous coordinates.
            var d = new double[Degree + 1][];
            for (int j = 0; j <= Degree; j++)
            {
                var p = _points[j + k - Degree]; double w = _weights[j + k - Degree];
                d[j] = new[] { p.X * w, p.Y * w, p.Z * w, w };
            }
            for (int r = 1; r <= Degree; r++)
                for (int j = Degree; j >= r; j--)
                {
                    int i = j + k - Degree;
                    double den = _knots[i + Degree - r + 1] - _knots[i], a = den == 0 ? 0 : (param - _knots[i]) / den;
                    for (int c = 0; c < 4; c++) d[j][c] = (1 - a) * d[j - 1][c] + a * d[j][c];
                }
            var h = d[Degree];
            return new Point3d(h[0] / h[3], h[1] / h[3], h[2] / h[3]);
        }

        public override Vector3d GetFirstDerivative(double param)
        {
            double e = (EndParam - StartParam) * 1e-7;
            double a = Math.Max(StartParam, param - e), b = Math.Min(EndParam, param + e);
            return (GetPointAtParameter(b) - GetPointAtParameter(a)) / (b - a);
        }
    }

    /// <summary>Straight and bulged segments between vertices, parameter i + t on segment i.</summary>
    internal static class Segments
    {
        public static int Count(int vertices, bool closed) => closed ? vertices : Math.Max(0, vertices - 1);

        private static (Point3d A, Point3d B, double Bulge) At(IReadOnlyList<(Point3d P, double Bulge)> v, int i) =>
            (v[i].P, v[(i + 1) % v.Count].P, v[i].Bulge);

        /// <summary>Centre, radius and start angle of a bulged segment.</summary>
        private static (Point3d Center, double Radius, double Start, double Sweep) Arc(Point3d a, Point3d b, double bulge)
        {
            double chord = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            double sweep = 4 * Math.Atan(bulge), sagitta = chord / 2 * (1 - bulge * bulge) / (2 * bulge);
            var dir = new Vector3d((b.X - a.X) / chord, (b.Y - a.Y) / chord, 0);
            var c = new Point3d((a.X + b.X) / 2 - dir.Y * sagitta, (a.Y + b.Y) / 2 + dir.X * sagitta, a.Z);
            return (c, Math.Sqrt((a.X - c.X) * (a.X - c.X) + (a.Y - c.Y) * (a.Y - c.Y)), Math.Atan2(a.Y - c.Y, a.X - c.X), sweep);
        }

        private static bool Straight(double bulge) => Math.Abs(bulge) < 1e-12;

        public static double Length(IReadOnlyList<(Point3d P, double Bulge)> v, int i)
        {
            var (a, b, bulge) = At(v, i);
            if (Straight(bulge)) return a.DistanceTo(b);
            var arc = Arc(a, b, bulge);
            return Math.Abs(arc.Radius * arc.Sweep);
        }

        private static (int Index, double T) Split(int count, double param)
        {
            int i = Math.Max(0, Math.Min(count - 1, (int)Math.Floor(param)));
            return (i, param - i);
        }

        public static Point3d Point(IReadOnlyList<(Point3d P, double Bulge)> v, bool closed, double param)
        {
            var (i, t) = Split(Count(v.Count, closed), param);
            var (a, b, bulge) = At(v, i);
            if (Straight(bulge)) return a + (b - a) * t;
            var arc = Arc(a, b, bulge);
            double ang = arc.Start + arc.Sweep * t;
            return new Point3d(arc.Center.X + arc.Radius * Math.Cos(ang), arc.Center.Y + arc.Radius * Math.Sin(ang), a.Z + (b.Z - a.Z) * t);
        }

        public static Vector3d Derivative(IReadOnlyList<(Point3d P, double Bulge)> v, bool closed, double param)
        {
            var (i, t) = Split(Count(v.Count, closed), param);
            var (a, b, bulge) = At(v, i);
            if (Straight(bulge)) return b - a;
            var arc = Arc(a, b, bulge);
            double ang = arc.Start + arc.Sweep * t, k = arc.Radius * arc.Sweep;
            return new Vector3d(-Math.Sin(ang) * k, Math.Cos(ang) * k, b.Z - a.Z);
        }

        public static double Distance(IReadOnlyList<(Point3d P, double Bulge)> v, bool closed, double param)
        {
            var (i, t) = Split(Count(v.Count, closed), param);
            double sum = 0;
            for (int j = 0; j < i; j++) sum += Length(v, j);
            return sum + t * Length(v, i);
        }

        public static double Parameter(IReadOnlyList<(Point3d P, double Bulge)> v, bool closed, double dist)
        {
            int n = Count(v.Count, closed);
            for (int i = 0; i < n; i++)
            {
                double len = Length(v, i);
                if (dist <= len || i == n - 1) return i + (len > 0 ? dist / len : 0);
                dist -= len;
            }
            return 0;
        }
    }

    /// <summary>A curve through its vertices, joined by straight and bulged segments.</summary>
    public abstract class SegmentedCurve : Curve
    {
        public new bool Closed { get; set; }
        internal override bool IsClosed => Closed;
        /// <summary>Vertices with the bulge of the segment that starts at each.</summary>
        internal abstract List<(Point3d, double)> Nodes { get; }

        public override double StartParam => 0;
        public override double EndParam => Segments.Count(Nodes.Count, Closed);
        public override Point3d GetPointAtParameter(double param) => Segments.Point(Nodes, Closed, param);
        public override Vector3d GetFirstDerivative(double param) => Segments.Derivative(Nodes, Closed, param);
        public override double GetDistanceAtParameter(double param) => Segments.Distance(Nodes, Closed, param);
        public override double GetParameterAtDistance(double dist) => Segments.Parameter(Nodes, Closed, dist);
    }

    public sealed class Polyline : SegmentedCurve
    {
        private List<(Point2d P, double Bulge, double StartWidth, double EndWidth)> _vertices =
            new List<(Point2d, double, double, double)>();

        public Polyline() { }
        public Polyline(int vertices) { }

        internal override string DxfName => "LWPOLYLINE";
        public bool Plinegen { get; set; }
        public int NumberOfVertices => _vertices.Count;

        public double ConstantWidth
        {
            set { for (int i = 0; i < _vertices.Count; i++) _vertices[i] = (_vertices[i].P, _vertices[i].Bulge, value, value); }
        }

        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth) =>
            _vertices.Insert(index, (point, bulge, startWidth, endWidth));

        public Point2d GetPoint2dAt(int index) => _vertices[index].P;
        public double GetBulgeAt(int index) => _vertices[index].Bulge;
        public double Length => GetDistanceAtParameter(EndParam);

        internal override List<(Point3d, double)> Nodes => _vertices.Select(v => (new Point3d(v.P.X, v.P.Y, 0), v.Bulge)).ToList();

        internal override void TransformGeometry(Matrix3d m)
        {
            for (int i = 0; i < _vertices.Count; i++)
            {
                var p = new Point3d(_vertices[i].P.X, _vertices[i].P.Y, 0).TransformBy(m);
                _vertices[i] = (new Point2d(p.X, p.Y), _vertices[i].Bulge, _vertices[i].StartWidth, _vertices[i].EndWidth);
            }
        }
    }

    public sealed class Vertex2d : Entity
    {
        public Vertex2d(Point3d position, double bulge, double startWidth, double endWidth, double tangent)
        {
            // Start width, end width and tangent are dropped in this stub; AutoCAD's Vertex2d
            // keeps them as properties.
            Position = position; Bulge = bulge;
        }
        internal override string DxfName => "VERTEX";
        public Point3d Position { get; set; }
        public double Bulge { get; set; }
    }

    public sealed class PolylineVertex3d : Entity
    {
        public PolylineVertex3d(Point3d position) { Position = position; }
        internal override string DxfName => "VERTEX";
        public Point3d Position { get; set; }
    }

    /// <summary>Old-style polyline whose vertices are objects of their own.</summary>
    public sealed class Polyline2d : SegmentedCurve, IEnumerable<ObjectId>
    {
        private List<Vertex2d> _vertices = new List<Vertex2d>();

        public Polyline2d(Poly2dType type, Point3dCollection vertices, double elevation, bool closed, double startWidth,
            double endWidth, DoubleCollection bulges)
        {
            // The elevation argument is ignored in this stub; AutoCAD keeps it as the polyline's
            // elevation.
            PolyType = type; Closed = closed;
            for (int i = 0; i < vertices.Count; i++)
                _vertices.Add(new Vertex2d(vertices[i], bulges != null && i < bulges.Count ? bulges[i] : 0, startWidth, endWidth, 0));
        }

        internal override string DxfName => "POLYLINE";
        public Poly2dType PolyType { get; set; }

        internal override void OnAppended()
        {
            foreach (var v in _vertices) Database.Register(v);
        }

        internal override List<(Point3d, double)> Nodes => _vertices.Where(v => !v.IsErased).Select(v => (v.Position, v.Bulge)).ToList();

        public IEnumerator<ObjectId> GetEnumerator() => _vertices.Where(v => !v.IsErased).Select(v => v.ObjectId).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Polyline3d : SegmentedCurve, IEnumerable<ObjectId>
    {
        private List<PolylineVertex3d> _vertices = new List<PolylineVertex3d>();

        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            PolyType = type; Closed = closed;
            foreach (var p in vertices) _vertices.Add(new PolylineVertex3d(p));
        }

        internal override string DxfName => "POLYLINE";
        public Poly3dType PolyType { get; set; }

        internal override void OnAppended()
        {
            foreach (var v in _vertices) Database.Register(v);
        }

        internal override List<(Point3d, double)> Nodes => _vertices.Where(v => !v.IsErased).Select(v => (v.Position, 0.0)).ToList();

        public IEnumerator<ObjectId> GetEnumerator() => _vertices.Where(v => !v.IsErased).Select(v => v.ObjectId).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // ------------------------------------------------------------------ text

    /// <summary>Text measures of the stand-in: every character advances 0.75 of the text height times its width factor.</summary>
    internal static class TextMeasure
    {
        /// <summary>
        /// AutoCAD measures text by the glyphs of its style's font, so sizes from this fixed
        /// advance differ from the host's.
        /// </summary>
        public const double Advance = 0.75;
        /// <summary>Baseline-to-baseline distance of multiline text, in text heights.</summary>
        public const double LineSpacing = 5.0 / 3;

        /// <summary>Plain lines of MText contents with the width factor of each character; format codes are dropped.</summary>
        public static List<(string Text, double Width)> Lines(string contents, double height)
        {
            var lines = new List<(string, double)>();
            var text = new StringBuilder();
            double width = 0, factor = 1;
            var stack = new Stack<double>();
            void Flush() { lines.Add((text.ToString(), width)); text.Clear(); width = 0; }
            void Put(char c) { text.Append(c); width += height * Advance * factor; }
            var s = contents ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '{') { stack.Push(factor); continue; }
                if (c == '}') { if (stack.Count > 0) factor = stack.Pop(); continue; }
                if (c != '\\' || i + 1 >= s.Length) { Put(c); continue; }
                char code = s[++i];
                int end = s.IndexOf(';', i);
                switch (code)
                {
                    case 'P': Flush(); break;
                    case '~': Put(' '); break;
                    case '\\': case '{': case '}': Put(code); break;
                    case 'L': case 'l': case 'O': case 'o': case 'K': case 'k': break;
                    case 'W':
                        if (end < 0) break;
                        double.TryParse(s.Substring(i + 1, end - i - 1).TrimEnd('x'), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out factor);
                        i = end;
                        break;
                    // Other codes, such as \H for height, are skipped up to their ';' and change
                    // no measure here, while AutoCAD applies them.
                    default: if (end >= 0) i = end; break;
                }
            }
            Flush();
            return lines;
        }
    }

    public sealed class DBText : Entity
    {
        internal override string DxfName => "TEXT";
        public string TextString { get; set; } = "";
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public ObjectId TextStyleId { get; set; }
        public AttachmentPoint Justify { get; set; } = AttachmentPoint.BaseLeft;
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }

        internal override void TextDefaults(Database db) { TextStyleId = db.Textstyle; Height = db.Textsize; }

        /// <summary>Places the text so that its justification point falls on AlignmentPoint.</summary>
        public void AdjustAlignment(Database alignmentDb)
        {
            // The database argument is not used here and the width comes from the fixed advance;
            // AutoCAD measures the string with its text style.
            if (Justify == AttachmentPoint.BaseLeft) return;
            int v = (int)Justify, column = (v - 1) % 3, row = (v - 1) / 3;
            double width = (TextString ?? "").Length * Height * TextMeasure.Advance * WidthFactor;
            double up = row == 0 ? Height : row == 1 ? Height / 2 : 0;
            var u = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0);
            var n = new Vector3d(-u.Y, u.X, 0);
            Position = AlignmentPoint - u * (width * column / 2) - n * up;
        }

        internal override void TransformGeometry(Matrix3d m)
        {
            // Height is not scaled here; in AutoCAD a scaling transform changes the text height.
            Position = Position.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m); Rotation += TurnAngle(m);
        }
    }

    public sealed class MText : Entity
    {
        public string Contents { get; set; } = "";
        public double TextHeight { get; set; } = 2.5;
        public ObjectId TextStyleId { get; set; }
        public double Rotation { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public Point3d Location { get; set; }
        public double Width { get; set; }

        internal override void TextDefaults(Database db) { TextStyleId = db.Textstyle; TextHeight = db.Textsize; }

        public double ActualWidth => TextMeasure.Lines(Contents, TextHeight).Max(l => l.Width);
        public double ActualHeight => TextHeight * (1 + (TextMeasure.Lines(Contents, TextHeight).Count - 1) * TextMeasure.LineSpacing);

        internal MText Copy() => (MText)MemberwiseClone();

        /// <summary>
        /// Text height and width are not scaled here; AutoCAD scales them with the transform.
        /// </summary>
        internal override void TransformGeometry(Matrix3d m) { Location = Location.TransformBy(m); Rotation += TurnAngle(m); }
    }

    /// <summary>Multileader with MText content: one leader line per leader, drawn from its arrow point to the content.</summary>
    public sealed class MLeader : Entity
    {
        private MText _content;
        private Point3d _textLocation;
        private LeaderType _leaderLineType = LeaderType.StraightLeader;
        private List<Point3d> _arrowPoints = new List<Point3d>();
        private List<Vector3d> _doglegs = new List<Vector3d>();

        internal override string DxfName => "MULTILEADER";
        public ContentType ContentType { get; set; } = ContentType.MTextContent;
        public bool EnableAnnotationScale { get; set; }
        public double Scale { get; set; } = 1;
        public ObjectId TextStyleId { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public TextAngleType TextAngleType { get; set; }
        public TextAttachmentDirection TextAttachmentDirection { get; set; }
        public bool EnableFrameText { get; set; }
        public bool EnableDogleg { get; set; } = true;
        public double DoglegLength { get; set; }
        public double LandingGap { get; set; }
        public double ArrowSize { get; set; }
        public Color TextColor { get; set; }
        public Color LeaderLineColor { get; set; }
        public ObjectId ArrowSymbolId { get; set; }

        internal override void TextDefaults(Database db) { TextStyleId = db.Textstyle; TextHeight = db.Textsize; }

        public LeaderType LeaderLineType
        {
            get => _leaderLineType;
            set { AssertWriteEnabled(); _leaderLineType = value; }
        }

        /// <summary>Takes a copy of the content; its location becomes the text location.</summary>
        public MText MText
        {
            set { _content = value?.Copy(); if (value != null) _textLocation = value.Location; }
        }

        public Point3d TextLocation
        {
            get => _textLocation;
            set { AssertWriteEnabled(); _textLocation = value; }
        }

        public int AddLeaderLine(Point3d point)
        {
            _arrowPoints.Add(point);
            _doglegs.Add(Vector3d.XAxis);
            return _arrowPoints.Count - 1;
        }

        /// <summary>
        /// Each leader line is its own leader here, so both indices agree; in AutoCAD a leader can
        /// hold several leader lines, whose indices differ from the leader's.
        /// </summary>
        public int GetLeaderIndex(int leaderLineIndex) => leaderLineIndex;
        public void SetDogleg(int leaderIndex, Vector3d direction) => _doglegs[leaderIndex] = direction;
        public Point3d GetFirstVertex(int leaderLineIndex) => _arrowPoints[leaderLineIndex];

        /// <summary>World box of the text content, turned with the text.</summary>
        public Extents3d GetContentGeomExtents()
        {
            if (_content == null) return new Extents3d(_textLocation, _textLocation);
            double w = _content.ActualWidth, h = _content.ActualHeight;
            int v = (int)_content.Attachment, column = (v - 1) % 3, row = Math.Min(2, (v - 1) / 3);
            double left = -w * column / 2, top = h * row / 2;
            var u = new Vector3d(Math.Cos(_content.Rotation), Math.Sin(_content.Rotation), 0);
            var n = new Vector3d(-u.Y, u.X, 0);
            var corners = new[] { (left, top), (left + w, top), (left, top - h), (left + w, top - h) }
                .Select(c => _textLocation + u * c.Item1 + n * c.Item2).ToList();
            return new Extents3d(new Point3d(corners.Min(p => p.X), corners.Min(p => p.Y), 0),
                new Point3d(corners.Max(p => p.X), corners.Max(p => p.Y), 0));
        }

        internal override void TransformGeometry(Matrix3d m)
        {
            _textLocation = _textLocation.TransformBy(m);
            for (int i = 0; i < _arrowPoints.Count; i++)
            {
                _arrowPoints[i] = _arrowPoints[i].TransformBy(m);
                _doglegs[i] = _doglegs[i].TransformBy(m);
            }
            if (_content == null) return;
            _content = _content.Copy();
            _content.Rotation += TurnAngle(m);
        }

        // Own grips: the text location (index -1) and each arrow point.
        internal override void OwnGripPoints(GripDataCollection grips)
        {
            // Only the text location and arrow points give grips here; AutoCAD's multileader also
            // has grips such as at the landing.
            grips.Add(new GripData { GripPoint = _textLocation, Index = -1 });
            for (int i = 0; i < _arrowPoints.Count; i++) grips.Add(new GripData { GripPoint = _arrowPoints[i], Index = i });
        }

        internal override void MoveOwnGripPointsAt(GripDataCollection grips, Vector3d offset)
        {
            foreach (var g in grips)
                if (g.Index < 0) _textLocation += offset;
                else if (g.Index < _arrowPoints.Count) _arrowPoints[g.Index] += offset;
        }
    }

    // ------------------------------------------------------------------ hatch

    public sealed class Hatch : Entity
    {
        private List<(HatchLoopTypes Type, Point2d[] Points, double[] Bulges)> _loops = new List<(HatchLoopTypes, Point2d[], double[])>();

        public double PatternScale { get; set; } = 1;
        public double PatternAngle { get; set; }
        public bool Associative { get; set; }
        public HatchStyle HatchStyle { get; set; }

        /// <summary>
        /// Takes a predefined pattern that the host's pattern file (acadiso.pat) holds; when no pattern file is on
        /// the search path any name is taken.
        /// </summary>
        public void SetHatchPattern(HatchPatternType patternType, string patternName)
        {
            // Only the presence of the name is checked; neither the pattern name nor its type is
            // kept, while AutoCAD's Hatch stores and reports them.
            if (patternType == HatchPatternType.PreDefined && !string.Equals(patternName, "SOLID", StringComparison.OrdinalIgnoreCase))
            {
                var db = Database ?? HostApplicationServices.WorkingDatabase;
                string path = null;
                try { path = HostApplicationServices.Current.FindFile("acadiso.pat", db, FindFileHint.PatternFile); }
                catch (Exception) { }
                if (path != null && !System.IO.File.ReadLines(path).Any(l =>
                        l.StartsWith("*" + patternName + ",", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(l.Trim(), "*" + patternName, StringComparison.OrdinalIgnoreCase)))
                    throw new Exception(ErrorStatus.InvalidInput, "Образец штриховки «" + patternName + "» не найден");
            }
        }

        public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges) =>
            _loops.Add((loopType, vertices.ToArray(), bulges.ToArray()));

        /// <summary>
        /// Does nothing in this stub; AutoCAD computes the hatch lines or fill from the loops here.
        /// </summary>
        public void EvaluateHatch(bool underestimateNumLines) { }
    }

    // ------------------------------------------------------------------ table

    public sealed class CellRange
    {
        private readonly Table _table;

        internal CellRange(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn)
        {
            _table = table; TopRow = topRow; LeftColumn = leftColumn; BottomRow = bottomRow; RightColumn = rightColumn;
        }
        public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn) =>
            new CellRange(table, topRow, leftColumn, bottomRow, rightColumn);
        public int TopRow { get; }
        public int LeftColumn { get; }
        public int BottomRow { get; }
        public int RightColumn { get; }
        public Cell this[int row, int column] => new Cell(_table, row, column);
        internal bool Holds(int row, int column) => row >= TopRow && row <= BottomRow && column >= LeftColumn && column <= RightColumn;
    }

    /// <summary>Table whose cells are kept in plain arrays; rows grow to fit their text at GenerateLayout.</summary>
    public sealed class Table : Entity
    {
        internal string[,] CellTexts = new string[0, 0];
        internal double?[,] CellTextHeights = new double?[0, 0];
        internal ObjectId?[,] CellTextStyles = new ObjectId?[0, 0];
        internal CellAlignment?[,] CellAlignments = new CellAlignment?[0, 0];
        internal double[,] CellRotations = new double[0, 0];
        internal double[] RowHeights = new double[0];
        internal string[] RowStyles = new string[0];
        internal double[] ColumnWidths = new double[0];
        internal List<CellRange> Merged = new List<CellRange>();

        internal override string DxfName => "ACAD_TABLE";
        public ObjectId TableStyle { get; set; }
        public Point3d Position { get; set; }
        public Vector3d Direction { get; set; } = Vector3d.XAxis;
        public double HorizontalCellMargin { get; set; } = 0.06;
        public double VerticalCellMargin { get; set; } = 0.06;
        public int NumRows => RowHeights.Length;
        public int NumColumns => ColumnWidths.Length;
        public double Height => RowHeights.Sum();
        public RowsCollection Rows => new RowsCollection(this);
        public ColumnsCollection Columns => new ColumnsCollection(this);
        public CellRange Cells => new CellRange(this, 0, 0, NumRows - 1, NumColumns - 1);

        public void SetSize(int rows, int columns)
        {
            CellTexts = new string[rows, columns];
            CellTextHeights = new double?[rows, columns];
            CellTextStyles = new ObjectId?[rows, columns];
            CellAlignments = new CellAlignment?[rows, columns];
            CellRotations = new double[rows, columns];
            RowHeights = Enumerable.Repeat(1.0, rows).ToArray();
            RowStyles = new string[rows];
            ColumnWidths = Enumerable.Repeat(2.5, columns).ToArray();
            Merged.Clear();
        }

        public void MergeCells(CellRange range) => Merged.Add(range);

        /// <summary>Raises each row to the height its text needs: lines × spacing plus both margins.</summary>
        public void GenerateLayout()
        {
            // Text is not wrapped to the column width and only '\n' breaks count as lines, and
            // cells merged over several rows are skipped; AutoCAD's layout also wraps long text.
            for (int r = 0; r < NumRows; r++)
                for (int c = 0; c < NumColumns; c++)
                {
                    var text = CellTexts[r, c];
                    var range = Merged.FirstOrDefault(m => m.Holds(r, c));
                    if (string.IsNullOrEmpty(text) || range != null && range.BottomRow != range.TopRow) continue;
                    double h = CellTextHeights[r, c] ?? 2.5;
                    int lines = text.Split('\n').Length;
                    double vertical = Math.Abs(Math.Sin(CellRotations[r, c])) > 0.5 ? text.Length * h * TextMeasure.Advance : 0;
                    double need = Math.Max(vertical, h * (1 + (lines - 1) * TextMeasure.LineSpacing)) + 2 * VerticalCellMargin;
                    if (need > RowHeights[r]) RowHeights[r] = need;
                }
        }
    }

    public sealed class RowsCollection
    {
        private readonly Table _t;
        internal RowsCollection(Table t) { _t = t; }
        public int Count => _t.NumRows;
        public Row this[int index] => new Row(_t, index);
    }

    public sealed class ColumnsCollection
    {
        private readonly Table _t;
        internal ColumnsCollection(Table t) { _t = t; }
        public int Count => _t.NumColumns;
        public Column this[int index] => new Column(_t, index);
    }

    public sealed class Row
    {
        private readonly Table _t; private readonly int _i;
        internal Row(Table t, int i) { _t = t; _i = i; }
        public double Height { get => _t.RowHeights[_i]; set => _t.RowHeights[_i] = value; }
        public string Style { get => _t.RowStyles[_i]; set => _t.RowStyles[_i] = value; }
    }

    public sealed class Column
    {
        private readonly Table _t; private readonly int _i;
        internal Column(Table t, int i) { _t = t; _i = i; }
        public double Width { get => _t.ColumnWidths[_i]; set => _t.ColumnWidths[_i] = value; }
    }

    public sealed class Cell
    {
        private readonly Table _t; private readonly int _r, _c;
        internal Cell(Table t, int r, int c) { _t = t; _r = r; _c = c; }
        public string TextString { get => _t.CellTexts[_r, _c] ?? ""; set => _t.CellTexts[_r, _c] = value; }
        public double? TextHeight { get => _t.CellTextHeights[_r, _c]; set => _t.CellTextHeights[_r, _c] = value; }
        public ObjectId? TextStyleId { get => _t.CellTextStyles[_r, _c]; set => _t.CellTextStyles[_r, _c] = value; }
        public CellAlignment? Alignment { get => _t.CellAlignments[_r, _c]; set => _t.CellAlignments[_r, _c] = value; }
        public CellContentsCollection Contents => new CellContentsCollection(_t, _r, _c);
    }

    public sealed class CellContentsCollection
    {
        private readonly Table _t; private readonly int _r, _c;
        internal CellContentsCollection(Table t, int r, int c) { _t = t; _r = r; _c = c; }
        /// <summary>
        /// Only content 0 exists here and any other index throws; AutoCAD lets a cell hold several
        /// contents.
        /// </summary>
        public CellContent this[int index] =>
            index == 0 ? new CellContent(_t, _r, _c) : throw new Exception(ErrorStatus.InvalidIndex);
    }

    public sealed class CellContent
    {
        private readonly Table _t; private readonly int _r, _c;
        internal CellContent(Table t, int r, int c) { _t = t; _r = r; _c = c; }
        public double Rotation { get => _t.CellRotations[_r, _c]; set => _t.CellRotations[_r, _c] = value; }
    }
}
