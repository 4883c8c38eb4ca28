/*
 * Builds the calculation region as polygons: the merged user outlines minus the merged holes,
 * optionally clipped to where both surfaces' boundary regions overlap. Without any usable outline,
 * the surface overlap itself becomes the region. Shapes with fewer than three points are dropped.
 */
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using Obbeto.Core.Geometry;
using Obbeto.Core.Surfaces;
namespace Obbeto.Core.Calculation {
 public static class DomainBuilder {
  public static PathsD Build(IEnumerable<IReadOnlyList<Vec2>> outers, IEnumerable<IReadOnlyList<Vec2>> holes, Tin existing, Tin proposed, bool clipToSurfaces = true) {
   var outlines = outers?.Where(p=>p!=null&&p.Count>=3).ToList()??new List<IReadOnlyList<Vec2>>();
   PathsD overlap=null;
   // The overlap is needed when clipping is on, and also as the fallback region when no outline
   // survives filtering, even if clipping is off.
   if(clipToSurfaces||outlines.Count==0)overlap=SurfaceOverlap(existing,proposed);
   var dom = outlines.Count>0?Clip.Union(Clip.ToPaths(outlines,true),FillRule.NonZero):overlap;
   var hs=holes!=null?holes.Where(h=>h!=null&&h.Count>=3).ToList():null;
   if(hs!=null&&hs.Count>0)dom=Clip.Difference(dom,Clip.Union(Clip.ToPaths(hs,true),FillRule.NonZero));
   if(clipToSurfaces&&outlines.Count>0)dom=Clip.Intersect(dom,overlap);
   return dom??new PathsD();
  }
  public static PathsD SurfaceOverlap(Tin a, Tin b)=>Clip.Intersect(SurfaceRegion(a),SurfaceRegion(b));
  public static PathsD SurfaceRegion(Tin tin) => Clip.Union(Clip.ToPaths(tin.BoundaryLoops(),false),FillRule.NonZero);
 }
}
