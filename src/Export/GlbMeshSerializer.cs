/*
 * Combines a set of Rhino meshes into one in-memory binary glTF byte array. Valid meshes are
 * appended into one mesh, which is triangulated, given vertex normals and compacted. Its
 * positions, normals and triangle indices are then written back to back into one binary buffer. A
 * JSON header is built from the same counts and byte offsets, and both parts are wrapped in the
 * GLB header and chunk framing. The counts and offsets in the JSON must stay in step with the
 * buffer, or readers will misread it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Rhino.Geometry;

namespace BelviRel.Grasshopper.Plugin.Export
{
    /// <summary>
    /// Builds a binary glTF 2.0 (.glb) payload in-process from Rhino.Geometry.Mesh objects.
    /// No file I/O, no external dependencies required.
    /// </summary>
    public static class GlbMeshSerializer
    {
        /// <summary>
        /// Null and invalid meshes are skipped. If nothing with vertices remains, an
        /// InvalidOperationException is thrown instead of an empty file being produced. A null
        /// defaultColor gives a light grey material.
        /// </summary>
        public static byte[] Serialize(IEnumerable<Mesh> meshes, Color? defaultColor = null)
        {
            // Merge all meshes into a single combined mesh
            Mesh combined = new Mesh();
            foreach (var m in meshes)
            {
                if (m != null && m.IsValid)
                    combined.Append(m);
            }

            if (combined.Vertices.Count == 0)
                throw new InvalidOperationException("No valid mesh geometry to serialize.");

            // Ensure triangles (GLB only supports triangles)
            combined.Faces.ConvertQuadsToTriangles();
            combined.Normals.ComputeNormals();
            combined.Compact();

            // Counts are read only after triangulation and compaction, because the buffer sizes,
            // accessor counts and write loops below all depend on them.
            int vertexCount  = combined.Vertices.Count;
            int triangleCount = combined.Faces.Count;
            // Every face is a triangle by now, so each one adds 3 indices; for example, 10 quads
            // become 20 triangles and 60 indices.
            int indexCount    = triangleCount * 3;

            // Compute bounding box for POSITION accessor min/max (required by spec)
            var bbox = combined.GetBoundingBox(accurate: true);

            // Buffer layout
            int positionByteLength = vertexCount * 3 * 4; // VEC3 float32
            // Each value takes 4 bytes. So 100 vertices give 1,200 bytes of positions and 1,200
            // bytes of normals, and 60 indices give 240 bytes.
            int normalByteLength   = vertexCount * 3 * 4; // VEC3 float32
            int indexByteLength    = indexCount * 4;       // UINT32

            int positionByteOffset = 0;
            int normalByteOffset   = positionByteLength;
            // Sections follow one another as positions, normals, indices. In the example above,
            // normals start at byte 1,200, indices start at byte 2,400 and the buffer is 2,640
            // bytes long.
            int indexByteOffset    = normalByteOffset + normalByteLength;
            int bufferLength       = indexByteOffset + indexByteLength;

            // Pad to 4-byte alignment
            int bufferPadding = (4 - (bufferLength % 4)) % 4;
            // Every section length is a multiple of 4, so with this layout the padding always
            // computes to 0.
            bufferLength += bufferPadding;

            byte[] bufferData = new byte[bufferLength];

            using (var ms = new MemoryStream(bufferData))
            using (var bw = new BinaryWriter(ms))
            {
                // Positions (with Y/Z swap for glTF right-handed Y-up)
                for (int i = 0; i < vertexCount; i++)
                {
                    // A Rhino vertex (x, y, z) is stored as (x, z, -y), which turns Rhino's Z-up
                    // axis into glTF's Y-up axis; for example, (1, 2, 3) is stored as (1, 3, -2).
                    var v = combined.Vertices[i];
                    bw.Write((float)v.X);
                    bw.Write((float)v.Z);
                    bw.Write((float)(-v.Y));
                }

                // Normals (with Y/Z swap)
                for (int i = 0; i < vertexCount; i++)
                {
                    var n = combined.Normals[i];
                    bw.Write((float)n.X);
                    bw.Write((float)n.Z);
                    bw.Write((float)(-n.Y));
                }

                // Indices
                for (int f = 0; f < triangleCount; f++)
                {
                    var face = combined.Faces[f];
                    bw.Write((uint)face.A);
                    bw.Write((uint)face.B);
                    bw.Write((uint)face.C);
                }
            }

            // Bounding box values (glTF right-handed Y-up: swap Y/Z, negate new Z)
            float minX = (float)bbox.Min.X;
            // The new Z is the negated Rhino Y, so its minimum and maximum trade places: a Rhino Y
            // range of 2 to 5 becomes a Z range of -5 to -2.
            float minY = (float)bbox.Min.Z;
            float minZ = (float)(-bbox.Max.Y);
            float maxX = (float)bbox.Max.X;
            float maxY = (float)bbox.Max.Z;
            float maxZ = (float)(-bbox.Min.Y);

            // Default color
            var color = defaultColor ?? Color.FromArgb(220, 220, 220);
            // Channels are scaled from 0–255 to 0–1, so the default 220 appears as 0.863 after F3
            // formatting.
            float r = color.R / 255f, g = color.G / 255f, b = color.B / 255f;

            // Build glTF JSON
            string json = FormattableString.Invariant($@"{{
  ""asset"": {{ ""version"": ""2.0"", ""generator"": ""BelviRel-Grasshopper"" }},
  ""scene"": 0,
  ""scenes"": [{{ ""nodes"": [0] }}],
  ""nodes"": [{{ ""mesh"": 0 }}],
  ""materials"": [
    {{
      ""name"": ""SeldenexDefault"",
      ""pbrMetallicRoughness"": {{
        ""baseColorFactor"": [{r:F3}, {g:F3}, {b:F3}, 1.0],
        ""metallicFactor"": 0.1,
        ""roughnessFactor"": 0.7
      }}
    }}
  ],
  ""meshes"": [
    {{
      ""primitives"": [
        {{
          ""attributes"": {{
            ""POSITION"": 0,
            ""NORMAL"": 1
          }},
          ""indices"": 2,
          ""material"": 0
        }}
      ]
    }}
  ],
  ""accessors"": [
    {{
      ""bufferView"": 0,
      ""componentType"": 5126,
      ""count"": {vertexCount},
      ""type"": ""VEC3"",
      ""max"": [{maxX:F4}, {maxY:F4}, {maxZ:F4}],
      ""min"": [{minX:F4}, {minY:F4}, {minZ:F4}]
    }},
    {{
      ""bufferView"": 1,
      ""componentType"": 5126,
      ""count"": {vertexCount},
      ""type"": ""VEC3""
    }},
    {{
      ""bufferView"": 2,
      ""componentType"": 5125,
      ""count"": {indexCount},
      ""type"": ""SCALAR""
    }}
  ],
  ""bufferViews"": [
    {{
      ""buffer"": 0,
      ""byteOffset"": {positionByteOffset},
      ""byteLength"": {positionByteLength},
      ""target"": 34962
    }},
    {{
      ""buffer"": 0,
      ""byteOffset"": {normalByteOffset},
      ""byteLength"": {normalByteLength},
      ""target"": 34962
    }},
    {{
      ""buffer"": 0,
      ""byteOffset"": {indexByteOffset},
      ""byteLength"": {indexByteLength},
      ""target"": 34963
    }}
  ],
  ""buffers"": [
    {{
      ""byteLength"": {bufferLength}
    }}
  ]
}}");

            // Invariant formatting writes every number with a dot as the decimal separator,
            // whatever the machine's culture. Accessors 0, 1 and 2 serve POSITION, NORMAL and the
            // indices, and each points at the buffer view with the same index.
            byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
            // Pad JSON to 4-byte alignment with space chars (required by GLB spec)
            int jsonPadding = (4 - (jsonBytes.Length % 4)) % 4;

            // GLB layout: 12-byte header + JSON chunk + BIN chunk
            int jsonChunkPayloadLength = jsonBytes.Length + jsonPadding;
            // The total is the 12-byte header, an 8-byte length-and-type header for each chunk,
            // and both payloads. For a 1,021-byte JSON the padding is 3, so with a 2,640-byte
            // buffer the file is 12 + 8 + 1,024 + 8 + 2,640 = 3,692 bytes.
            int totalLength = 12 + 8 + jsonChunkPayloadLength + 8 + bufferLength;

            byte[] glb = new byte[totalLength];
            using (var ms = new MemoryStream(glb))
            using (var bw = new BinaryWriter(ms))
            {
                // Header
                bw.Write(0x46546C67u); // magic "glTF"
                bw.Write((uint)2);     // version
                bw.Write((uint)totalLength);

                // JSON chunk
                bw.Write((uint)jsonChunkPayloadLength);
                bw.Write(0x4E4F534Au); // "JSON"
                bw.Write(jsonBytes);
                // Spaces are used rather than zero bytes so that the padded chunk still reads as
                // valid JSON text.
                for (int p = 0; p < jsonPadding; p++) bw.Write((byte)0x20); // pad with space

                // BIN chunk
                bw.Write((uint)bufferLength);
                bw.Write(0x004E4942u); // "BIN\0"
                bw.Write(bufferData);
            }

            return glb;
        }
    }
}
