/*
 * Checks that work sent through ApiServer's private static RunOnDocument runs with the layout and
 * document requested on the calling thread. The method is reached by reflection.
 */
using System;
using System.Reflection;
using AcadRibbon;
using App.Licensing;
using Xunit;

namespace AcadMcp.Tests
{
    [Collection("AutoCAD")]
    public class ApiServerTests
    {
        public ApiServerTests()
        {
            // Reading MainThread opens the session's drawings and starts its main thread the first
            // time any test does so.
            _ = AutoCadSession.MainThread;
        }

        [Fact]
        public void DispatchedWorkSeesTheLayoutAndDocumentThatTheRequestAsksFor()
        {
            var runOnDocument = typeof(ApiServer).GetMethod("RunOnDocument", BindingFlags.NonPublic | BindingFlags.Static);
            Func<object> callback = () => LayoutResolver.Requested + "|" + DocumentResolver.Current.Name;
            LayoutResolver.SetRequested("Layout1");
            DocumentResolver.SetRequested("el_unico");
            try
            {
                // No command wraps the work (runCommand false): its name is a hidden string.
                object result = runOnDocument.Invoke(null, new object[] { callback, false, false });

                // "el_unico" resolves to "/g/el_unico.dwg", the only opened drawing whose name
                // contains it.
                Assert.Equal("Layout1|/g/el_unico.dwg", result);
            }
            finally
            {
                // This clears the requested layout and document so that they do not carry over
                // into later tests in the collection.
                DocumentScope.Clear();
            }
        }
    }
}
