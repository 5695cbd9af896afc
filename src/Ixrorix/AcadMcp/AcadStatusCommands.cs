/*
 * Prints the state of the API server and of the license to the command line of the active AutoCAD
 * document. The UCHUVASTATUS command delegates to the static ShowStatus. ShowStatus reads
 * ApiServer.Current and the static License properties, then writes a header, one server state, one
 * licensing line, an optional activations line and a closing message, in that order.
 */
using App.Licensing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcadRibbon;
using StringTables;

namespace Ixrorix.AcadMcp;

/// <summary>
/// Comandos de diagnóstico del plugin Ixrorix AutoCAD MCP.
/// Registrados como comandos de AutoCAD (UCHUVASTATUS).
/// </summary>
public class AcadStatusCommands
{
    /// <summary>
    /// Muestra el estado actual del servidor MCP y de la licencia.
    /// </summary>
    [CommandMethod("UCHUVASTATUS")]
    public void ShowStatusCommand()
    {
        ShowStatus();
    }
    
    /// <summary>
    /// Reads only static state, so it needs no instance of this class.
    /// </summary>
    public static void ShowStatus()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // With no active document there is no editor to write to, so nothing is printed.
        if (doc is null) return;

        var ed = doc.Editor;
        var server = ApiServer.Current;
        
        // Server state
        ed.WriteMessage(StringTable.GetString726());
        // There are three cases: no server object, a listening server whose port appears in two
        // messages, or a server that exists but is not listening.
        if (server is null)
        {
            ed.WriteMessage(StringTable.GetString727());
        }
        else if (server.IsListening)
        {
            ed.WriteMessage(StringTable.GetString728());
            ed.WriteMessage(string.Format(StringTable.GetString729(), server.Port));
            ed.WriteMessage(string.Format(StringTable.GetString730(), server.Port));
        }
        else
        {
            ed.WriteMessage(StringTable.GetString731());
            ed.WriteMessage(string.Format(StringTable.GetString732(), server.Port) + StringTable.GetString733());
        }

        // Licensing state
        ed.WriteMessage(License.IsActivated
            ? string.Format(StringTable.GetString736(), License.DaysSinceLastCheck ?? 0, License.OfflineGraceDays)
            : License.NeedsOnlineCheck
                ? string.Format(StringTable.GetString735(), License.OfflineGraceDays)
                : StringTable.GetString734());

        // The activations line is written only when ActivationsUsed has a value. A null count
        // skips it.
        if (License.ActivationsUsed is { } used)
            ed.WriteMessage(string.Format(StringTable.GetString737(), used, License.MaxActivations));

        ed.WriteMessage(StringTable.GetString738());
    }
}
