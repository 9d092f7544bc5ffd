// Stand-in for the ZENTANOR scene converter (ZENTANOR.Converter.exe, bundled with Interactive 3D PDF and not had
// here), written from its one caller, ThreeDPdfCommand: "converter scene-file stream-file". It reads the
// BRIVOTO3D001 scene (per mesh: name, colour, millimetre vertices, triangles) and writes the 3D stream in the
// plainest form, Wavefront OBJ text: "o name" per mesh, "v x y z r g b" per vertex (the mesh's colour; OBJ has no
// alpha), "f a b c" per triangle (numbered from 1 across the file). Any other file is refused: exit code 1,
// nothing written.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZENTANOR.Converter
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            StringBuilder obj = new StringBuilder();
            using (BinaryReader reader = new BinaryReader(File.OpenRead(args[0]), Encoding.UTF8))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(12)) != "BRIVOTO3D001")
                {
                    Console.Error.WriteLine(args[0] + " is not a BRIVOTO3D001 scene.");
                    return 1;
                }

                long first = 1;
                for (uint meshes = reader.ReadUInt32(); meshes > 0; meshes--)
                {
                    obj.Append("o ").Append(Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()))).Append('\n');
                    string color = Join(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
                    reader.ReadDouble();
                    uint vertices = reader.ReadUInt32(), triangles = reader.ReadUInt32();
                    for (uint v = 0; v < vertices; v++)
                        obj.Append("v ").Append(Join(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble())).Append(' ').Append(color).Append('\n');
                    for (uint t = 0; t < triangles; t++)
                        obj.Append("f ").Append(Join(first + reader.ReadUInt32(), first + reader.ReadUInt32(), first + reader.ReadUInt32())).Append('\n');
                    first += vertices;
                }
            }

            File.WriteAllText(args[1], obj.ToString());
            return 0;
        }

        private static string Join(params double[] values)
            => string.Join(" ", Array.ConvertAll(values, v => v.ToString(CultureInfo.InvariantCulture)));
    }
}
