/*
 * Value type for one mesh vertex: its position, its normal and its two-dimensional texture
 * coordinate.
 */
using System.Windows;
using System.Windows.Media.Media3D;

namespace Common
{
    public struct Vertex
    {
        public Point3D Position;
        public Vector3D Normal;
        public Point TextureCoordinate;
    }
}
