using System;
using System.Threading;
using System.Windows.Threading;
using AcadRibbon;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace AcadMcp.Tests
{
    /// <summary>
    /// What AutoCAD does before the plug-in's work runs, once per test run: open drawings, and a main
    /// thread whose dispatcher the plug-in captures.
    /// </summary>
    internal static class AutoCadSession
    {
        public static readonly string[] DrawingNames =
        {
            "/a/plano1.dwg", "plano1.dwg", "/c/plano2.dwg.dwg", "/d/plano2.dwg",
            "/e/plano3.dwg", "/f/plano30.dwg", "/g/el_unico.dwg",
        };

        private static readonly Lazy<Thread> s_mainThread = new Lazy<Thread>(Start);

        public static Thread MainThread => s_mainThread.Value;

        private static Thread Start()
        {
            foreach (string name in DrawingNames)
                Application.DocumentManager.Add(name);
            var captured = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                // Capture logs through the string table, which is not in this source; the capture
                // itself is made before that.
                try { CommandDispatcher.CaptureDispatcher(); } catch (NullReferenceException) { }
                captured.Set();
                Dispatcher.Run();
            }) { IsBackground = true, Name = "AutoCAD main" };
            thread.Start();
            captured.Wait();
            return thread;
        }
    }
}
