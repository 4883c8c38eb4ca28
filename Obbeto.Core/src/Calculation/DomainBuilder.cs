using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using Obbeto.Core.Geometry;
using Obbeto.Core.Surfaces;
namespace Obbeto.Core.Calculation {
 public static class DomainBuilder {
  public static PathsD Build(IEnumerable<IReadOnlyList<Vec2>> outers, IEnumerable<IReadOnlyList<Vec2>> holes, Tin existing, Tin proposed, bool clipToSurfaces = true) {
   // Null outlines and outlines with fewer than three points are ignored.
   var o = outers?.Where(p=>p!=null&&p.Count>=3).ToList()??new List<IReadOnlyList<Vec2>>();
   PathsD sub=null;
   // With no usable outline, the surface overlap becomes the domain even when clipping is off.
   if(clipToSurfaces||o.Count==0)sub=SurfaceOverlap(existing,proposed);
   var dom = o.Count>0?Clip.Union(Clip.ToPaths(o,true),FillRule.NonZero):sub;
   var hs=holes!=null?holes.Where(h=>h!=null&&h.Count>=3).ToList():null;
   if(hs!=null&&hs.Count>0)dom=Clip.Difference(dom,Clip.Union(Clip.ToPaths(hs,true),FillRule.NonZero));
   // This step is skipped without outlines, because the domain already is the overlap.
   if(clipToSurfaces&&o.Count>0)dom=Clip.Intersect(dom,sub);
   return dom??new PathsD();
  }
  public static PathsD SurfaceOverlap(Tin a, Tin b){var A=SurfaceRegion(a);var B=SurfaceRegion(b);return Clip.Intersect(A,B);}
  public static PathsD SurfaceRegion(Tin tin) => Clip.Union(Clip.ToPaths(tin.BoundaryLoops(),false),FillRule.NonZero);
 }
}
