/*
 * Value type holding a material's rendering settings: shader and texture IDs, four colors stored
 * as Point3D triples, and scalar factors.
 */
using System.Windows;
using System.Windows.Media.Media3D;

namespace Common
{
    public struct MaterialData
    {
        public int VertexShaderID;
        public int PixelShaderID;
        /// <summary>
        /// Each color is kept as three components in a Point3D.
        /// </summary>
        public Point3D AmbientColor;
        public Point3D DiffuseColor;
        public Point3D SpecularColor;
        public Point3D EmissiveColor;
        public float TransparencyFactor;
        public float Shininess;
        public float ReflectionFactor;
        public int DiffuseTextureID;
    }
}
