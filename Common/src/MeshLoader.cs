using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media.Media3D;

namespace Common
{
	public class IndexBuffer
	{
		public List<int> Indices { get; private set; }

		public IndexBuffer()
		{
			Indices = new List<int>();
		}
	}

	/// <summary>
	/// A loaded mesh: shared vertices, and one index buffer and material per part.
	/// </summary>
	public class Mesh
	{
		public List<Vertex> Vertices { get; private set; }
		public List<IndexBuffer> IndexBuffers { get; private set; }
		public List<MaterialData> MaterialData { get; private set; }

		public Mesh()
		{
			Vertices = new List<Vertex>();
			IndexBuffers = new List<IndexBuffer>();
			MaterialData = new List<MaterialData>();
		}
	}

	/// <summary>
	/// Reads a little-endian binary mesh: an int vertex count and the vertices (position, normal,
	/// texture coordinate, as doubles); an int part count; for each part an int index count and its
	/// int indices, then its MaterialData in field order.
	/// </summary>
	public static class MeshLoader
	{
		public static Mesh LoadMesh(string path)
		{
			var mesh = new Mesh();

			using (var reader = new BinaryReader(File.OpenRead(path)))
			{
				int vertexCount = reader.ReadInt32();
				for (int i = 0; i < vertexCount; i++)
				{
					mesh.Vertices.Add(new Vertex
					{
						Position = new Point3D(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()),
						Normal = new Vector3D(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()),
						TextureCoordinate = new Point(reader.ReadDouble(), reader.ReadDouble())
					});
				}

				int partCount = reader.ReadInt32();
				for (int i = 0; i < partCount; i++)
				{
					var indexBuffer = new IndexBuffer();
					int indexCount = reader.ReadInt32();
					for (int j = 0; j < indexCount; j++)
					{
						indexBuffer.Indices.Add(reader.ReadInt32());
					}
					mesh.IndexBuffers.Add(indexBuffer);

					mesh.MaterialData.Add(new MaterialData
					{
						VertexShaderID = reader.ReadInt32(),
						PixelShaderID = reader.ReadInt32(),
						AmbientColor = ReadColor(reader),
						DiffuseColor = ReadColor(reader),
						SpecularColor = ReadColor(reader),
						EmissiveColor = ReadColor(reader),
						TransparencyFactor = reader.ReadSingle(),
						Shininess = reader.ReadSingle(),
						ReflectionFactor = reader.ReadSingle(),
						DiffuseTextureID = reader.ReadInt32()
					});
				}
			}

			return mesh;
		}

		private static Point3D ReadColor(BinaryReader reader)
		{
			return new Point3D(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
		}
	}
}
