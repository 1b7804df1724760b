using System;
using System.IO;
using X3g.Plugin;
using Xunit;

namespace Acoustics.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void WithoutLicenceNoActionIsRegisteredAndNothingIsExported()
        {
            var plugin = new PluginMain();
            Assert.False(plugin.X3gInitialize(AppContext.BaseDirectory));
            Assert.Empty(X3gActions.RegisteredActions);

            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "room.csv");
            var square = new[] { new GeVec3f(0, 0, 0), new GeVec3f(4, 0, 0), new GeVec3f(4, 4, 0), new GeVec3f(0, 4, 0) };
            string room = RoomData.Hex(file, 2.5f, 40f, square,
                ("Floor", "Parquet", new[] { square[0], square[1], square[2] }));

            string output = ConsoleOutput.Of(() => plugin.X3gAction("x3g::brametra::acoustics::AcousticsExport", room));

            // Exactly one line is expected, so nothing else is printed.
            Assert.Equal("No license for this action." + Environment.NewLine, output);
            Assert.False(File.Exists(file));
        }
    }
}
