using System;
using System.IO;
using System.Text;
using X3g.Plugin;
using Xunit;

// The tests fill the stand-in's shared host state and redirect the console, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Acoustics.Tests
{
    /// <summary>Writes a room as the host's collect program does: file name, ceiling height, volume,
    /// outline vertices, then surfaces with category, material and triangles.</summary>
    public static class RoomData
    {
        public static string Hex(string file, float ceilingHeight, float volume, GeVec3f[] outline,
            params (string category, string material, GeVec3f[] triangles)[] surfaces)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            WriteString(writer, file);
            writer.Write(ceilingHeight);
            writer.Write(volume);
            writer.Write(outline.Length);
            foreach (var vertex in outline) WriteVec(writer, vertex);
            writer.Write(surfaces.Length);
            foreach (var surface in surfaces)
            {
                WriteString(writer, surface.category);
                WriteString(writer, surface.material);
                writer.Write(surface.triangles.Length / 3);
                foreach (var vertex in surface.triangles) WriteVec(writer, vertex);
            }
            return Convert.ToHexString(stream.ToArray());
        }

        private static void WriteString(BinaryWriter writer, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static void WriteVec(BinaryWriter writer, GeVec3f vertex)
        {
            writer.Write(vertex.x);
            writer.Write(vertex.y);
            writer.Write(vertex.z);
        }
    }
}
