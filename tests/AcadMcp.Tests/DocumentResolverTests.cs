using App.Licensing;
using AcadRibbon;
using Xunit;

namespace AcadMcp.Tests
{
    [Collection("AutoCAD")]
    public class DocumentResolverTests
    {
        public DocumentResolverTests()
        {
            _ = AutoCadSession.MainThread;
        }

        [Theory]
        // Full path before file name: "/a/plano1.dwg" has the file name, "plano1.dwg" is the full name.
        [InlineData("PLANO1.dwg", "plano1.dwg")]
        // File name before name without extension: "/c/plano2.dwg.dwg" has that name without extension.
        [InlineData("plano2.dwg", "/d/plano2.dwg")]
        // Name without extension before a partial match, though "plano30.dwg" contains it too.
        [InlineData("plano3", "/e/plano3.dwg")]
        // A single partial match of the file name.
        [InlineData("unico", "/g/el_unico.dwg")]
        public void FindDocumentTakesTheFirstMatchInItsOrder(string reference, string expected)
        {
            var document = DocumentResolver.FindDocument(reference, out bool wasAmbiguous);

            Assert.Equal(expected, document?.Name);
            Assert.False(wasAmbiguous);
        }

        [Theory]
        [InlineData("plano", true)]
        [InlineData("a/plano", false)]
        public void FindDocumentReturnsNoDocumentForSeveralOrNoPartialMatches(string reference, bool ambiguous)
        {
            var document = DocumentResolver.FindDocument(reference, out bool wasAmbiguous);

            Assert.Null(document);
            Assert.Equal(ambiguous, wasAmbiguous);
        }

        [Fact]
        public void DocumentScopeRestoreGivesTheThreadBackItsRequestedLayoutAndDocument()
        {
            LayoutResolver.SetRequested(" Layout1 ");
            DocumentResolver.SetRequested("plano2.dwg");
            var scope = DocumentScope.Capture();
            DocumentScope.Clear();
            DocumentResolver.SetRequested("plano3");

            scope.Restore();

            Assert.Equal("Layout1", LayoutResolver.Requested);
            Assert.Equal("plano2.dwg", DocumentResolver.Requested);
            Assert.Equal("/d/plano2.dwg", DocumentResolver.Current.Name);
            DocumentScope.Clear();
        }
    }
}
