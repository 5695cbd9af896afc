/*
 * Lists the AutoCAD drawings open in the process and makes a drawing named by the caller the
 * visible active one, returning anonymous objects with either drawing details or a message. Both
 * methods use DocumentResolver for listing, matching and active checks, and activation runs on
 * CommandDispatcher before polling for the switch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using AcadRibbon;
using StringTables;

namespace App.Licensing
{
    internal static class DocumentInfoProvider
    {
        public static object ListDocuments()
        {
            List<Document> documents = DocumentResolver.AllDocuments();
            // With no drawings open, a message object is returned instead of a zero count.
            if (documents.Count == 0)
                return new { message = StringTable.Text244() };

            // The index is zero-based and follows the order AllDocuments returns.
            List<object> openDrawings = documents.Select((document, index) => new
            {
                index,
                fileName = Path.GetFileName(document.Name),
                fullPath = document.Name,
                isCurrentDocument = DocumentResolver.IsActiveDocument(document),
                isReadOnly = document.IsReadOnly
            } as object).ToList();
            return new { count = openDrawings.Count, drawings = openDrawings };
        }

        public static object ActivateDocument(string drawingReference)
        {
            if (string.IsNullOrWhiteSpace(drawingReference))
                return new { message = StringTable.Text249() };

            // Matching tries full path, then file name, then name without extension, then a
            // substring that only one file name contains.
            Document? document = DocumentResolver.FindDocument(drawingReference.Trim(), out bool wasAmbiguous);
            if (document is null)
            {
                // The file names of all open drawings are appended so the caller can pick a valid
                // reference.
                string openableFiles = string.Join(StringTable.Text245(), DocumentResolver.AllDocuments().Select(openDocument => Path.GetFileName(openDocument.Name)));
                return new { message = wasAmbiguous
                    ? StringTable.Text196() + drawingReference + StringTable.Text248() + openableFiles
                    : StringTable.Text196() + drawingReference + StringTable.Text247() + openableFiles };
            }
            if (!DocumentResolver.IsActiveDocument(document))
            {
                CommandDispatcher.InvokeOnDispatcher(() =>
                {
                    Application.DocumentManager.MdiActiveDocument = document;
                    return true;
                }, 15000);

                // Polls at most 30 times at 100 ms, about 3 seconds, until AutoCAD reports the
                // drawing as active.
                for (int attempt = 0; attempt < 30 && !DocumentResolver.IsActiveDocument(document); attempt++)
                    Thread.Sleep(100);

                if (!DocumentResolver.IsActiveDocument(document))
                    return new { message = StringTable.Text251() };

                return new { fileName = Path.GetFileName(document.Name), message = StringTable.Text252() };
            }

            // The drawing was already active, so no switch is requested.
            return new { fileName = Path.GetFileName(document.Name), message = StringTable.Text250() };
        }
    }
}
