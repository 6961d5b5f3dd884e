/*
 * Checks the binary glTF (GLB) that GlbMeshSerializer builds from Rhino meshes. A hand-made quad
 * and a meshed 1×2×3 box go in, and the test reads back the 12-byte header, the JSON chunk and the
 * BIN chunk by their standard offsets. It compares the accessor counts and bounds with values
 * computed from the input meshes, and reads the first stored position to confirm the Z-up to Y-up
 * conversion.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using BelviRel.Grasshopper.Plugin.Export;
using Rhino.Geometry;
using Xunit;

namespace BelviRel.Grasshopper.Tests
{
    public class GlbMeshSerializerTests
    {
        [Fact]
        public void Serialize_MeshAndBoxBrep_GivesFramedGlbWithYUpPositions()
        {
            var quad = new Mesh();
            // This vertex is off the box's corners, so its converted position at the start of the
            // buffer can be told apart. It turns (x, y, z) into (x, z, -y), so (1, 0.5, 0) is
            // stored as (1, 0, -0.5).
            quad.Vertices.Add(1, 0.5, 0);
            quad.Vertices.Add(1, 1, 0);
            quad.Vertices.Add(0, 1, 0);
            quad.Vertices.Add(0, 0, 0);
            quad.Faces.AddFace(0, 1, 2, 3);
            var box = Brep.CreateFromBox(new BoundingBox(0, 0, 0, 1, 2, 3));
            // The quad comes first, so its vertex 0 should be the first position in the BIN chunk.
            var meshes = new[] { quad }.Concat(Mesh.CreateFromBrep(box, MeshingParameters.FastRenderMesh)).ToList();
            int vertices = meshes.Sum(m => m.Vertices.Count);
            // Each quad face becomes two triangles; for example the single quad alone adds 2
            // triangles and 6 indices.
            int triangles = meshes.Sum(m => m.Faces.Count(f => f.IsQuad) * 2 + m.Faces.Count(f => f.IsTriangle));

            byte[] glb = GlbMeshSerializer.Serialize(meshes);

            // Header: magic, version 2, then the total file length, which must equal the array
            // length.
            Assert.Equal(0x46546C67u, BitConverter.ToUInt32(glb, 0));
            Assert.Equal(2u, BitConverter.ToUInt32(glb, 4));
            Assert.Equal((uint)glb.Length, BitConverter.ToUInt32(glb, 8));
            // The JSON chunk starts at byte 12 with its length and type, and its data starts at
            // byte 20.
            int jsonLength = (int)BitConverter.ToUInt32(glb, 12);
            Assert.Equal(0x4E4F534Au, BitConverter.ToUInt32(glb, 16));
            // The BIN chunk header follows the JSON data directly, so its offset is 20 plus the
            // JSON length.
            int binStart = 20 + jsonLength;
            int binLength = (int)BitConverter.ToUInt32(glb, binStart);
            Assert.Equal(0x004E4942u, BitConverter.ToUInt32(glb, binStart + 4));
            // The BIN chunk must end exactly at the end of the file.
            Assert.Equal(glb.Length, binStart + 8 + binLength);

            var json = JsonDocument.Parse(Encoding.UTF8.GetString(glb, 20, jsonLength)).RootElement;
            var accessors = json.GetProperty("accessors");
            // The first two accessors both hold one entry per vertex, and the third holds three
            // indices per triangle.
            Assert.Equal(vertices, accessors[0].GetProperty("count").GetInt32());
            Assert.Equal(vertices, accessors[1].GetProperty("count").GetInt32());
            Assert.Equal(triangles * 3, accessors[2].GetProperty("count").GetInt32());
            Assert.Equal(binLength, json.GetProperty("buffers")[0].GetProperty("byteLength").GetInt32());
            // The box spans y 0..2 and z 0..3, so after (x, z, -y) the bounds become x 0..1, y
            // 0..3 and z -2..0, giving min (0, 0, -2) and max (1, 3, 0).
            Assert.Equal(new[] { 0.0, 0.0, -2.0 }, accessors[0].GetProperty("min").EnumerateArray().Select(e => e.GetDouble()));
            Assert.Equal(new[] { 1.0, 3.0, 0.0 }, accessors[0].GetProperty("max").EnumerateArray().Select(e => e.GetDouble()));
            int bin = binStart + 8;
            // The first three floats of the buffer are the converted quad vertex (1, 0, -0.5).
            Assert.Equal(new[] { 1f, 0f, -0.5f }, new[] { 0, 4, 8 }.Select(o => BitConverter.ToSingle(glb, bin + o)));
        }
    }
}
