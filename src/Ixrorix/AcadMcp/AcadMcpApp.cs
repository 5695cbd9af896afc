/*
 * This is the AutoCAD extension entry point. On load it captures the dispatcher, logs license
 * state, ensures an access token, starts the API server on port 8767 and installs the ribbon. On
 * unload it stops the server and removes the ribbon. Each stage has its own try block, so a
 * failure is logged and does not block the next stage.
 */
using System;
using AcadRibbon;
using App.Licensing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using StringTables;

namespace Ixrorix.AcadMcp
{
    public class AcadMcpApp : IExtensionApplication
    {
        private ApiServer _server;

        public void Initialize()
        {
            DiagnosticLog.LogInfo(StringTable.Text335());
            // AutoCAD calls Initialize on its main thread, so capturing here gives
            // CommandDispatcher that thread.
            CommandDispatcher.CaptureDispatcher();
            DiagnosticLog.LogInfo(StringTable.Text336() + License.State.Replace(StringTable.Text337(), StringTable.Text338()) + StringTable.Text327());
            try
            {
                // If this throws, _server stays null and Terminate's null-conditional skips Stop.
                AccessTokenGuard.EnsureToken();
                _server = new ApiServer(8767);
                _server.Start();
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(StringTable.Text339());
                DiagnosticLog.LogInfo(StringTable.Text340());
            }
            catch (System.Exception ex)
            {
                DiagnosticLog.LogError(StringTable.Text341(), ex);
            }
            try { RibbonIntegration.Install(); }
            catch (System.Exception ex) { DiagnosticLog.LogError(StringTable.Text342(), ex); }
        }

        public void Terminate()
        {
            try
            {
                _server?.Stop();
                DiagnosticLog.LogInfo(StringTable.Text343());
            }
            catch (System.Exception ex)
            {
                DiagnosticLog.LogError(StringTable.Text344(), ex);
            }
            try { RibbonIntegration.Uninstall(); }
            catch (System.Exception ex) { DiagnosticLog.LogError(StringTable.Text345(), ex); }
        }
    }
}
