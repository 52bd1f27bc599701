// Stand-in for the polygon-geometry library's namespace: src/ only imports it, so it only has to exist.
namespace Il2CppAmanitaDesign.GeometryPolygons
{
    public static class GeometryPolygonsNamespace { }
}
