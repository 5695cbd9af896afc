/*
 * Creates a layer through DrawingTools.CreateLayer in the opened session. It checks that the
 * returned properties carry the name, color index and linetype passed in.
 */
using System.Collections.Generic;
using App.Licensing;
using Reports;
using Xunit;

namespace AcadMcp.Tests
{
    [Collection("AutoCAD")]
    public class DrawingToolsTests
    {
        public DrawingToolsTests()
        {
            _ = AutoCadSession.MainThread;
        }

        [Fact]
        public void CreateLayerAddsTheLayerAndReportsItsLinetype()
        {
            object result = DrawingTools.CreateLayer("Muros", 1, "Continuous");

            // Assert.IsType requires exactly this closed generic type and fails on a subtype.
            var layer = Assert.IsType<LayerProperties<bool, string, short, string, int, bool, List<string>>>(result);
            Assert.Equal("Muros", layer.name);
            Assert.Equal((short)1, layer.colorIndex);
            Assert.Equal("Continuous", layer.linetype);
        }
    }
}
