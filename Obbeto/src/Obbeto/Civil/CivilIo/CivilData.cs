/*
 * Reads Civil 3D and AutoCAD drawing data into the plugin's model: TIN surface lists and
 * triangles, closed boundary contours, and axes for linear layouts. Objects are named by
 * hexadecimal handle strings, which Resolve turns back into ObjectIds and MakeRef labels for
 * display. ChooseOrigin picks a rounded origin from a surface's extents. ReadTin, ReadClosedCurve
 * and ReadAxis subtract that same origin from X and Y, so their results share one local frame.
 * These readers use a transaction passed in by the caller; ListTinSurfaces opens its own.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using AcadCurve = Autodesk.AutoCAD.DatabaseServices.Curve;
using Surface = Autodesk.Civil.DatabaseServices.Surface;
using Obbeto.Civil.Model;
using Obbeto.Core.Geometry;
using Obbeto.Core.Surfaces;

namespace Obbeto.Civil.CivilIo
{
    public static class CivilData
    {
        /// <summary>Поверхности с TIN (без грид-поверхностей и поверхностей объёма) — для выпадающего списка.</summary>
        public static List<EntityRef> ListTinSurfaces(Database db)
        {
            // A drawing without a Civil document gives an empty list, not an error.
            var list = new List<EntityRef>();
            var doc = CivilDocument.GetCivilDocument(db);
            if (doc == null) return list;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in doc.GetSurfaceIds())
                {
                    var s = tr.GetObject(id, OpenMode.ForRead) as Surface;
                    // TinVolumeSurface derives from TinSurface, so it has to be excluded
                    // explicitly. Grid surfaces fail the first test, and a null from the cast
                    // fails both.
                    if (s is TinSurface && !(s is TinVolumeSurface))
                        list.Add(new EntityRef { Handle = id.Handle.ToString(), Name = s.Name });
                }
                tr.Commit();
            }
            // The list is sorted by name in the current culture, so its order follows the user's
            // locale.
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
            return list;
        }

        // ---------------------------------------------------------------- идентификация

        public static ObjectId Resolve(Database db, string handle)
        {
            if (string.IsNullOrEmpty(handle)) return ObjectId.Null;
            try
            {
                // Handles are stored as hex text, for example "2A3" becomes 0x2A3. A malformed or
                // overflowing string throws and ends in the catch below.
                var h = new Handle(Convert.ToInt64(handle, 16));
                // An unknown handle or an erased object gives ObjectId.Null, the same result as an
                // empty handle.
                if (db.TryGetObjectId(h, out var id) && !id.IsErased) return id;
            }
            catch { /* битый хэндл */ }
            return ObjectId.Null;
        }

        public static EntityRef MakeRef(Transaction tr, ObjectId id)
        {
            var o = tr.GetObject(id, OpenMode.ForRead);
            string name;
            if (o is Surface s) name = s.Name;
            else if (o is Alignment a) name = a.Name;
            else name = $"{LocalizedType(o)} [{id.Handle}]";
            return new EntityRef { Handle = id.Handle.ToString(), Name = name };
        }

        private static string LocalizedType(DBObject o)
        {
            // Русские названия для распространённых типов.
            switch (o)
            {
                case Polyline _: return "Полилиния";
                case Polyline2d _: return "2D-полилиния";
                case Polyline3d _: return "3D-полилиния";
                case Circle _: return "Круг";
                case Autodesk.AutoCAD.DatabaseServices.Spline _: return "Сплайн";
                case Ellipse _: return "Эллипс";
                // Unlisted types fall back to the CLR class name.
                default: return o.GetType().Name;
            }
        }

        // ---------------------------------------------------------------- происхождение

        public static Vec2 ChooseOrigin(Transaction tr, ObjectId surfaceId)
        {
            var s = (Surface)tr.GetObject(surfaceId, OpenMode.ForRead);
            var gp = s.GetGeneralProperties();
            // Each minimum is floored to a multiple of 1000, so 12345.6 gives 12000 and -250 gives
            // -1000. The origin lies at or below every point of the surface.
            return new Vec2(Math.Floor(gp.MinimumCoordinateX / 1000.0) * 1000.0,
                            Math.Floor(gp.MinimumCoordinateY / 1000.0) * 1000.0);
        }

        // ---------------------------------------------------------------- TIN

        public static Tin ReadTin(Transaction tr, ObjectId id, Vec2 origin)
        {
            if (!(tr.GetObject(id, OpenMode.ForRead) is TinSurface s))
                throw new InvalidOperationException("Объект не является TIN-поверхностью.");
            var raw = new List<(Vec3 A, Vec3 B, Vec3 C)>();
            // Each triangle's three vertices are shifted into the local frame. Shared vertices are
            // repeated, and the triangles are then handed to Tin.FromTriangles.
            foreach (TinSurfaceTriangle t in s.GetTriangles(false))
                raw.Add((Loc(t.Vertex1.Location, origin), Loc(t.Vertex2.Location, origin), Loc(t.Vertex3.Location, origin)));
            if (raw.Count == 0)
                throw new InvalidOperationException("Поверхность «" + s.Name + "» не содержит треугольников.");
            return Tin.FromTriangles(raw, 1e-6);
        }

        /// <summary>
        /// Only X and Y are shifted; elevation is kept as it is.
        /// </summary>
        private static Vec3 Loc(Point3d p, Vec2 o) => new Vec3(p.X - o.X, p.Y - o.Y, p.Z);

        // ---------------------------------------------------------------- контуры

        /// <summary>
        /// Возвращает открытый контур (без дублированной замыкающей вершины),
        /// или задаёт <paramref name="error"/> и возвращает null.
        /// </summary>
        public static List<Vec2> ReadClosedCurve(Transaction tr, ObjectId id, Vec2 origin, out string error)
        {
            error = null;
            var obj = tr.GetObject(id, OpenMode.ForRead);
            if (!(obj is AcadCurve c)) { error = "Объект не является кривой."; return null; }
            // A curve counts as closed by its flag, or when its end lies within 1e-6 of its start.
            if (!(c.Closed || c.StartPoint.DistanceTo(c.EndPoint) < 1e-6))
            {
                error = $"Контур [{id.Handle}] не замкнут."; return null;
            }

            var pts = new List<Vec2>();
            if (c is Polyline poly)
            {
                int n = poly.NumberOfVertices;
                for (int i = 0; i < n; i++)
                {
                    var p = poly.GetPoint2dAt(i);
                    pts.Add(new Vec2(p.X - origin.X, p.Y - origin.Y));
                    double b = poly.GetBulgeAt(i);
                    if (Math.Abs(b) > 1e-9)
                    {
                        // The wrap with % n below reaches back to vertex 0, which is only a real
                        // segment when the polyline is closed.
                        if (i == n - 1 && !poly.Closed) continue; // у незамкнутой полилинии за последней вершиной сегмента нет
                        var p2 = poly.GetPoint2dAt((i + 1) % n);
                        // The vertex itself was added just above; AppendArc adds only the points
                        // inside the arc, and the next vertex closes it.
                        AppendArc(pts, new Vec2(p.X - origin.X, p.Y - origin.Y),
                                       new Vec2(p2.X - origin.X, p2.Y - origin.Y), b);
                    }
                }
            }
            else if ((c is Polyline3d pl3 && pl3.PolyType == Poly3dType.SimplePoly) || (c is Polyline2d pl2 && !HasCurves(pl2, tr)))
            {
                foreach (ObjectId vid in VertexIds(c))
                {
                    var v = tr.GetObject(vid, OpenMode.ForRead);
                    var p = v is PolylineVertex3d v3 ? v3.Position : ((Vertex2d)v).Position;
                    pts.Add(new Vec2(p.X - origin.X, p.Y - origin.Y));
                }
            }
            else
            {
                // Дуга / сплайн / эллипс — аппроксимируем вершинами.
                double len = c.GetDistanceAtParameter(c.EndParam);
                // The curve is sampled about every 0.5 units, with 64 to 4096 samples. A length of
                // 100 gives 200 points, 10 gives 64 and 5000 gives 4096. Because i stops before
                // steps, the end point, which equals the start, is not added.
                int steps = (int)Math.Min(4096, Math.Max(64, len / 0.5));
                for (int i = 0; i < steps; i++)
                {
                    var p = c.GetPointAtDist(len * i / steps);
                    pts.Add(new Vec2(p.X - origin.X, p.Y - origin.Y));
                }
            }

            // убрать дублированную замыкающую вершину
            if (pts.Count > 1 && Vec2.Distance(pts[0], pts[pts.Count - 1]) < 1e-9) pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 3) { error = $"Контур [{id.Handle}] вырожден."; return null; }
            return pts;
        }

        /// <summary>Дуга полилинии: <paramref name="bulge"/> = tan(θ/4) для центрального угла θ.</summary>
        internal static void AppendArc(List<Vec2> pts, Vec2 p1, Vec2 p2, double bulge)
        {
            double ch = Vec2.Distance(p1, p2);
            if (ch < 1e-9) return;

            // The central angle is theta = 4·atan(bulge). A bulge of 1 gives theta = π, a
            // semicircle.
            double theta = 4.0 * Math.Atan(bulge);
            // положительный bulge — дуга против часовой стрелки, центр слева от направления p1→p2
            var mid = (p1 + p2) / 2.0;
            var dir = (p2 - p1).Normalized();
            var left = dir.PerpLeft;

            // The signed distance from the chord midpoint to the centre. For bulge 1 it is 0, so
            // the centre is the midpoint. For 0 < bulge < 1 it is positive, which puts the centre
            // to the left.
            double centerOffset = ch / 2.0 * (1.0 - bulge * bulge) / (2.0 * bulge);
            var center = mid + left * centerOffset;
            double r = Vec2.Distance(center, p1);
            double a0 = Math.Atan2(p1.Y - center.Y, p1.X - center.X);

            // One step per 2 degrees, with at least 4 steps. A semicircle gives 90 steps and 89
            // added points, because both endpoints are left out.
            int steps = Math.Max(4, (int)Math.Ceiling(Math.Abs(theta) / (Math.PI / 90.0)));
            for (int i = 1; i < steps; i++)
            {
                double a = a0 + theta * i / steps;
                pts.Add(new Vec2(center.X + r * Math.Cos(a), center.Y + r * Math.Sin(a)));
            }
        }

        private static bool HasCurves(Polyline2d p, Transaction tr)
        {
            // Any type other than SimplePoly counts as curved, whatever its bulges.
            if (p.PolyType != Poly2dType.SimplePoly) return true; // сглаживание / сплайн — аппроксимируем
            foreach (ObjectId vid in p)
                if (Math.Abs(((Vertex2d)tr.GetObject(vid, OpenMode.ForRead)).Bulge) > 1e-9) return true;
            return false;
        }

        private static System.Collections.Generic.IEnumerable<ObjectId> VertexIds(AcadCurve c)
        {
            // Other curve types yield no vertices.
            if (c is Polyline3d p3) foreach (ObjectId id in p3) yield return id;
            else if (c is Polyline2d p2) foreach (ObjectId id in p2) yield return id;
        }

        // ---------------------------------------------------------------- оси

        /// <summary>
        /// Полоска вдоль трассы или произвольного пути. Для Alignment используется реальная геометрия
        /// Civil-трассы и реальный пикетаж, иначе — пикетаж по длине кривой.
        /// </summary>
        public static AxisInfo ReadAxis(Transaction tr, ObjectId id, Vec2 origin)
        {
            var obj = tr.GetObject(id, OpenMode.ForRead);

            // For an alignment, Start and End are its real stations. Map clamps the station to
            // that range and asks the alignment for the point at the given offset.
            if (obj is Alignment al)
            {
                return new AxisInfo
                {
                    Name = al.Name,
                    Start = al.StartingStation,
                    End = al.EndingStation,
                    Map = (s, off) =>
                    {
                        double x = 0.0, y = 0.0;
                        // The alignment is read through the object opened by tr, so Map is called
                        // while that transaction is still open.
                        al.PointLocation(Clamp(s, al.StartingStation, al.EndingStation), off, ref x, ref y);
                        return new Vec2(x - origin.X, y - origin.Y);
                    },
                    Label = FormatStation,
                };
            }

            if (obj is AcadCurve c)
            {
                // For any other curve, stations are distances along it, from 0 to its length.
                double len = c.GetDistanceAtParameter(c.EndParam);
                return new AxisInfo
                {
                    Name = LocalizedType(c),
                    Start = 0.0,
                    End = len,
                    Map = (s, off) =>
                    {
                        double ss = Clamp(s, 0.0, len);
                        var p = c.GetPointAtDist(ss);
                        var d = c.GetFirstDerivative(c.GetParameterAtDistance(ss));
                        var t = new Vec2(d.X, d.Y).Normalized();
                        // The tangent turned clockwise, so a positive offset moves the point to
                        // the right of the travel direction.
                        var n = new Vec2(t.Y, -t.X);
                        return new Vec2(p.X - origin.X, p.Y - origin.Y) + n * off;
                    },
                    Label = FormatStation,
                };
            }

            throw new InvalidOperationException(
                "Ось должна быть трассой Civil 3D или кривой (полилиния, дуга, сплайн).");
        }

        /// <summary>
        /// Assumes a ≤ b.
        /// </summary>
        private static double Clamp(double v, double a, double b) => v < a ? a : (v > b ? b : v);

        /// <summary>Пикет вида ПК12+34,56 из пикетажа.</summary>
        public static string FormatStation(double station)
        {
            // The 1e-9 keeps values such as 1200 computed as 1199.9999999999 in ПК12. Example:
            // 1234.56 gives pk = 12 and rest = 34.56, which prints as ПК12+34,56.
            int pk = (int)Math.Floor(station / 100.0 + 1e-9);
            double rest = station - pk * 100.0;
            // The epsilon above can leave a tiny negative remainder, which is clamped to 0.
            if (rest < 0) rest = 0;
            // The remainder is rounded as it is shown, so 1199.996 gives ПК12+00,00, not ПК11+100,00.
            rest = Math.Round(rest, 2, MidpointRounding.AwayFromZero);
            if (rest >= 100) { pk++; rest -= 100; }
            return "ПК" + pk.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                   "+" + rest.ToString("00.00", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
        }

        /// <summary>
        /// The result of ReadAxis. Map takes (station, offset) and returns a point in the local
        /// frame. Start and End bound the stations, and Label formats a station.
        /// </summary>
        public sealed class AxisInfo
        {
            public Func<double, double, Vec2> Map;
            public double Start, End;
            public Func<double, string> Label;
            public string Name;
        }
    }
}
