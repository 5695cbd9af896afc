/*
 * Reports the external references of the active drawing and applies one of four actions to a
 * single named xref. Both public methods get the document through DocumentResolver, lock it, and
 * scan the block table in an open-close transaction for records that come from external
 * references. ResolvePath supplies each record's on-disk location. Problems come back as anonymous
 * objects with an error field rather than as exceptions. ApplyXrefAction validates all of its
 * input before it touches the database, and it reads the resulting status only after the change is
 * done.
 */
using App.Licensing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using StringTables;
using System;
using System.Collections.Generic;
using System.IO;

namespace AcadRibbon
{
    /// <summary>
    /// External references: inventory and a limited manage surface (unload / reload /
    /// detach / repath).
    /// </summary>
    internal static class XrefService
    {
        /// <summary>
        /// This is read again on every access, so each call works on whichever document
        /// DocumentResolver reports at that moment.
        /// </summary>
        private static Document ActiveDoc => DocumentResolver.Current;

        private static object NoDocument() => new { error = StringTable.Text244() };
        private static object Failure(Exception ex) => new { error = ex.Message };

        /// <summary>
        /// Xref block path names are often stored relative or unqualified. Resolve them
        /// through the host's file search; if that fails, use the stored path when it exists.
        /// </summary>
        private static string ResolvePath(Database db, string path)
        {
            // Null or blank paths give null, which ListXrefs counts as missing and reports with
            // found set to false.
            if (string.IsNullOrWhiteSpace(path))
                return null;
            try
            {
                // FindFile searches the host's search paths relative to this database and throws
                // when the file cannot be found, which leads to the fallback below.
                return HostApplicationServices.Current.FindFile(path, db, FindFileHint.XRefDrawing);
            }
            catch
            {
                // The stored path is returned only if a file exists at exactly that path as
                // written. Otherwise the result is null.
                return File.Exists(path) ? path : null;
            }
        }

        public static object ListXrefs()
        {
            var doc = ActiveDoc;
            if (doc == null)
                return NoDocument();
            var db = doc.Database;
            // The document lock and an open-close transaction are enough for read-only inspection,
            // and nothing is committed.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var xrefs = new List<object>();
                var missing = 0;
                foreach (ObjectId id in bt)
                {
                    // Only block table records created from external references are reported, so
                    // layouts and ordinary blocks are skipped.
                    if (!(tr.GetObject(id, OpenMode.ForRead) is BlockTableRecord br) || !br.IsFromExternalReference)
                        continue;
                    var references = 0;
                    try
                    {
                        // Only direct references are counted. If the call throws, the count stays
                        // 0 and the listing continues.
                        references = br.GetBlockReferenceIds(true, false).Count;
                    }
                    catch { }
                    var resolved = ResolvePath(db, br.PathName);
                    var found = resolved != null;
                    // A record counts as missing when its path cannot be resolved or its status is
                    // anything other than Resolved. For example, an xref whose file exists but is
                    // unloaded reports found as true and still adds 1 to missing.
                    if (resolved == null || br.XrefStatus != XrefStatus.Resolved)
                        missing++;
                    xrefs.Add(new
                    {
                        name = br.Name,
                        path = br.PathName,
                        resolvedPath = resolved,
                        found = found,
                        status = br.XrefStatus.ToString(),
                        overlay = br.IsFromOverlayReference,
                        references = references
                    });
                }
                return new { total = xrefs.Count, missing = missing, xrefs = xrefs };
            }
        }

        /// <param name="action">the action to apply to the named xref</param>
        /// <param name="newPath">required for repath</param>
        /// <param name="dryRun">report what would happen without touching anything</param>
        public static object ApplyXrefAction(string name, string action, string newPath, bool dryRun)
        {
            var doc = ActiveDoc;
            if (doc == null)
                return NoDocument();
            // Changes are refused when the resolved document is not the active one.
            if (!DocumentResolver.IsActiveDocument(doc))
                return new { error = StringTable.GetString739() };

            // A null action is replaced by a table default, then trimmed and lower-cased, so the
            // comparisons below ignore case and surrounding spaces.
            action = (action ?? StringTable.Text91()).Trim().ToLowerInvariant();
            // Four actions are accepted: the ones dispatched further down to ReloadXrefs,
            // UnloadXrefs, DetachXref and the path rewrite.
            if (action != StringTable.GetString740() && action != StringTable.GetString741() && action != StringTable.GetString742()
                && action != StringTable.GetString743())
                return new { error = StringTable.GetString744() };
            if (string.IsNullOrWhiteSpace(name))
                return new { error = StringTable.GetString745() };
            if (action == StringTable.GetString743() && string.IsNullOrWhiteSpace(newPath))
                return new { error = StringTable.GetString746() };

            // Before the drawing is searched, a new path must pass FilePathValidator's prefix
            // check and must end with a fixed suffix, compared ignoring case.
            if (action == StringTable.GetString743())
            {
                var error = FilePathValidator.GetPathPrefixError(newPath);
                if (error != null)
                    return new { error = error };
                if (!newPath.EndsWith(StringTable.GetString747(), StringComparison.OrdinalIgnoreCase))
                    return new { error = StringTable.CachedText748() };
            }

            var db = doc.Database;
            var xrefId = ObjectId.Null;
            var xrefName = name;
            var references = 0;
            var path = StringTable.Text91();
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // Names are matched ignoring case. The first match wins, and its stored name, path
                // and direct reference count are kept for the result.
                foreach (ObjectId id in bt)
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is BlockTableRecord br)
                        || !br.IsFromExternalReference
                        || !br.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                        continue;
                    xrefId = id;
                    // The stored name replaces the caller's spelling, so results echo the casing
                    // used in the drawing.
                    xrefName = br.Name;
                    path = br.PathName;
                    try
                    {
                        references = br.GetBlockReferenceIds(true, false).Count;
                    }
                    catch { }
                    break;
                }
            }

            // Unknown names return here, before any change is made and before the command-context
            // check.
            if (xrefId.IsNull)
                return new { error = StringTable.CachedText749() + name + StringTable.CachedText750() };

            // For the detach action, a dry run stops here and reports how many references the
            // detach would affect, without touching the database.
            if (action == StringTable.GetString742() && dryRun)
                return new
                {
                    dryRun = true,
                    action,
                    name = xrefName,
                    references = references,
                    message = StringTable.CachedText751()
                };

            // Every path that changes the drawing passes this check first.
            if (!CommandDispatcher.InCommandContext)
                return new { error = StringTable.Text263() };

            // This collects non-fatal notes, and a repath still goes ahead when it adds one.
            var warnings = new List<string>();
            using (doc.LockDocument())
            {
                // Reload and unload take this collection, while detach takes the single id.
                var ids = new ObjectIdCollection { xrefId };
                if (action == StringTable.GetString740())
                {
                    db.ReloadXrefs(ids);
                }
                else if (action == StringTable.GetString741())
                {
                    db.UnloadXrefs(ids);
                }
                else if (action == StringTable.GetString742())
                {
                    db.DetachXref(xrefId);
                }
                else if (action == StringTable.GetString743())
                {
                    // A new path that cannot be resolved only adds a warning, and the record is
                    // still rewritten and reloaded.
                    if (ResolvePath(db, newPath) == null)
                        warnings.Add(StringTable.Text196() + newPath + StringTable.CachedText752());
                    // A full transaction is used because the record is opened for write and
                    // committed. The reload after it then picks up the new path.
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var br = (BlockTableRecord)tr.GetObject(xrefId, OpenMode.ForWrite);
                        br.PathName = newPath;
                        tr.Commit();
                    }
                    db.ReloadXrefs(ids);
                }
            }

            string status = null;
            // After a detach the record is gone, so status stays null for that action.
            if (action != StringTable.GetString742())
            {
                // XrefStatus lives on the db-resident record: read it on its own transaction
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                    if (tr.GetObject(xrefId, OpenMode.ForRead) is BlockTableRecord br)
                        status = br.XrefStatus.ToString();
            }

            // The path field holds the stored path read before the change, so for a repath it
            // reports the old location rather than newPath.
            return new
            {
                ok = true,
                action,
                name = xrefName,
                path = path,
                status = status,
                warnings
            };
        }
    }
}
