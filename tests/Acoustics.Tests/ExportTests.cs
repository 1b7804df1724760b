using System;
using System.IO;
using System.Reflection;
using X3g.Plugin;
using Xunit;

namespace Acoustics.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// Room data is not scaled by the document unit: in a centimetre document this square gives
        /// a 16 m² floor.
        /// </summary>
        private static readonly GeVec3f[] Square =
            { new GeVec3f(0, 0, 0), new GeVec3f(4, 0, 0), new GeVec3f(4, 4, 0), new GeVec3f(0, 4, 0) };

        /// <summary>
        /// A null argument invokes a parameterless method, such as GetUnitScale.
        /// </summary>
        private static object CallPrivate(PluginMain plugin, string name, object argument)
        {
            MethodInfo method = typeof(PluginMain).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance);
            return method.Invoke(plugin, argument == null ? null : new[] { argument });
        }

        private static void NewDocument(LengthUnit unit)
        {
            Document.DocumentLengthUnit = unit;
            Document.Layers = new LayerTable();
            Document.Summary = new DocumentSummary();
            Document.Materials = new MaterialTable();
            Geometry.Meshes.Clear();
            X3gArticles.ProjectSettings = null;
        }

        [Fact]
        public void ExportWritesRoomSurfacesAndFurnitureInsideTheRoom()
        {
            NewDocument(LengthUnit.LU_CENTIMETER);
            Document.Layers.Names.AddRange(new[] { "0", "72_Furniture_Acoustics", "72_BRAMETRA_ROOM5_ACOUSTICS_1" });
            Document.Summary.Title = "Office";
            Document.Summary.Author = "A. Planner";
            X3gArticles.ProjectSettings = new ProjectSettings { CustomerNumber = "K-1", CustomerCity = "Bern", ContactPhone = "+41 31 000" };

            // The Panel material's id fills the ID column, and only "Name" from its label reaches
            // the Label column. Of its seven bands, only the first six, up to 4000 Hz, are
            // expected, since DATA_COLUMNS has six pairs.
            var panel = new Material { Label = "::vendor::Path/To/Series:Name [id]", MatzId = "::vendor::Path/To/Series:Name [id]" };
            float[] frequencies = { 125, 250, 500, 1000, 2000, 4000, 8000 };
            float[] values = { 0.1f, 0.25f, 0.5f, 0.75f, 0.8f, 0.9f, 0.95f };
            for (int i = 0; i < 7; i++)
                panel.SoundAbsorption.Add(new SoundAbsorption { Frequency = frequencies[i], Value = values[i] });
            Document.Materials.ByName["Panel"] = panel;
            // With an empty label, the expected Label column shows the name "Parquet".
            var parquet = new Material { Label = "" };
            parquet.SoundAbsorption.Add(new SoundAbsorption { Frequency = 125, Value = 0.05f });
            Document.Materials.ByName["Parquet"] = parquet;

            // Centimetres: the first triangle lies inside the 4 m square and has 2 m² area.
            GeVec3f a = new GeVec3f(100, 100, 0), b = new GeVec3f(300, 100, 0), c = new GeVec3f(100, 300, 0);
            // In metres the first triangle is (1,1)-(3,1)-(1,3), with area 2. The second is the
            // same triangle rotated, and the third lies outside the room at 5–6 m. Only one
            // furniture row, with area 2, is expected.
            Geometry.Meshes.Add(new GeMesh
            {
                Layer = "72_Furniture_Acoustics", Material = "Panel",
                Vertices = new[] { a, b, c, b, c, a, new GeVec3f(500, 500, 0), new GeVec3f(600, 500, 0), new GeVec3f(500, 600, 0) }
            });
            // The expected file has no extra row for this room-layer mesh.
            Geometry.Meshes.Add(new GeMesh { Layer = "72_BRAMETRA_ROOM5_ACOUSTICS_1", Material = "Panel", Vertices = new[] { a, b, c } });

            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "room.csv");
            // The floor is two 8 m² triangles, 16 in all. The wall has base 4 and height 2.5, so
            // its area is 5. Concrete is absent from the material table, so its row has no label
            // or bands.
            string room = RoomData.Hex(file, 2.5f, 40f, Square,
                ("Floor", "Parquet", new[] { Square[0], Square[1], Square[2], Square[0], Square[2], Square[3] }),
                ("Wall", "Concrete", new[] { Square[0], Square[1], new GeVec3f(4, 0, 2.5f) }));

            var plugin = new PluginMain();
            CallPrivate(plugin, "AcousticsExport", CallPrivate(plugin, "HexStringToBytes", room));

            // Summary and customer fields left null here get no line.
            string expected = string.Join(Environment.NewLine,
                "VERSION;1",
                "",
                "PROJECT_INFO_BEGIN",
                "X3G_DOCUMENT_TITLE;\"Office\"",
                "X3G_DOCUMENT_AUTHOR;\"A. Planner\"",
                "X3G_CUSTOMER_NUMBER;\"K-1\"",
                "X3G_CUSTOMER_CITY;\"Bern\"",
                "X3G_CONTACT_PHONE;\"+41 31 000\"",
                "PROJECT_INFO_END",
                "",
                "DATA_BEGIN",
                "DATA_ROOM_VOLUME;40",
                "DATA_COLUMNS;Category;Name;ID;Label;Area;Freq1;Value1;Freq2;Value2;Freq3;Value3;Freq4;Value4;Freq5;Value5;Freq6;Value6",
                "DATA_ROW_1;\"Floor\";\"Parquet\";\"\";\"Parquet\";16;125;0.05;;;;;;;;;;",
                "DATA_ROW_2;\"Wall\";\"Concrete\";\"\";\"\";5;;;;;;;;;;;;",
                "DATA_ROW_3;\"Furniture\";\"Panel\";\"::vendor::Path/To/Series:Name [id]\";\"Name\";2;125;0.1;250;0.25;500;0.5;1000;0.75;2000;0.8;4000;0.9",
                "DATA_END",
                "");
            Assert.Equal(expected, File.ReadAllText(file));
        }

        [Fact]
        public void ExportTellsTheUserWhenTheFileCannotBeWritten()
        {
            NewDocument(LengthUnit.LU_METER);
            // The "missing" directory is never created, so the write must fail.
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "missing", "room.csv");
            var plugin = new PluginMain();

            string output = ConsoleOutput.Of(() =>
                CallPrivate(plugin, "AcousticsExport", CallPrivate(plugin, "HexStringToBytes", RoomData.Hex(file, 2.5f, 40f, Square))));

            // The failure is shown to the user rather than thrown, and no file is left behind.
            Assert.StartsWith("The acoustics file could not be written: ", output);
            Assert.False(File.Exists(file));
        }

        /// <summary>
        /// A document without a unit counts as metres.
        /// </summary>
        [Theory]
        [InlineData(LengthUnit.LU_NONE, 1.0)]
        [InlineData(LengthUnit.LU_MILLIMETER, 0.001)]
        [InlineData(LengthUnit.LU_CENTIMETER, 0.01)]
        [InlineData(LengthUnit.LU_METER, 1.0)]
        [InlineData(LengthUnit.LU_INCH, 0.0254)]
        [InlineData(LengthUnit.LU_FOOT, 0.3048)]
        public void UnitScaleConvertsToMetres(LengthUnit unit, double metres)
        {
            NewDocument(unit);
            Assert.Equal(metres, (float)CallPrivate(new PluginMain(), "GetUnitScale", null), 6);
        }
    }
}
