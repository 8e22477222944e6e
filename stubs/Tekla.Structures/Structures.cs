// Stand-in for Tekla Structures' Open API (namespaces Tekla.Structures and
// Tekla.Structures.Geometry3d): only the members that the plug-in calls. Not Tekla's code.
using System;

namespace Tekla.Structures
{
    /// <summary>Identifies a model object by its GUID.</summary>
    public class Identifier(Guid guid)
    {
        public Guid GUID { get; } = guid;
    }
}

namespace Tekla.Structures.Geometry3d
{
    /// <summary>A point in model coordinates (millimetres).</summary>
    public class Point(double x, double y, double z)
    {
        public double X { get; set; } = x;
        public double Y { get; set; } = y;
        public double Z { get; set; } = z;
    }
}
