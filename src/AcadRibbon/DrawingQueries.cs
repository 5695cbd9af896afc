/*
 * Answers read-only questions about the active AutoCAD drawing and queues a few editor actions:
 * layout, layer, style and block listings, filtered entity queries, counts, statistics, selection
 * and zoom. Most public methods follow one pattern: take the active document, lock it, open an
 * OpenCloseTransaction, read objects, then dispose the transaction before the lock. Which entities
 * are walked is decided by LayoutResolver, and the layer, type, block and text filters are applied
 * by the same checks in several methods, sharing MatchesText. Results are anonymous objects or
 * dictionaries, problems come back as an object with an Error property, and per-entity failures
 * are logged and skipped.
 */
using App.Licensing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using StringTables;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace AcadRibbon
{
    /// <summary>
    /// Inspection, selection and zoom helpers for the active drawing.
    /// All functions return anonymous objects suitable for JSON serialisation.
    /// </summary>
    internal static partial class DrawingQueries
    {
        // -------------------------------------------------------------------------
        private static Autodesk.AutoCAD.ApplicationServices.Document ActiveDoc => DocumentResolver.Current;

        /// <summary>
        /// Builds one snapshot of drawing-wide facts. Passing countEntities as false skips the walk
        /// over every selected entity, which can be slow on large drawings, and leaves EntityCount
        /// null rather than zero.
        /// </summary>
        public static object GetDrawingInfo(bool countEntities = true)
        {
            Autodesk.AutoCAD.ApplicationServices.Document activeDoc = DrawingQueries.ActiveDoc;
            // With no document there is nothing to lock or read, so the method returns the error
            // object before touching any AutoCAD state.
            if (activeDoc == null)
            {
                return new { Error = "No active document." };
            }
            else
            {
                Autodesk.AutoCAD.DatabaseServices.Database database = activeDoc.Database;
                // The lock is taken before the transaction and released in the outer finally,
                // after the transaction has been disposed, so all reads happen while the document
                // is locked.
                Autodesk.AutoCAD.ApplicationServices.DocumentLock documentLock = activeDoc.LockDocument();
                try
                {
                    // The transaction only reads and is never committed; disposing it at the end
                    // discards it, which loses nothing because no object is opened for write.
                    Autodesk.AutoCAD.DatabaseServices.OpenCloseTransaction openCloseTransaction = database.TransactionManager.StartOpenCloseTransaction();
                    try
                    {
                        // Stays null when counting is turned off, so the serialised EntityCount
                        // shows as null, which callers can tell apart from a real count of 0.
                        int? entityCount = default(int?);
                        if (countEntities)
                        {
                            try
                            {
                                // Count() forces a full walk of the ids LayoutResolver yields. If
                                // that walk throws InvalidOperationException, the whole snapshot
                                // is dropped and only the exception message is returned as the
                                // error.
                                entityCount = LayoutResolver.EnumerateSelectedEntityIds(database, openCloseTransaction).Count();
                            }
                            catch (InvalidOperationException ex)
                            {
                                return new
                                {
                                    Error = ex.Message
                                };
                            }
                        }
                        // LayoutCount counts only paper-space layouts, because the Model layout
                        // has ModelType set. The extents keep X and Y only, each rounded to 4
                        // decimals. BlockDefinitionCount leaves out anonymous and layout blocks
                        // but counts external references.
                        return new
                        {
                            ModelSpaceRequested = LayoutResolver.Requested,
                            LayoutCount = LayoutResolver.GetSortedLayouts(database, openCloseTransaction).Count(l => !l.ModelType),
                            FileName = Path.GetFileNameWithoutExtension(activeDoc.Name),
                            FilePath = activeDoc.Name,
                            DatabasePath = database.Filename,
                            AutoCADVersion = Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.ToString(),
                            DrawingUnits = database.Insunits.ToString(),
                            Measurement = database.Measurement.ToString(),
                            ExtMin = new
                            {
                                X = Math.Round(database.Extmin.X, 4),
                                Y = Math.Round(database.Extmin.Y, 4)
                            },
                            ExtMax = new
                            {
                                X = Math.Round(database.Extmax.X, 4),
                                Y = Math.Round(database.Extmax.Y, 4)
                            },
                            LayerCount = GetSymbolCount<LayerTable>(database, openCloseTransaction, database.LayerTableId),
                            BlockDefinitionCount = GetBlockDefCount(database, openCloseTransaction),
                            EntityCount = entityCount
                        };
                    }
                    finally
                    {
                        // The transaction is disposed here, before the outer finally releases the
                        // document lock.
                        if (openCloseTransaction != null)
                        {
                            openCloseTransaction.Dispose();
                        }
                    }
                }
                finally
                {
                    if (documentLock != null)
                    {
                        documentLock.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Lists every layout GetSortedLayouts yields, in that order, with per-layout entity and
        /// viewport counts. A failure inside one layout's walk is logged and that layout is still
        /// listed, with whatever counts it had reached.
        /// </summary>
        public static object GetLayouts()
        {
            Autodesk.AutoCAD.ApplicationServices.Document activeDoc = DrawingQueries.ActiveDoc;
            if (activeDoc == null)
            {
                return new { Error = "No active document." };
            }
            else
            {
                Autodesk.AutoCAD.DatabaseServices.Database database = activeDoc.Database;
                Autodesk.AutoCAD.ApplicationServices.DocumentLock documentLock = activeDoc.LockDocument();
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.OpenCloseTransaction openCloseTransaction = database.TransactionManager.StartOpenCloseTransaction();
                    try
                    {
                        List<object> list = new List<object>();
                        // Read once, outside the loop, so each layout's IsActive can be set by
                        // comparing its block record id with the space that is current in the
                        // database.
                        Autodesk.AutoCAD.DatabaseServices.ObjectId currentSpaceId = database.CurrentSpaceId;
                        foreach (Layout layout in LayoutResolver.GetSortedLayouts(database, openCloseTransaction))
                        {
                            // Both counters are reset for each layout. A layout whose walk fails
                            // straight away is still reported, with zero entities and zero
                            // viewports.
                            int entityCount = 0;
                            int viewportCount = 0;
                            try
                            {
                                // Every object id in the layout's block record counts as an
                                // entity. Each object is opened for read only on paper-space
                                // layouts, where viewports are being counted; in Model space only
                                // the ids are counted, so no object is opened there.
                                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId entId in (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)openCloseTransaction.GetObject(layout.BlockTableRecordId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead))
                                {
                                    ++entityCount;
                                    if (!layout.ModelType)
                                    {
                                        // Every viewport is counted here, as Number is -1 outside
                                        // the current layout and for a viewport that is off. The
                                        // first one is the layout's own paper-space viewport, and
                                        // the count below leaves it out.
                                        if (openCloseTransaction.GetObject(entId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Viewport)
                                            ++viewportCount;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The layout name goes into the log line so the failing layout can
                                // be found. The counts gathered before the failure are kept and
                                // reported.
                                DiagnosticLog.LogInfo("[GetLayouts] " + layout.LayoutName + " : " + ex.Message);
                            }
                            string paperSize = null;
                            // Reading the media name can throw for some layouts, so a failure
                            // leaves paperSize null and the layout is still listed. An empty name
                            // is turned into null a few lines below.
                            try { paperSize = layout.CanonicalMediaName; } catch { }
                            // ViewportCount drops the layout's own viewport and never goes below
                            // zero: 3 counted viewports give 2, and 0 counted give 0. For Model
                            // space it stays null because viewports there are not counted.
                            list.Add((object)new
                            {
                                LayoutName = layout.LayoutName,
                                TabOrder = layout.TabOrder,
                                IsModelSpace = layout.ModelType,
                                IsActive = (layout.BlockTableRecordId == currentSpaceId),
                                PaperSize = string.IsNullOrEmpty(paperSize) ? null : paperSize,
                                EntityCount = entityCount,
                                ViewportCount = !layout.ModelType ? new int?(Math.Max(0, viewportCount - 1)) : new int?()
                            });
                        }
                        return new
                        {
                            LayoutCount = list.Count,
                            Layouts = list
                        };
                    }
                    finally
                    {
                        if (openCloseTransaction != null)
                        {
                            openCloseTransaction.Dispose();
                        }
                    }
                }
                finally
                {
                    if (documentLock != null)
                    {
                        documentLock.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Looks up a layout by name and queues an AutoCAD LAYOUT command for it. The returned
        /// message only confirms that the command was queued; the command runs later, after this
        /// method has returned.
        /// </summary>
        public static object GetLayoutByName(string layoutName)
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = DrawingQueries.ActiveDoc;
            if (doc == null)
            {
                return new { Error = "No active document." };
            }
            else if (string.IsNullOrWhiteSpace(layoutName))
            {
                return new { Error = "layoutName cannot be empty" };
            }
            else
            {
                Autodesk.AutoCAD.DatabaseServices.Database database = doc.Database;
                string resolvedName;
                using (doc.LockDocument())
                {
                    using (Autodesk.AutoCAD.DatabaseServices.OpenCloseTransaction openCloseTransaction = database.TransactionManager.StartOpenCloseTransaction())
                    {
                        // The requested name is trimmed and compared ordinally without case, so "
                        // layout1 " matches a layout stored as "Layout1". The first match in
                        // GetSortedLayouts order wins.
                        Layout layout = LayoutResolver.GetSortedLayouts(database, openCloseTransaction).FirstOrDefault(l => l.LayoutName.Equals(layoutName.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (layout == null)
                        {
                            // When nothing matches, the error lists every layout name, joined with
                            // ", " in GetSortedLayouts order, so the caller can retry with a valid
                            // name.
                            string available = string.Join(", ", LayoutResolver.GetSortedLayouts(database, openCloseTransaction).Select(l => l.LayoutName));
                            return new
                            {
                                Error = "Layout '" + layoutName + "' not found. Available: " + available
                            };
                        }
                        // The name as stored in the drawing, not as the caller typed it, is used
                        // for the command and in the result. The lock and transaction are released
                        // before the command is queued.
                        resolvedName = layout.LayoutName;
                    }
                }
                // Escapes the name for use inside the LISP string literal. Backslashes must be
                // doubled first; otherwise the backslashes added in front of quotes would be
                // doubled too. For example, A"B becomes A\"B and C:\X becomes C:\\X.
                string escapedName = resolvedName.Replace("\\", "\\\\").Replace("\"", "\\\"");
                // SendStringToExecute only queues the text, with the document activated and no
                // echo. The LISP call runs once AutoCAD processes its command queue, so a failure
                // there is not seen by this method.
                doc.SendStringToExecute("(command \"_.LAYOUT\" \"R\" \"" + escapedName + "\" \"\") ", true, false, false);
                return new
                {
                    LayoutName = resolvedName,
                    Message = "Layout switch to '" + resolvedName + "' queued."
                };
            }
        }

        /// <summary>
        /// Returns one entry per layer record. Records that do not cast to LayerTableRecord are
        /// dropped, and the rest are sorted by name with the default string comparer, which is
        /// culture-sensitive.
        /// </summary>
        public static object GetLayers()
        {
            Autodesk.AutoCAD.ApplicationServices.Document activeDoc = DrawingQueries.ActiveDoc;
            if (activeDoc == null)
            {
                return new { Error = "No active document." };
            }
            else
            {
                Autodesk.AutoCAD.DatabaseServices.Database database = activeDoc.Database;
                Autodesk.AutoCAD.ApplicationServices.DocumentLock documentLock = activeDoc.LockDocument();
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.OpenCloseTransaction openCloseTransaction = database.TransactionManager.StartOpenCloseTransaction();
                    try
                    {
                        List<object> list = new List<object>();
                        // The query is lazy and runs inside the foreach below, so every GetObject
                        // call happens while the transaction and lock are still open.
                        IEnumerable<LayerTableRecord> layers = ((LayerTable)openCloseTransaction.GetObject(database.LayerTableId, OpenMode.ForRead))
                            .Cast<ObjectId>()
                            .Select(id => openCloseTransaction.GetObject(id, OpenMode.ForRead) as LayerTableRecord)
                            .Where(ltr => ltr != null)
                            .OrderBy(ltr => ltr.Name);
                        foreach (Autodesk.AutoCAD.DatabaseServices.LayerTableRecord layerTableRecord in layers)
                        {
                            list.Add((object)new
                            {
                                Name = layerTableRecord.Name,
                                ColorIndex = layerTableRecord.Color.ColorIndex,
                                ColorName = layerTableRecord.Color.ColorNameForDisplay,
                                Linetype = GetLinetypeName(openCloseTransaction, layerTableRecord.LinetypeObjectId),
                                LineWeight = layerTableRecord.LineWeight.ToString(),
                                IsVisible = !layerTableRecord.IsOff,
                                IsFrozen = layerTableRecord.IsFrozen,
                                IsLocked = layerTableRecord.IsLocked,
                                IsPlottable = layerTableRecord.IsPlottable,
                                Description = layerTableRecord.Description
                            });
                        }
                        // On success the method returns a bare list, not a wrapper object, while
                        // an error returns an object with Error. Callers must handle both shapes.
                        return list;
                    }
                    finally
                    {
                        if (openCloseTransaction != null)
                        {
                            openCloseTransaction.Dispose();
                        }
                    }
                }
                finally
                {
                    if (documentLock != null)
                    {
                        documentLock.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Lists linetype records by name with their Comments as the description. The ByLayer and
        /// ByBlock records are left out, matched without case.
        /// </summary>
        public static object GetLinetypes()
        {
            Autodesk.AutoCAD.ApplicationServices.Document activeDoc = DrawingQueries.ActiveDoc;
            if (activeDoc == null)
            {
                return new { Error = "No active document." };
            }
            else
            {
                Autodesk.AutoCAD.DatabaseServices.Database database = activeDoc.Database;
                Autodesk.AutoCAD.ApplicationServices.DocumentLock documentLock = activeDoc.LockDocument();
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.OpenCloseTransaction openCloseTransaction = database.TransactionManager.StartOpenCloseTransaction();
                    try
                    {
                        // The whole LINQ chain is turned into a list with ToList before the
                        // transaction is disposed in the finally block; a lazy query returned from
                        // here would open objects after the transaction had closed.
                        return ((LinetypeTable)openCloseTransaction.GetObject(database.LinetypeTableId, OpenMode.ForRead)).Cast<ObjectId>().Select(id => openCloseTransaction.GetObject(id, OpenMode.ForRead) as LinetypeTableRecord).Where(lt => lt != null && !lt.Name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) && !lt.Name.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)).OrderBy(lt => lt.Name).Select(lt => (object)new
                        {
                            Name = lt.Name,
                            Description = lt.Comments
                        }).ToList();
                    }
                    finally
                    {
                        if (openCloseTransaction != null)
                        {
                            openCloseTransaction.Dispose();
                        }
                    }
                }
                finally
                {
                    if (documentLock != null)
                    {
                        documentLock.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Lists text styles sorted by name. Records flagged as shape files are left out, so only
        /// real text styles are reported.
        /// </summary>
        public static object GetTextStyles()
        {
            Autodesk.AutoCAD.ApplicationServices.Document activeDoc = DrawingQueries.ActiveDoc;
            if (activeDoc == null)
            {
                return new { Error = "No active document." };
            }
            else
            {
                Autodesk.AutoCAD.DatabaseServices.Database database = activeDoc.Database;
                Autodesk.AutoCAD.ApplicationServices.DocumentLock documentLock = activeDoc.LockDocument();
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.OpenCloseTransaction openCloseTransaction = database.TransactionManager.StartOpenCloseTransaction();
                    try
                    {
                        // Width is the style's X scale factor, and TextHeight is reported as
                        // stored, rounded to 4 decimals. ToList ends the query before the
                        // transaction is disposed.
                        return ((TextStyleTable)openCloseTransaction.GetObject(database.TextStyleTableId, OpenMode.ForRead)).Cast<ObjectId>().Select(id => openCloseTransaction.GetObject(id, OpenMode.ForRead) as TextStyleTableRecord).Where(ts => ts != null && !ts.IsShapeFile).OrderBy(ts => ts.Name).Select(ts => (object)new
                        {
                            Name = ts.Name,
                            FontFile = ts.FileName,
                            TextHeight = Math.Round(ts.TextSize, 4),
                            Width = Math.Round(ts.XScale, 4),
                            Oblique = Math.Round(ts.ObliquingAngle * 180.0 / Math.PI, 2)
                        }).ToList();
                    }
                    finally
                    {
                        if (openCloseTransaction != null)
                        {
                            openCloseTransaction.Dispose();
                        }
                    }
                }
                finally
                {
                    if (documentLock != null)
                    {
                        documentLock.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Lists dimension styles by name, marking the style whose id equals the database's current
        /// Dimstyle. At most one entry can be current, since ids are unique.
        /// </summary>
        public static object GetDimStyles()
        {
            Autodesk.AutoCAD.ApplicationServices.Document activeDoc = DrawingQueries.ActiveDoc;
            if (activeDoc == null)
            {
                return new { Error = "No active document." };
            }
            else
            {
                Autodesk.AutoCAD.DatabaseServices.Database database = activeDoc.Database;
                Autodesk.AutoCAD.ApplicationServices.DocumentLock documentLock = activeDoc.LockDocument();
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.OpenCloseTransaction openCloseTransaction = database.TransactionManager.StartOpenCloseTransaction();
                    try
                    {
                        // ToList ends the query inside the transaction. IsCurrent compares
                        // ObjectIds, not names, so renaming a style does not affect the flag.
                        return ((DimStyleTable)openCloseTransaction.GetObject(database.DimStyleTableId, OpenMode.ForRead)).Cast<ObjectId>().Select(id => openCloseTransaction.GetObject(id, OpenMode.ForRead) as DimStyleTableRecord).Where(ds => ds != null).OrderBy(ds => ds.Name).Select(ds => (object)new
                        {
                            Name = ds.Name,
                            IsCurrent = (ds.ObjectId == database.Dimstyle)
                        }).ToList();
                    }
                    finally
                    {
                        if (openCloseTransaction != null)
                        {
                            openCloseTransaction.Dispose();
                        }
                    }
                }
                finally
                {
                    if (documentLock != null)
                    {
                        documentLock.Dispose();
                    }
                }
            }
        }

        // ==========================================================================
        // Blocks / Symbols
        // ==========================================================================

        public static object GetBlockDefinitions(bool countEntities = true)
        {
            // Lists named block definitions. Anonymous blocks and layout blocks are left out,
            // while external references stay in and are flagged by IsXref.
            Autodesk.AutoCAD.ApplicationServices.Document activeDoc = DrawingQueries.ActiveDoc;
            if (activeDoc == null)
            {
                return new { Error = "No active document." };
            }
            else
            {
                Autodesk.AutoCAD.DatabaseServices.Database database = activeDoc.Database;
                Autodesk.AutoCAD.ApplicationServices.DocumentLock documentLock = activeDoc.LockDocument();
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.OpenCloseTransaction openCloseTransaction = database.TransactionManager.StartOpenCloseTransaction();
                    try
                    {
                        // Each record is opened once, filtered, sorted by name, projected and
                        // collected with ToList before the transaction is disposed.
                        return ((BlockTable)openCloseTransaction.GetObject(database.BlockTableId, OpenMode.ForRead)).Cast<ObjectId>().Select(id => openCloseTransaction.GetObject(id, OpenMode.ForRead) as BlockTableRecord).Where(btr => btr != null && !btr.IsAnonymous && !btr.IsLayout).OrderBy(btr => btr.Name).Select(btr => (object)new
                        {
                            Name = btr.Name,
                            EntityCount = countEntities ? new int?(btr.Cast<ObjectId>().Count()) : new int?(),
                            HasAttributes = btr.HasAttributeDefinitions,
                            Comments = btr.Comments,
                            IsXref = btr.IsFromExternalReference
                        }).ToList();
                    }
                    finally
                    {
                        if (openCloseTransaction != null)
                        {
                            openCloseTransaction.Dispose();
                        }
                    }
                }
                finally
                {
                    if (documentLock != null)
                    {
                        documentLock.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Groups the entities of the selected layouts by layer, then by CLR type name within each
        /// layer. Unlike CountEntityTypes it keeps no overall type totals.
        /// </summary>
        public static object GetLayerTypeCounts()
        {
            Document doc = DrawingQueries.ActiveDoc;
            if (doc == null)
                return new { Error = "No active document." };

            Database db = doc.Database;
            using (doc.LockDocument())
            {
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    // Layer keys are compared without case, so entities on "Walls" and "WALLS"
                    // fall into one bucket, stored under whichever spelling was seen first.
                    Dictionary<string, Dictionary<string, int>> layerMap = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
                    // populateType is false and typeCounts is null, so AccumulateTypes fills only
                    // the per-layer map. Entities that cannot be read are logged there and left
                    // out of every count.
                    DrawingQueries.AccumulateTypes(tr, LayoutResolver.EnumerateSelectedEntityIds(db, tr), false, null, true, layerMap);

                    // Layers are sorted by name, and within a layer types are sorted by count,
                    // highest first. TotalCount is the sum of that layer's type counts.
                    var layers = layerMap
                        .OrderBy(kv => kv.Key)
                        .Select(kv => new
                        {
                            Layer = kv.Key,
                            TotalCount = kv.Value.Values.Sum(),
                            Types = kv.Value
                                .OrderByDescending(t => t.Value)
                                .Select(t => new { Type = t.Key, Count = t.Value })
                                .ToList()
                        })
                        .ToList();

                    return new
                    {
                        Requested = LayoutResolver.Requested,
                        LayerCount = layers.Count,
                        ByLayer = layers
                    };
                }
            }
        }

        /// <summary>
        /// Counts the entities of the selected layouts by CLR type name, such as Line or
        /// BlockReference. When asked, it also returns the same counts split by layer.
        /// </summary>
        public static object CountEntityTypes(bool includeCountsByLayer = false)
        {
            Autodesk.AutoCAD.ApplicationServices.Document activeDoc = DrawingQueries.ActiveDoc;
            if (activeDoc == null)
            {
                return new { Error = "No active document." };
            }
            else
            {
                Autodesk.AutoCAD.DatabaseServices.Database database = activeDoc.Database;
                Autodesk.AutoCAD.ApplicationServices.DocumentLock documentLock = activeDoc.LockDocument();
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.OpenCloseTransaction openCloseTransaction = database.TransactionManager.StartOpenCloseTransaction();
                    try
                    {
                        Dictionary<string, int> typeCounts = new Dictionary<string, int>();
                        // The per-layer map is created only when it was requested. It stays null
                        // otherwise, and the early return below keeps it from being read.
                        Dictionary<string, Dictionary<string, int>> layerMap = includeCountsByLayer ? new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase) : null;
                        // One walk fills both maps, so asking for the per-layer split does not
                        // walk the drawing a second time.
                        AccumulateTypes(openCloseTransaction, LayoutResolver.EnumerateSelectedEntityIds(database, openCloseTransaction), true, typeCounts, includeCountsByLayer, layerMap);
                        // Types are sorted by count, highest first. OrderByDescending is stable,
                        // so types with equal counts keep the order the dictionary yields them in.
                        List<object> typeBreakdown = typeCounts.OrderByDescending(kv => kv.Value).Select(kv => (object)new
                        {
                            Type = kv.Key,
                            Count = kv.Value
                        }).ToList();
                        // Without the per-layer split the result has only the totals, so
                        // LayerCount and ByLayer are missing entirely rather than empty.
                        if (!includeCountsByLayer)
                        {
                            return new
                            {
                                Requested = LayoutResolver.Requested,
                                TotalEntities = typeCounts.Values.Sum(),
                                TypeBreakdown = typeBreakdown
                            };
                        }
                        // Same per-layer shape as GetLayerTypeCounts, sorted by layer name, with
                        // each layer's types sorted by count, highest first.
                        List<object> byLayer = layerMap.OrderBy(kv => kv.Key).Select(kv => (object)new
                        {
                            Layer = kv.Key,
                            TotalCount = kv.Value.Values.Sum(),
                            Types = kv.Value.OrderByDescending(t => t.Value).Select(t => (object)new
                            {
                                Type = t.Key,
                                Count = t.Value
                            }).ToList()
                        }).ToList();
                        return new
                        {
                            Requested = LayoutResolver.Requested,
                            TotalEntities = typeCounts.Values.Sum(),
                            TypeBreakdown = typeBreakdown,
                            LayerCount = byLayer.Count,
                            ByLayer = byLayer
                        };
                    }
                    finally
                    {
                        if (openCloseTransaction != null)
                        {
                            openCloseTransaction.Dispose();
                        }
                    }
                }
                finally
                {
                    if (documentLock != null)
                    {
                        documentLock.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Reports the attribute definitions of one named block definition. Anonymous blocks and
        /// layout blocks are refused, even when the name exists in the block table.
        /// </summary>
        public static object GetBlockAttributes(string blockName)
        {
            Document doc = DrawingQueries.ActiveDoc;
            if (doc == null)
                return new { Error = "No active document." };
            if (string.IsNullOrWhiteSpace(blockName))
                return new { Error = StringTable.GetString573() };

            Database db = doc.Database;
            using (doc.LockDocument())
            {
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    // The name is checked with Has before the indexer, so an unknown name returns
                    // an error object instead of the indexer throwing.
                    if (!blockTable.Has(blockName))
                        return new { Error = StringTable.Text100() + blockName + StringTable.Text195() };

                    BlockTableRecord btr = tr.GetObject(blockTable[blockName], OpenMode.ForRead) as BlockTableRecord;
                    // Layout blocks and anonymous blocks exist in the block table too, so the Has
                    // check alone does not keep them out.
                    if (btr == null || btr.IsAnonymous || btr.IsLayout)
                        return new { Error = StringTable.Text196() + blockName + StringTable.Text214() };

                    List<object> attributes = new List<object>();
                    foreach (ObjectId id in btr)
                    {
                        try
                        {
                            // Only attribute definitions are kept; any other object in the
                            // definition is skipped. A read failure is logged and skips just that
                            // one object.
                            AttributeDefinition attDef = tr.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                            if (attDef == null)
                                continue;
                            attributes.Add(new
                            {
                                Tag = attDef.Tag,
                                Prompt = attDef.Prompt,
                                DefaultValue = attDef.TextString,
                                IsConstant = attDef.Constant,
                                IsPreset = attDef.Preset,
                                IsInvisible = attDef.Invisible,
                                Height = DrawingQueries.R(attDef.Height),
                                Position = DrawingQueries.PtToObj(attDef.Position)
                            });
                        }
                        catch (Exception ex)
                        {
                            DiagnosticLog.LogInfo(StringTable.GetString574() + ex.Message);
                        }
                    }

                    // Attributes are sorted by Tag through dynamic access, which works because
                    // every element of the list is the same anonymous type.
                    return new
                    {
                        BlockName = btr.Name,
                        Comments = btr.Comments,
                        IsXref = btr.IsFromExternalReference,
                        AttributeCount = attributes.Count,
                        Attributes = attributes.OrderBy(attr => (object)((dynamic)attr).Tag).ToList()
                    };
                }
            }
        }

        /// <summary>
        /// Returns filtered entities of the selected layouts, one page at a time, either by offset
        /// or by handle cursor. When afterHandle is given, offset is ignored.
        /// </summary>
        public static object GetEntities(
            string layer = "",
            string entityType = "",
            string textContains = "",
            string blockName = "",
            int maxResults = 50,
            int offset = 0,
            string afterHandle = "",
            bool includeVertices = false,
            bool includePaging = false)
        {
            Document doc = DrawingQueries.ActiveDoc;
            if (doc == null)
                return new { Error = "No active document." };

            Database db = doc.Database;
            using (doc.LockDocument())
            {
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    List<object> results = new List<object>();
                    int skipped = 0;
                    // A null or blank afterHandle means no cursor. Without a cursor, cursorFound
                    // starts true, so the cursor check never blocks an entity.
                    string cursor = afterHandle?.Trim() ?? "";
                    bool useCursor = cursor.Length > 0;
                    bool cursorFound = !useCursor;
                    bool truncated = false;

                    foreach (ObjectId id in LayoutResolver.EnumerateSelectedEntityIds(db, tr))
                    {
                        try
                        {
                            Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (entity == null)
                                continue;
                            // The filters run in a fixed order: layer, CLR type name, block name,
                            // then text. Each is skipped when its value is empty, and every string
                            // compare is ordinal and ignores case.
                            if (!string.IsNullOrEmpty(layer) && !entity.Layer.Equals(layer, StringComparison.OrdinalIgnoreCase))
                                continue;
                            if (!string.IsNullOrEmpty(entityType) && !entity.GetType().Name.Equals(entityType, StringComparison.OrdinalIgnoreCase))
                                continue;
                            if (!string.IsNullOrEmpty(blockName))
                            {
                                BlockReference blockRef = entity as BlockReference;
                                if (blockRef == null || !blockRef.Name.Equals(blockName, StringComparison.OrdinalIgnoreCase))
                                    continue;
                            }
                            if (!string.IsNullOrEmpty(textContains) && !DrawingQueries.MatchesText(entity, textContains, tr))
                                continue;

                            // In cursor mode, matching entities are dropped until the one whose
                            // handle equals the cursor. That entity is dropped too, so the page
                            // starts with the next match. An entity that fails the filters can
                            // never act as the cursor.
                            if (useCursor)
                            {
                                if (!cursorFound)
                                {
                                    if (entity.Handle.ToString().Equals(cursor, StringComparison.OrdinalIgnoreCase))
                                        cursorFound = true;
                                    continue;
                                }
                            }
                            else if (skipped < offset)
                            {
                                // Offset counts matching entities only. With offset 2 and matches
                                // A, B, C, D, the page starts at C. A zero or negative offset
                                // skips nothing.
                                skipped++;
                                continue;
                            }

                            // The check runs only when one more match exists, so HasMore is true
                            // only when something really remains. With maxResults 2 and matches A,
                            // B, C, both A and B are kept and C sets truncated. A maxResults of 0
                            // returns an empty page.
                            if (results.Count >= maxResults)
                            {
                                truncated = true;
                                break;
                            }
                            // Each result is the dictionary built by EntityToObject, whose
                            // "entityId" key the cursor code below depends on.
                            results.Add(DrawingQueries.EntityToObject(entity, tr, includeVertices));
                        }
                        catch (Exception ex)
                        {
                            // An entity that throws while being filtered or converted is logged
                            // and left out, and the walk goes on with the next id.
                            DiagnosticLog.LogInfo(StringTable.GetString575() + ex.Message);
                        }
                    }

                    // If the walk ended without meeting the cursor handle, an error is returned
                    // instead of an empty page, since the caller's position is lost.
                    if (useCursor && !cursorFound)
                        return new { Error = StringTable.GetString576() };
                    // Without paging the method returns the bare list, so the caller cannot tell
                    // whether the list was cut at maxResults.
                    if (!includePaging)
                        return results;

                    string nextCursor = null;
                    if (results.Count > 0)
                    {
                        // Takes the handle of the last entity on the page from the "entityId" key
                        // written by EntityToObject. Passing it back as afterHandle resumes right
                        // after it: with A, B on this page, the next page starts at C.
                        Dictionary<string, object> last = results[results.Count - 1] as Dictionary<string, object>;
                        object handle;
                        if (last != null && last.TryGetValue("entityId", out handle))
                            nextCursor = handle != null ? handle.ToString() : null;
                    }
                    // NextCursor is set only when truncated, so a null NextCursor with HasMore
                    // false marks the last page.
                    return new
                    {
                        Entities = results,
                        HasMore = truncated,
                        NextCursor = truncated ? nextCursor : null
                    };
                }
            }
        }

        /// <summary>
        /// Counts the entities that pass the same filters GetEntities uses, without paging and
        /// without building result objects.
        /// </summary>
        public static object CountMatchingEntities(string layer = "", string entityType = "", string textContains = "", string blockName = "")
        {
            Document doc = DrawingQueries.ActiveDoc;
            if (doc == null)
                return new { Error = "No active document." };

            Database db = doc.Database;
            using (doc.LockDocument())
            {
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    int count = 0;
                    foreach (ObjectId id in LayoutResolver.EnumerateSelectedEntityIds(db, tr))
                    {
                        try
                        {
                            Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (entity == null)
                                continue;
                            if (!string.IsNullOrEmpty(layer) && !entity.Layer.Equals(layer, StringComparison.OrdinalIgnoreCase))
                                continue;
                            if (!string.IsNullOrEmpty(entityType) && !entity.GetType().Name.Equals(entityType, StringComparison.OrdinalIgnoreCase))
                                continue;
                            if (!string.IsNullOrEmpty(blockName))
                            {
                                BlockReference blockRef = entity as BlockReference;
                                if (blockRef == null || !blockRef.Name.Equals(blockName, StringComparison.OrdinalIgnoreCase))
                                    continue;
                            }
                            if (!string.IsNullOrEmpty(textContains) && !DrawingQueries.MatchesText(entity, textContains, tr))
                                continue;
                            // Only entities that pass every filter are counted. An entity that
                            // throws is logged and not counted, so the count can be lower than the
                            // number of entities walked.
                            count++;
                        }
                        catch (Exception ex)
                        {
                            DiagnosticLog.LogInfo(StringTable.GetString577() + ex.Message);
                        }
                    }
                    // The filters are echoed back as given, empty strings included, so the caller
                    // can see which ones were applied.
                    return new
                    {
                        Count = count,
                        Requested = LayoutResolver.Requested,
                        Filters = new
                        {
                            Layer = layer,
                            EntityType = entityType,
                            TextContains = textContains,
                            BlockName = blockName
                        }
                    };
                }
            }
        }

        /// <summary>
        /// Finds one entity by its hexadecimal handle and returns the same dictionary GetEntities
        /// produces, without polyline vertices.
        /// </summary>
        public static object GetEntityByHandle(string handle)
        {
            Document doc = DrawingQueries.ActiveDoc;
            if (doc == null)
                return new { Error = "No active document." };
            if (string.IsNullOrWhiteSpace(handle))
                return new { Error = StringTable.GetString578() };

            Database db = doc.Database;
            using (doc.LockDocument())
            {
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    try
                    {
                        long value;
                        // The handle is read as plain hex with no "0x" prefix: "1A2B" gives 6699.
                        // Text that is not hex returns an error before the database is touched.
                        if (!long.TryParse(handle, NumberStyles.HexNumber, null, out value))
                            return new { Error = StringTable.Text241() + handle + StringTable.Text242() };
                        // The handle is looked up without creating anything. A null id is reported
                        // as not found, and any exception from the lookup ends in the catch below.
                        ObjectId id = db.GetObjectId(false, new Handle(value), 0);
                        if (id.IsNull)
                            return new { Error = StringTable.Text243() + handle };
                        // A handle can name a non-graphical object such as a layer record, so the
                        // cast to Entity can fail, and that gets its own error.
                        Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity == null)
                            return new { Error = StringTable.GetString579() + handle + StringTable.Text118() };
                        return DrawingQueries.EntityToObject(entity, tr, false);
                    }
                    catch (Exception ex)
                    {
                        // Any failure not caught above is turned into an error object carrying the
                        // handle and the exception message.
                        return new { Error = StringTable.GetString580() + handle + StringTable.Text163() + ex.Message };
                    }
                }
            }
        }

        /// <summary>
        /// Returns the attribute values of one block reference, keyed by tag. The handle is parsed
        /// and looked up exactly as in GetEntityByHandle.
        /// </summary>
        public static object GetBlockAttributesByHandle(string handle)
        {
            Document doc = DrawingQueries.ActiveDoc;
            if (doc == null)
                return new { Error = "No active document." };
            if (string.IsNullOrWhiteSpace(handle))
                return new { Error = StringTable.GetString578() };

            Database db = doc.Database;
            using (doc.LockDocument())
            {
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    try
                    {
                        long value;
                        if (!long.TryParse(handle, NumberStyles.HexNumber, null, out value))
                            return new { Error = StringTable.Text241() + handle + StringTable.Text242() };
                        ObjectId id = db.GetObjectId(false, new Handle(value), 0);
                        if (id.IsNull)
                            return new { Error = StringTable.Text243() + handle };
                        BlockReference blockRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (blockRef == null)
                            return new { Error = StringTable.GetString581() };

                        // Tags are compared without case, and a later attribute with the same tag
                        // overwrites an earlier one, so each tag appears once.
                        Dictionary<string, string> attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (ObjectId attId in blockRef.AttributeCollection)
                        {
                            try
                            {
                                AttributeReference attRef = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                                if (attRef != null)
                                    attributes[attRef.Tag] = attRef.TextString;
                            }
                            catch (Exception ex)
                            {
                                DiagnosticLog.LogInfo(StringTable.GetString582() + ex.Message);
                            }
                        }
                        return new
                        {
                            Handle = blockRef.Handle.ToString(),
                            BlockName = blockRef.Name,
                            Attributes = attributes
                        };
                    }
                    catch (Exception ex)
                    {
                        return new { Error = StringTable.GetString583() + ex.Message };
                    }
                }
            }
        }

        /// <summary>
        /// Establishes an explicit, visual entity selection in the editor.
        /// Identifies targets by handle or by filters and uses
        /// editor.SetImpliedSelection to highlight them in the drawing.
        /// </summary>
        /// <param name="handles">Explicit handles (hex) of entities to select. If provided, filters are ignored.</param>
        /// <param name="layer">Optional layer filter.</param>
        /// <param name="entityType">Concrete CLR type name (e.g. Line, Circle).</param>
        /// <param name="blockName">For BlockReference: if filtering by block name.</param>
        /// <param name="textContains">Optional substring to match text or attributes.</param>
        /// <param name="maxCount">Defensive cap on number of elements to highlight.</param>
        public static object SelectEntities(
            [Optional] string[] handles,
            string layer = "",
            string entityType = "",
            string blockName = "",
            string textContains = "",
            int maxCount = 1000)
        {
            // Resolves entities and makes them the editor's current selection. Explicit handles
            // skip the layout check and maxCount; filters walk the selected layouts exactly like
            // CollectEntityIds.
            Autodesk.AutoCAD.ApplicationServices.Document activeDoc = DrawingQueries.ActiveDoc;
            if (activeDoc == null)
                return (object)new { Error = "No active document." };
            Autodesk.AutoCAD.DatabaseServices.Database database = activeDoc.Database;
            List<ObjectId> ids = new List<ObjectId>();
            List<string> warnings = new List<string>();
            using (activeDoc.LockDocument())
            {
                using (Autodesk.AutoCAD.DatabaseServices.OpenCloseTransaction openCloseTransaction = database.TransactionManager.StartOpenCloseTransaction())
                {
                    // When handles are given, the layer, type, block and text filters are not used
                    // at all, and every handle that parses and resolves is selected.
                    if (handles != null && handles.Length != 0)
                    {
                        foreach (string raw in handles)
                        {
                            string h = raw?.Trim() ?? "";
                            if (!string.IsNullOrEmpty(h))
                            {
                                long value;
                                if (!long.TryParse(h, NumberStyles.HexNumber, null, out value))
                                {
                                    // Handles that are not hex or that resolve to nothing are
                                    // reported as warnings and skipped, so one bad handle does not
                                    // stop the rest from being selected.
                                    warnings.Add(StringTable.Text209() + h + StringTable.Text196());
                                }
                                else
                                {
                                    ObjectId objectId = database.GetObjectId(false, new Handle(value), 0);
                                    if (objectId.IsNull)
                                        warnings.Add(StringTable.Text210() + h + StringTable.Text196());
                                    else
                                        ids.Add(objectId);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Only the filter path asks LayoutResolver whether the current layout
                        // selection can be used; a non-null answer is returned as the error.
                        string error = LayoutResolver.GetSelectionError(database, openCloseTransaction);
                        if (error != null)
                            return (object)new { Error = error };
                        foreach (ObjectId id in LayoutResolver.EnumerateSelectedEntityIds(database, openCloseTransaction))
                        {
                            // The cap is checked before each entity, so at most maxCount ids are
                            // gathered. With maxCount 0 nothing is gathered and the call returns
                            // zero selected.
                            if (ids.Count >= maxCount)
                                break;
                            try
                            {
                                if (!(openCloseTransaction.GetObject(id, OpenMode.ForRead) is Entity entity))
                                    continue;
                                if (!string.IsNullOrEmpty(layer))
                                {
                                    if (!entity.Layer.Equals(layer, StringComparison.OrdinalIgnoreCase))
                                        continue;
                                }
                                if (!string.IsNullOrEmpty(entityType))
                                {
                                    if (!entity.GetType().Name.Equals(entityType, StringComparison.OrdinalIgnoreCase))
                                        continue;
                                }
                                if (!string.IsNullOrEmpty(blockName))
                                {
                                    if (!(entity is BlockReference blockRef))
                                        continue;
                                    if (!blockRef.Name.Equals(blockName, StringComparison.OrdinalIgnoreCase))
                                        continue;
                                }
                                if (!string.IsNullOrEmpty(textContains) && !MatchesText(entity, textContains, openCloseTransaction))
                                    continue;
                                ids.Add(id);
                            }
                            catch (Exception ex)
                            {
                                DiagnosticLog.LogInfo("[SetEntitySelection] " + ex.Message);
                            }
                        }
                        // The warning is added whenever the count reaches maxCount, including when
                        // exactly maxCount entities matched and nothing was left out.
                        if (ids.Count >= maxCount)
                            warnings.Add(string.Format("Selection limited to the first {0} matching entities. Refine filters to include more.", (object)maxCount));
                    }
                    // An empty result returns before SetImpliedSelection, so the editor's current
                    // selection is left as it was.
                    if (ids.Count == 0)
                        return (object)new { Selected = 0, Warnings = (IEnumerable<string>)warnings, Message = "No entities matched the provided filters." };
                    try
                    {
                        // SetImpliedSelection replaces the current pick-first selection with these
                        // ids rather than adding to it.
                        activeDoc.Editor.SetImpliedSelection(ids.ToArray());
                    }
                    catch (Exception ex)
                    {
                        return (object)new { Error = ("Failed to set selection: " + ex.Message) };
                    }
                    return (object)new
                    {
                        Selected = ids.Count,
                        Warnings = (IEnumerable<string>)warnings,
                        Message = string.Format("Selected {0} entities.", (object)ids.Count)
                    };
                }
            }
        }

        /// <summary>
        /// Clears the current entity selection in the editor.
        /// </summary>
        public static object ClearSelection()
        {
            // Clears the pick-first selection. Unlike the other methods it takes no document lock
            // and opens no transaction, because it reads nothing from the database.
            Autodesk.AutoCAD.ApplicationServices.Document activeDoc = DrawingQueries.ActiveDoc;
            if (activeDoc == null)
                return (object)new { Error = "No active document." };
            try
            {
                // Setting an empty array clears the selection; a failure is returned as an error
                // object rather than thrown.
                activeDoc.Editor.SetImpliedSelection(Array.Empty<Autodesk.AutoCAD.DatabaseServices.ObjectId>());
                return (object)new { Message = "Selection cleared." };
            }
            catch (Exception ex)
            {
                return (object)new { Error = ("Failed to clear selection: " + ex.Message) };
            }
        }

        /// <summary>
        /// Builds a feature list from block references and closed lightweight polylines in the
        /// selected layouts. Each feature gets a code and a name read from attribute tags, and
        /// polylines also get bounds and an area.
        /// </summary>
        public static object GetEntitySummary(string layers = "", string blockNames = "", string entityTypes = "")
        {
            Document doc = DrawingQueries.ActiveDoc;
            if (doc == null)
                return new { Error = "No active document." };

            Database db = doc.Database;
            using (doc.LockDocument())
            {
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    // Each comma list is split, trimmed and stripped of empty entries: " A, ,b"
                    // gives {A, b}. Set lookups ignore case. An empty set means no filter on that
                    // property.
                    HashSet<string> layerSet = layers.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    HashSet<string> blockSet = blockNames.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    HashSet<string> typeSet = entityTypes.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    List<object> features = new List<object>();

                    foreach (ObjectId id in LayoutResolver.EnumerateSelectedEntityIds(db, tr))
                    {
                        try
                        {
                            Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (entity == null)
                                continue;
                            // Layer and type filters apply to every entity before it is sorted
                            // into the block or polyline branch.
                            if (layerSet.Count > 0 && !layerSet.Contains(entity.Layer))
                                continue;
                            if (typeSet.Count > 0 && !typeSet.Contains(entity.GetType().Name))
                                continue;

                            // The block-name filter is checked only for block references; closed
                            // polylines are dropped as soon as any block name is given.
                            BlockReference blockRef = entity as BlockReference;
                            if (blockRef != null)
                            {
                                if (blockSet.Count > 0 && !blockSet.Contains(blockRef.Name))
                                    continue;

                                // This attribute map uses the default comparer, so unlike
                                // GetBlockAttributesByHandle the tag lookups below are
                                // case-sensitive. Failures to read an attribute are ignored in
                                // silence.
                                Dictionary<string, string> attributes = new Dictionary<string, string>();
                                foreach (ObjectId attId in blockRef.AttributeCollection)
                                {
                                    try
                                    {
                                        AttributeReference attRef = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                                        if (attRef != null)
                                            attributes[attRef.Tag] = attRef.TextString;
                                    }
                                    catch
                                    {
                                    }
                                }
                                // Code takes the first non-blank value among three tag names,
                                // tried in order; if none has a value it is an empty string.
                                string code = DrawingQueries.GetNonEmptyValue(attributes, StringTable.GetString588())
                                    ?? DrawingQueries.GetNonEmptyValue(attributes, StringTable.GetString589())
                                    ?? DrawingQueries.GetNonEmptyValue(attributes, StringTable.GetString590())
                                    ?? "";
                                // Name tries two tag names in order and falls back to the block's
                                // own name when both are missing or blank.
                                string name = DrawingQueries.GetNonEmptyValue(attributes, StringTable.GetString591())
                                    ?? DrawingQueries.GetNonEmptyValue(attributes, StringTable.GetString592())
                                    ?? blockRef.Name;
                                features.Add(new
                                {
                                    Handle = blockRef.Handle.ToString(),
                                    Kind = blockRef.Name,
                                    Code = code,
                                    Name = name,
                                    Layer = entity.Layer,
                                    Position = new { X = DrawingQueries.R(blockRef.Position.X), Y = DrawingQueries.R(blockRef.Position.Y) },
                                    Bounds = (object)null,
                                    AreaM2 = (double?)null,
                                    Attributes = attributes
                                });
                            }
                            else
                            {
                                // Only closed lightweight Polyline entities become features; open
                                // polylines, other polyline classes and every other type are
                                // dropped without a warning.
                                Polyline polyline = entity as Polyline;
                                if (polyline != null && polyline.Closed)
                                {
                                    if (blockSet.Count > 0)
                                        continue;
                                    // If the extents of a polyline cannot be computed, the
                                    // exception is caught by the outer handler, so that polyline
                                    // is logged and left out.
                                    Extents3d extents = polyline.GeometricExtents;
                                    // Position is the centre of the extents: min (0,0) and max
                                    // (10,4) give (5,2). AreaM2 is the polyline area divided by
                                    // 1e6 and rounded to 6 decimals, so an area of 2,500,000 gives
                                    // 2.5.
                                    features.Add(new
                                    {
                                        Handle = polyline.Handle.ToString(),
                                        Kind = StringTable.GetString593(),
                                        Code = "",
                                        Name = "",
                                        Layer = entity.Layer,
                                        Position = new
                                        {
                                            X = DrawingQueries.R((extents.MinPoint.X + extents.MaxPoint.X) / 2.0),
                                            Y = DrawingQueries.R((extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0)
                                        },
                                        Bounds = new
                                        {
                                            Min = new { X = DrawingQueries.R(extents.MinPoint.X), Y = DrawingQueries.R(extents.MinPoint.Y) },
                                            Max = new { X = DrawingQueries.R(extents.MaxPoint.X), Y = DrawingQueries.R(extents.MaxPoint.Y) }
                                        },
                                        AreaM2 = DrawingQueries.R(polyline.Area / 1e6, 6),
                                        Attributes = new Dictionary<string, string>()
                                    });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            DiagnosticLog.LogInfo(StringTable.GetString594() + ex.Message);
                        }
                    }

                    // Units echoes the database's insertion units setting, and DrawingName is the
                    // document name without folder or extension.
                    return new
                    {
                        Source = StringTable.GetString595(),
                        Units = db.Insunits.ToString(),
                        DrawingName = Path.GetFileNameWithoutExtension(doc.Name),
                        FeatureCount = features.Count,
                        Features = features
                    };
                }
            }
        }

        /// <summary>
        /// Zooms to the extents of the current space or of a set of entities
        /// identified by handle or filters, retrying on transient errors.
        /// </summary>
        public static object ZoomToEntities(
            [Optional] string[] handles,
            string layer = "",
            string entityType = "",
            string blockName = "",
            string textContains = "",
            int maxCount = 1000,
            double paddingFactor = 0.1,
            bool selectEntities = true)
        {
            // Runs ZoomCore up to three times. Only exceptions that IsTransientError accepts are
            // retried; any other exception, or a third failure, ends in an error object at once.
            Exception lastException = null;
            int attempt;
            for (attempt = 1; attempt <= 3; ++attempt)
            {
                try { return (object)DrawingQueries.ZoomCore(handles, layer, entityType, blockName, textContains, maxCount, paddingFactor, selectEntities); }
                catch (System.Exception ex)
                {
                    lastException = ex;
                    // IsTransientError looks only at the exception message, matching two fixed
                    // error-code fragments without case. Any other message, or a failure on the
                    // third attempt, gives up straight away.
                    if (!IsTransientError(ex) || attempt == 3)
                        return (object)new { Error = ("Zoom failed: " + ex.Message) };
                    // Waits 150 ms before the next attempt, so a call that keeps failing blocks
                    // for about 300 ms in total before the third attempt.
                    System.Threading.Thread.Sleep(150);
                }
            }
            return (object)new
            {
                Error = ("Zoom failed: " + lastException?.Message)
            };
        }

        /// <summary>
        /// Checks whether the exception is a transient error that justifies a retry.
        /// </summary>
        private static bool IsTransientError(Exception ex) =>
            ex.Message.IndexOf("eDuplicateKey", StringComparison.OrdinalIgnoreCase) >= 0
            || ex.Message.IndexOf("eDebeSerDbResidente", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Core of the zoom operation: resolves entities, calculates extents and
        /// queues the zoom command.
        /// </summary>
        private static object ZoomCore(
            string[] handles,
            string layer,
            string entityType,
            string blockName,
            string textContains,
            int maxCount,
            double paddingFactor,
            bool selectEntities)
        {
            // Works out the extents to zoom to, optionally selects the entities, then hands the
            // window to ZoomViewportTo. The zoom itself is queued and happens after this method
            // returns.
            Autodesk.AutoCAD.ApplicationServices.Document activeDoc = DrawingQueries.ActiveDoc;
            if (activeDoc == null)
                return (object)new { Error = "No active document." };

            Autodesk.AutoCAD.DatabaseServices.Database database = activeDoc.Database;
            using (activeDoc.LockDocument())
            {
                using (Autodesk.AutoCAD.DatabaseServices.OpenCloseTransaction openCloseTransaction = database.TransactionManager.StartOpenCloseTransaction())
                {
                    // hasFilters is true when any of the four filter strings is non-empty. With
                    // neither handles nor filters the whole space is used.
                    bool hasHandles = handles != null && handles.Length != 0;
                    bool hasFilters = !string.IsNullOrEmpty(layer) || !string.IsNullOrEmpty(entityType) || !string.IsNullOrEmpty(blockName) || !string.IsNullOrEmpty(textContains);
                    Autodesk.AutoCAD.DatabaseServices.Extents3d extents;
                    int entityCount;

                    // The layout check runs for filters and for the whole-space case, but explicit
                    // handles skip it, as they do in SelectEntities.
                    if (!hasHandles)
                    {
                        string error = LayoutResolver.GetSelectionError(database, openCloseTransaction);
                        if (error != null)
                            return (object)new { Error = error };
                    }

                    List<string> warnings = new List<string>();
                    Autodesk.AutoCAD.DatabaseServices.ObjectId[] reselectIds = null;

                    // With no handles and no filters, the stored drawing extents are used instead
                    // of walking entities, and EntityCount is reported as 0.
                    if (!hasHandles && !hasFilters)
                    {
                        /* --- Whole space: use the database extents --- */
                        BlockTable blockTable = (BlockTable)openCloseTransaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                        ObjectId modelSpaceId = blockTable[BlockTableRecord.ModelSpace];
                        // The first selected layout decides which extents to use: Extmin and
                        // Extmax when it is Model space, otherwise the paper-space Pextmin and
                        // Pextmax.
                        extents = LayoutResolver.SelectedLayoutIds(database, openCloseTransaction)[0] == modelSpaceId
                            ? new Extents3d(database.Extmin, database.Extmax)
                            : new Extents3d(database.Pextmin, database.Pextmax);
                        // No entities are counted in the whole-space case, so EntityCount is 0
                        // even though the zoom succeeds.
                        entityCount = 0;
                        if (selectEntities)
                        {
                            // When selection is requested, the whole-space zoom clears the
                            // selection rather than selecting everything. A failure here is only
                            // logged.
                            try { activeDoc.Editor.SetImpliedSelection(Array.Empty<Autodesk.AutoCAD.DatabaseServices.ObjectId>()); }
                            catch (System.Exception ex) { DiagnosticLog.LogInfo(StringTable.GetString600() + ex.Message); }
                        }
                    }
                    else
                    {
                        /* --- Resolve candidate entities --- */
                        List<ObjectId> entityIds = CollectEntityIds(database, openCloseTransaction, handles, layer, entityType, blockName, textContains, maxCount, warnings);
                        // No matching entities means there is nothing to zoom to, so the method
                        // returns Zoomed false with the warnings from resolving.
                        if (entityIds.Count == 0)
                        {
                            return (object)new
                            {
                                Zoomed = false,
                                EntityCount = 0,
                                Warnings = warnings,
                                Reason = "No entities matched the provided filters."
                            };
                        }

                        /* --- Calculate combined extent --- */
                        bool noExtentsYet = true;
                        // Starts empty; noExtentsYet keeps this default value from ever being
                        // merged, because the first good extents replace it outright.
                        Autodesk.AutoCAD.DatabaseServices.Extents3d combined = new Autodesk.AutoCAD.DatabaseServices.Extents3d();
                        foreach (ObjectId entityId in entityIds)
                        {
                            try
                            {
                                if (!(openCloseTransaction.GetObject(entityId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Entity entity))
                                    continue;
                                Autodesk.AutoCAD.DatabaseServices.Extents3d entityExtents;
                                bool approximated;
                                // An entity without usable extents throws here, which sends it to
                                // the catch below, so it is skipped with a warning instead of
                                // ending the zoom.
                                if (!EntityReports.TryGetExtents(entity, out entityExtents, out approximated))
                                    throw new InvalidOperationException("Invalid entity bounds");
                                // The first valid extents become the starting box, and each later
                                // one widens it through AddExtents.
                                if (noExtentsYet)
                                {
                                    combined = entityExtents;
                                    noExtentsYet = false;
                                }
                                else
                                    combined.AddExtents(entityExtents);
                            }
                            catch (System.Exception ex)
                            {
                                DiagnosticLog.LogInfo("[ZoomCore] " + ex.Message);
                                // The failure is both logged and added to the warnings returned to
                                // the caller, so the caller learns which entities were left out of
                                // the box.
                                warnings.Add(StringTable.GetString604() + ex.Message + StringTable.GetString557());
                            }
                        }

                        // noExtentsYet is still true only when every resolved entity failed to give
                        // extents.
                        if (noExtentsYet)
                        {
                            return (object)new
                            {
                                Zoomed = false,
                                EntityCount = 0,
                                Warnings = warnings,
                                Reason = "No entity with valid extents could be processed."
                            };
                        }

                        /* --- Apply padding --- */
                        extents = DrawingQueries.ApplyPadding(combined, paddingFactor);
                        // EntityCount is the number of resolved ids, which includes any entity
                        // whose extents failed and was left out of the box.
                        entityCount = entityIds.Count;

                        /* --- Selection (optional) --- */
                        if (selectEntities)
                        {
                            ObjectId[] ids = entityIds.ToArray();
                            try { activeDoc.Editor.SetImpliedSelection(ids); }
                            catch (Exception ex) { warnings.Add("Warning: failed to create selection: " + ex.Message); }
                            // The ids are kept so ZoomViewportTo can select them again after the
                            // zoom command, which would otherwise leave the selection changed.
                            reselectIds = ids;
                        }
                    }

                    // Queues the zoom while the lock and transaction are still held; the command
                    // itself runs only after this method has returned.
                    DrawingQueries.ZoomViewportTo(activeDoc, extents, reselectIds);

                    return (object)new
                    {
                        Zoomed = true,
                        EntityCount = entityCount,
                        Extents = new
                        {
                            Min = new { X = Math.Round(extents.MinPoint.X, 4), Y = Math.Round(extents.MinPoint.Y, 4) },
                            Max = new { X = Math.Round(extents.MaxPoint.X, 4), Y = Math.Round(extents.MaxPoint.Y, 4) }
                        },
                        Warnings = warnings
                    };
                }
            }
        }

        /// <summary>
        /// Queues a window zoom to the given extents. When ids are given, they are
        /// selected again once the zoom command has finished.
        /// </summary>
        private static void ZoomViewportTo(
            Autodesk.AutoCAD.ApplicationServices.Document doc,
            Autodesk.AutoCAD.DatabaseServices.Extents3d extents,
            Autodesk.AutoCAD.DatabaseServices.ObjectId[] reselectIds)
        {
            // The command text is a format string from StringTable filled with min X, min Y, max X
            // and max Y. The invariant culture writes decimals with a dot whatever the user's
            // locale is.
            string command = string.Format(CultureInfo.InvariantCulture, StringTable.GetString607(),
                extents.MinPoint.X, extents.MinPoint.Y, extents.MaxPoint.X, extents.MaxPoint.Y);

            // The reselect hook is set up only when there are ids to select; the whole-space zoom
            // passes null and gets no hook.
            if (reselectIds != null && reselectIds.Length != 0)
            {
                CommandEventHandler onCommandFinished = null;
                // The handler is stored in a variable first so the lambda can refer to itself and
                // unsubscribe.
                onCommandFinished = (sender, e) =>
                {
                    // The handler removes itself from all three events on its first call, so it
                    // runs once, for whichever command on this document ends first, whether it
                    // ends well, is cancelled or fails.
                    doc.CommandEnded -= onCommandFinished;
                    doc.CommandCancelled -= onCommandFinished;
                    doc.CommandFailed -= onCommandFinished;

                    EventHandler onIdle = null;
                    // The selection is not set inside the command event but once the application
                    // next goes idle; that idle handler also removes itself, so it runs once.
                    onIdle = (idleSender, idleArgs) =>
                    {
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= onIdle;
                        try
                        {
                            doc.Editor.SetImpliedSelection(reselectIds);
                        }
                        catch (Exception ex)
                        {
                            DiagnosticLog.LogInfo(StringTable.CachedText791() + ex.Message);
                        }
                    };
                    // The idle hook is added only after the command event has fired, so the
                    // selection is set after the zoom command has finished.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += onIdle;
                };
                // The hooks are in place before the command is queued, so the end of the zoom
                // command cannot be missed.
                doc.CommandEnded += onCommandFinished;
                doc.CommandCancelled += onCommandFinished;
                doc.CommandFailed += onCommandFinished;
            }

            // Queued with the document activated and without echo; AutoCAD runs it once it
            // processes its command queue.
            doc.SendStringToExecute(command, true, false, false);
        }

        /// <summary>
        /// Expands an extent proportionally by a padding factor.
        /// </summary>
        private static Autodesk.AutoCAD.DatabaseServices.Extents3d ApplyPadding(
            Autodesk.AutoCAD.DatabaseServices.Extents3d extents,
            double paddingFactor)
        {
            // A zero or negative factor returns the extents unchanged. Otherwise each side grows
            // by the factor times the width or height: with a factor of 0.1, X from 0 to 100
            // becomes -10 to 110.
            if (paddingFactor <= 0.0)
                return extents;

            double dx = (extents.MaxPoint.X - extents.MinPoint.X) * paddingFactor;
            double dy = (extents.MaxPoint.Y - extents.MinPoint.Y) * paddingFactor;

            // A zero-width or zero-height box, such as a single point, would get no padding, so
            // 10% of the larger of |MinPoint| and 1 is used instead. A point at X=50 then gets dx
            // 5, and a point at X=0 gets dx 0.1.
            if (dx <= 0.0) dx = Math.Max(Math.Abs(extents.MinPoint.X), 1.0) * 0.1;
            if (dy <= 0.0) dy = Math.Max(Math.Abs(extents.MinPoint.Y), 1.0) * 0.1;

            return new Autodesk.AutoCAD.DatabaseServices.Extents3d(
                new Autodesk.AutoCAD.Geometry.Point3d(extents.MinPoint.X - dx, extents.MinPoint.Y - dy, extents.MinPoint.Z),
                new Autodesk.AutoCAD.Geometry.Point3d(extents.MaxPoint.X + dx, extents.MaxPoint.Y + dy, extents.MaxPoint.Z));
        }

        // =========================================================================
        /// <summary>
        /// Resolves the set of entities to zoom/select. Uses explicit handles when
        /// available, otherwise iterates the current space with attribute filters.
        /// </summary>
        internal static List<Autodesk.AutoCAD.DatabaseServices.ObjectId> CollectEntityIds(
            Autodesk.AutoCAD.DatabaseServices.Database db,
            Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            string[] handles,
            string layer,
            string entityType,
            string blockName,
            string textContains,
            int maxCount,
            List<string> warnings)
        {
            // Shared by the zoom path: explicit handles win, and otherwise the selected layouts
            // are walked with the same layer, type, block and text checks that SelectEntities
            // uses. Problems go into the warnings list the caller passed in.
            List<Autodesk.AutoCAD.DatabaseServices.ObjectId> ids = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();

            if (handles != null && handles.Length != 0)
            {
                foreach (string raw in handles)
                {
                    string h = raw?.Trim() ?? "";
                    // Null or blank handles are skipped without a warning; only text that fails to
                    // parse or resolve gives one.
                    if (string.IsNullOrEmpty(h)) continue;

                    long value;
                    // Handles are plain hex, as in GetEntityByHandle. A failure here adds a
                    // warning and moves on to the next handle.
                    if (!long.TryParse(h, NumberStyles.HexNumber, null, out value))
                    {
                        warnings.Add(StringTable.Text209() + h + StringTable.Text196());
                        continue;
                    }

                    var id = db.GetObjectId(false, new Autodesk.AutoCAD.DatabaseServices.Handle(value), 0);
                    if (id.IsNull)
                        warnings.Add(StringTable.Text210() + h + StringTable.Text196());
                    else
                        ids.Add(id);
                }
            }
            else
            {
                foreach (var id in LayoutResolver.EnumerateSelectedEntityIds(db, tr))
                {
                    // The cap is checked before each entity, so the list never holds more than
                    // maxCount ids. The handle path has no cap.
                    if (ids.Count >= maxCount) break;
                    try
                    {
                        if (!(tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Entity ent))
                            continue;

                        if (!string.IsNullOrEmpty(layer) && !ent.Layer.Equals(layer, StringComparison.OrdinalIgnoreCase)) continue;
                        if (!string.IsNullOrEmpty(entityType) && !ent.GetType().Name.Equals(entityType, StringComparison.OrdinalIgnoreCase)) continue;

                        if (!string.IsNullOrEmpty(blockName))
                        {
                            if (!(ent is Autodesk.AutoCAD.DatabaseServices.BlockReference br) ||
                                !br.Name.Equals(blockName, StringComparison.OrdinalIgnoreCase))
                                continue;
                        }

                        if (!string.IsNullOrEmpty(textContains) && !DrawingQueries.MatchesText(ent, textContains, tr))
                            continue;

                        ids.Add(id);
                    }
                    catch (System.Exception ex)
                    {
                        DiagnosticLog.LogInfo("[ResolveZoomEntities] " + ex.Message);
                    }
                }
                // The cap warning is added whenever the count reaches maxCount, whether or not
                // more entities would have matched.
                if (ids.Count >= maxCount)
                    warnings.Add(string.Format(StringTable.Text212(), (object)maxCount));
            }

            return ids;
        }

        /// <summary>
        /// Gathers clean-up figures: layers and block definitions that no entity uses, entities on
        /// one reserved layer name, and entities with an explicit colour.
        /// </summary>
        public static object GetDrawingStatistics()
        {
            Document doc = DrawingQueries.ActiveDoc;
            if (doc == null)
                return new { Error = "No active document." };

            Database db = doc.Database;
            using (doc.LockDocument())
            {
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    // The selected layouts' block record ids, used to limit the layer-zero and
                    // colour counts to entities owned directly by those layouts.
                    HashSet<ObjectId> layoutIds = new HashSet<ObjectId>((IEnumerable<ObjectId>)LayoutResolver.SelectedLayoutIds(db, tr));
                    Dictionary<string, int> layerCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    Dictionary<string, int> blockCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    int onLayerZero = 0;
                    int colorOverrides = 0;

                    // Layer and block usage is counted over every id EnumerateAllEntityIds yields,
                    // not just the selected layouts, so a layer used only in another layout is not
                    // reported as unused.
                    foreach (ObjectId id in LayoutResolver.EnumerateAllEntityIds(db, tr))
                    {
                        try
                        {
                            Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (entity == null)
                                continue;
                            int layerCount;
                            // Counts each entity against its layer; the dictionary ignores case,
                            // so usage is matched to layer names without regard to case.
                            layerCounts[entity.Layer] = layerCounts.TryGetValue(entity.Layer, out layerCount) ? layerCount + 1 : 1;
                            // Only entities whose owner is one of the selected layout records
                            // count toward the layer-zero and colour-override figures.
                            if (layoutIds.Contains(entity.OwnerId))
                            {
                                if (entity.Layer.Equals(StringTable.Text230(), StringComparison.OrdinalIgnoreCase))
                                    onLayerZero++;
                                // A colour set by index or by true colour counts as an override;
                                // ByLayer and ByBlock colours do not.
                                if (entity.Color.ColorMethod == ColorMethod.ByAci || entity.Color.ColorMethod == ColorMethod.ByColor)
                                    colorOverrides++;
                            }
                            BlockReference blockRef = entity as BlockReference;
                            if (blockRef != null)
                            {
                                int blockCount;
                                // Block usage is counted by the reference's name, without case,
                                // for comparison with the definition names below.
                                blockCounts[blockRef.Name] = blockCounts.TryGetValue(blockRef.Name, out blockCount) ? blockCount + 1 : 1;
                            }
                        }
                        catch (Exception ex)
                        {
                            DiagnosticLog.LogInfo(StringTable.GetString609() + ex.Message);
                        }
                    }

                    // Every layer record name, in table order. LayerCount in the result is this
                    // full list's length.
                    List<string> layerNames = ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
                        .Cast<ObjectId>()
                        .Select(layerId => tr.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord)
                        .Where(ltr => ltr != null)
                        .Select(ltr => ltr.Name)
                        .ToList();
                    // A layer is unused when no counted entity sits on it. The layer named by
                    // StringTable.Text230 is always left out of this list.
                    List<string> unusedLayers = layerNames
                        .Where(name => !name.Equals(StringTable.Text230(), StringComparison.OrdinalIgnoreCase) && !layerCounts.ContainsKey(name))
                        .OrderBy(name => name)
                        .ToList();
                    // Candidate definitions leave out anonymous, layout and external reference
                    // blocks, so only ordinary named blocks can be reported as unused.
                    List<string> blockNames = ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                        .Cast<ObjectId>()
                        .Select(blockId => tr.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord)
                        .Where(btr => btr != null && !btr.IsAnonymous && !btr.IsLayout && !btr.IsFromExternalReference)
                        .Select(btr => btr.Name)
                        .ToList();
                    // A definition is unused when no counted block reference carries its name.
                    List<string> unusedBlocks = blockNames
                        .Where(name => !blockCounts.ContainsKey(name))
                        .OrderBy(name => name)
                        .ToList();

                    // The summary joins three formatted sentences; the layer-zero and colour
                    // counts pick one of two StringTable words depending on whether the count is
                    // exactly 1.
                    string summary = string.Format(StringTable.GetString610(), unusedLayers.Count, unusedBlocks.Count)
                        + string.Format(StringTable.GetString611(), onLayerZero, onLayerZero == 1 ? StringTable.GetString464() : StringTable.GetString612())
                        + string.Format(StringTable.GetString613(), colorOverrides, colorOverrides == 1 ? StringTable.GetString464() : StringTable.GetString612());

                    return new
                    {
                        Requested = LayoutResolver.Requested,
                        LayerCount = layerNames.Count,
                        UnusedLayerCount = unusedLayers.Count,
                        UnusedLayers = unusedLayers,
                        BlockCount = blockNames.Count,
                        UnusedBlockCount = unusedBlocks.Count,
                        UnusedBlocks = unusedBlocks,
                        EntitiesOnLayerZero = onLayerZero,
                        EntitiesWithColorOverride = colorOverrides,
                        Summary = summary
                    };
                }
            }
        }

        // =========================================================================
        // Helpers
        // =========================================================================
        private static void AccumulateTypes(Autodesk.AutoCAD.DatabaseServices.Transaction tr, IEnumerable<Autodesk.AutoCAD.DatabaseServices.ObjectId> ids, bool populateType, Dictionary<string, int> typeCounts, bool populateLayer, Dictionary<string, Dictionary<string, int>> layerMap)
        {
            // Adds one entity type name per readable entity into the type map, the per-layer map,
            // or both, each only when its flag is set and its map is not null. Objects that are
            // not entities are skipped, and read failures are logged and skipped.
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId objectId in ids)
            {
                try
                {
                    if (tr.GetObject(objectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Entity entity)
                    {
                        // The CLR type name is the key, so subclasses count under their own names:
                        // an AttributeDefinition is counted as AttributeDefinition, not as DBText.
                        string name = entity.GetType().Name;
                        if (populateType && typeCounts != null)
                        {
                            int count;
                            typeCounts[name] = typeCounts.TryGetValue(name, out count) ? count + 1 : 1;
                        }
                        if (populateLayer && layerMap != null)
                        {
                            Dictionary<string, int> layerTypes;
                            // The inner map for a layer is created on first sight. The outer map's
                            // comparer, chosen by the caller, decides whether layer names are
                            // merged without case.
                            if (!layerMap.TryGetValue(entity.Layer, out layerTypes))
                            {
                                layerTypes = new Dictionary<string, int>();
                                layerMap[entity.Layer] = layerTypes;
                            }
                            int count;
                            layerTypes[name] = layerTypes.TryGetValue(name, out count) ? count + 1 : 1;
                        }
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLog.LogInfo("[AccumulateTypes] " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Counts every record of the symbol table that the id names.
        /// </summary>
        private static int GetSymbolCount<T>(Database db, Transaction tr, ObjectId tableId) where T : SymbolTable => ((T)tr.GetObject(tableId, OpenMode.ForRead)).Cast<ObjectId>().Count();

        /// <summary>
        /// Counts block records that are neither anonymous nor layouts, the same rule
        /// GetBlockDefinitions uses to list them, so the two figures agree.
        /// </summary>
        private static int GetBlockDefCount(Database db, Transaction tr) => ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead)).Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord).Count(b => b != null && !b.IsAnonymous && !b.IsLayout);

        /// <summary>
        /// Returns the name of the linetype record the id names, or "ByLayer" when opening or
        /// casting it fails for any reason.
        /// </summary>
        private static string GetLinetypeName(Transaction tr, ObjectId id)
        {
            try
            {
                return ((LinetypeTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name;
            }
            catch
            {
                return "ByLayer";
            }
        }

        /// <summary>
        /// Builds the camelCase dictionary that GetEntities, GetEntityByHandle and the paging
        /// cursor rely on. Common keys come first, then type-specific keys from the first matching
        /// branch, checked in a fixed order.
        /// </summary>
        private static object EntityToObject(Autodesk.AutoCAD.DatabaseServices.Entity ent, Autodesk.AutoCAD.DatabaseServices.Transaction tr, bool includeVertices = false)
        {
            // Holds the fields every entity has. "entityId" is the handle in hex, which
            // GetEntities reads back as the next cursor.
            Dictionary<string, object> dictionary = new Dictionary<string, object>(8)
            {
                ["entityId"] = (object)ent.Handle.ToString(),
                ["type"] = (object)ent.GetType().Name,
                ["layer"] = (object)ent.Layer,
                ["colorIndex"] = (object)ent.Color.ColorIndex,
                ["linetype"] = (object)ent.Linetype
            };
            string ownerLayoutName = LayoutResolver.GetLayoutName(ent.OwnerId, tr);
            // The owning block name is added when it is known and either all spaces were requested
            // or the owner is not model space, so in single-space queries model-space entities
            // carry no "block" key.
            if (ownerLayoutName != null && (LayoutResolver.IsAll || !ownerLayoutName.Equals("*MODEL_SPACE", StringComparison.OrdinalIgnoreCase)))
                dictionary["block"] = (object)ownerLayoutName;
            Autodesk.AutoCAD.DatabaseServices.Viewport viewport1 = ent as Autodesk.AutoCAD.DatabaseServices.Viewport;
            if (viewport1 != null)
            {
                // Viewports report their number, centre, size, custom scale with 6 decimals, view
                // centre and view height, plus their on and locked flags.
                dictionary["vpNumber"] = (object)viewport1.Number;
                dictionary["center"] = DrawingQueries.PtToObj(viewport1.CenterPoint);
                dictionary["width"] = (object)DrawingQueries.R(viewport1.Width);
                dictionary["height"] = (object)DrawingQueries.R(viewport1.Height);
                dictionary["scale"] = (object)DrawingQueries.R(viewport1.CustomScale, 6);
                dictionary["viewCenter"] = (object)new
                {
                    X = DrawingQueries.R(viewport1.ViewCenter.X),
                    Y = DrawingQueries.R(viewport1.ViewCenter.Y)
                };
                dictionary["viewHeight"] = (object)DrawingQueries.R(viewport1.ViewHeight);
                dictionary["isEnabled"] = (object)viewport1.On;
                dictionary["isLocked"] = (object)viewport1.Locked;
            }
            else
            {
                // DBText is checked before the other types, so classes derived from it, such as
                // attribute definitions, are reported through this branch with text, height,
                // position and rotation in degrees.
                Autodesk.AutoCAD.DatabaseServices.DBText dbText = ent as Autodesk.AutoCAD.DatabaseServices.DBText;
                if (dbText != null)
                {
                    dictionary["text"] = (object)dbText.TextString;
                    dictionary["height"] = (object)DrawingQueries.R(dbText.Height);
                    dictionary["position"] = DrawingQueries.PtToObj(dbText.Position);
                    dictionary["rotation"] = (object)DrawingQueries.R(dbText.Rotation * 180.0 / Math.PI, 2);
                }
                else
                {
                    Autodesk.AutoCAD.DatabaseServices.MText mtext = ent as Autodesk.AutoCAD.DatabaseServices.MText;
                    if (mtext != null)
                    {
                        // MText.Text is the plain text, without the formatting codes held in
                        // Contents, which keeps the output readable.
                        dictionary["text"] = (object)mtext.Text;
                        dictionary["height"] = (object)DrawingQueries.R(mtext.TextHeight);
                        dictionary["position"] = DrawingQueries.PtToObj(mtext.Location);
                        dictionary["width"] = (object)DrawingQueries.R(mtext.Width);
                    }
                    else

                        if (ent is Autodesk.AutoCAD.DatabaseServices.Line line)
                    {
                        dictionary["start"] = PtToObj(line.StartPoint);
                        dictionary["end"] = PtToObj(line.EndPoint);
                        dictionary["length"] = (object)DrawingQueries.R(line.Length);
                    }
                    else if (ent is Autodesk.AutoCAD.DatabaseServices.Circle circle)
                    {
                        dictionary["center"] = DrawingQueries.PtToObj(circle.Center);
                        dictionary["radius"] = (object)DrawingQueries.R(circle.Radius);
                        dictionary["area"] = (object)R(circle.Area);
                    }
                    else
                    {
                        Autodesk.AutoCAD.DatabaseServices.Arc arc = ent as Autodesk.AutoCAD.DatabaseServices.Arc;
                        if (arc != null)
                        {
                            dictionary["center"] = DrawingQueries.PtToObj(arc.Center);
                            dictionary["radius"] = (object)DrawingQueries.R(arc.Radius);
                            dictionary["startAngle"] = (object)DrawingQueries.R(arc.StartAngle * 180.0 / Math.PI, 2);
                            dictionary["endAngle"] = (object)DrawingQueries.R(arc.EndAngle * 180.0 / Math.PI, 2);
                            dictionary["length"] = (object)DrawingQueries.R(arc.Length);
                        }
                        else

                            if (ent is Autodesk.AutoCAD.DatabaseServices.Polyline polyline)
                        {
                            dictionary["vertexCount"] = (object)polyline.NumberOfVertices;
                            dictionary["length"] = (object)DrawingQueries.R(polyline.Length);
                            dictionary["closed"] = (object)polyline.Closed;
                            // Area is reported only for closed polylines; open ones get 0.0.
                            // Vertices are listed only when includeVertices is set.
                            dictionary["area"] = (object)(polyline.Closed ? R(polyline.Area) : 0.0);
                            if (includeVertices)
                            {
                                List<object> list = new List<object>(polyline.NumberOfVertices);
                                for (int index = 0; index < polyline.NumberOfVertices; ++index)
                                    list.Add(DrawingQueries.PtToObj(polyline.GetPoint3dAt(index)));
                                dictionary["vertices"] = (object)list;
                            }
                        }
                        else if (ent is Autodesk.AutoCAD.DatabaseServices.Polyline3d polyline3d)
                        {
                            int vertexCount = 0;
                            List<object> list = includeVertices ? new List<object>() : null;
                            // Only children that cast to PolylineVertex3d are counted and listed,
                            // so vertexCount matches the number of vertices reported.
                            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId vertexId in polyline3d)
                            {
                                if (tr.GetObject(vertexId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.PolylineVertex3d polylineVertex3d)
                                {
                                    ++vertexCount;
                                    list?.Add(DrawingQueries.PtToObj(polylineVertex3d.Position));
                                }
                            }
                            dictionary["vertexCount"] = (object)vertexCount;
                            dictionary["closed"] = (object)polyline3d.Closed;
                            if (includeVertices && list != null)
                                dictionary["vertices"] = (object)list;
                        }
                        else
                        {
                            Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference = ent as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                            if (blockReference != null)
                            {
                                dictionary["blockName"] = (object)blockReference.Name;
                                dictionary["position"] = DrawingQueries.PtToObj(blockReference.Position);
                                dictionary["rotation"] = (object)DrawingQueries.R(blockReference.Rotation * 180.0 / Math.PI, 2);
                                dictionary["scale"] = (object)new
                                {
                                    X = DrawingQueries.R(blockReference.ScaleFactors.X),
                                    Y = DrawingQueries.R(blockReference.ScaleFactors.Y)
                                };
                                // The attributes key appears only when the reference has
                                // attributes; unreadable attributes are skipped in silence and a
                                // repeated tag keeps the last value.
                                if (blockReference.AttributeCollection.Count > 0)
                                {
                                    Dictionary<string, string> attributes = new Dictionary<string, string>();
                                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId attId in blockReference.AttributeCollection)
                                    {
                                        try
                                        {
                                            if (tr.GetObject(attId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.AttributeReference attributeReference)
                                                attributes[attributeReference.Tag] = attributeReference.TextString;
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    dictionary["attributes"] = (object)attributes;
                                }
                            }
                            else
                            {
                                Autodesk.AutoCAD.DatabaseServices.Dimension dimension = ent as Autodesk.AutoCAD.DatabaseServices.Dimension;
                                if (dimension != null)
                                {
                                    dictionary["measurement"] = (object)DrawingQueries.R(dimension.Measurement);
                                    dictionary["text"] = (object)dimension.DimensionText;
                                }
                                else if (ent is Autodesk.AutoCAD.DatabaseServices.Hatch hatch)
                                {
                                    // Each hatch property is read in its own try, so an area that
                                    // cannot be computed, for example, still leaves patternName
                                    // and associative in the result.
                                    try
                                    {
                                        dictionary["patternName"] = (object)hatch.PatternName;
                                    }
                                    catch (Exception ex)
                                    {
                                        DiagnosticLog.LogInfo(string.Format("[EntityToObject] Hatch '{0}' PatternName: {1}", (object)hatch.Handle, (object)ex.Message));
                                    }
                                    try
                                    {
                                        dictionary["area"] = (object)DrawingQueries.R(hatch.Area);
                                    }
                                    catch (Exception ex)
                                    {
                                        DiagnosticLog.LogInfo(string.Format("[EntityToObject] Hatch '{0}' Area: {1}", (object)hatch.Handle, (object)ex.Message));
                                    }
                                    try
                                    {
                                        dictionary["associative"] = (object)hatch.Associative;
                                    }
                                    catch (Exception ex)
                                    {
                                        DiagnosticLog.LogInfo(string.Format("[EntityToObject] Hatch '{0}' Associative: {1}", (object)hatch.Handle, (object)ex.Message));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return (object)dictionary;
        }

        /// <summary>
        /// Matches the filter as a substring, ordinal and ignoring case, against DBText and MText
        /// text and against block reference attribute values. Any other entity type never matches.
        /// Callers skip this check when the filter is empty.
        /// </summary>
        private static bool MatchesText(Autodesk.AutoCAD.DatabaseServices.Entity ent, string filter, Autodesk.AutoCAD.DatabaseServices.Transaction tr)
        {
            StringComparison comparisonType = StringComparison.OrdinalIgnoreCase;
            Autodesk.AutoCAD.DatabaseServices.DBText dbText = ent as Autodesk.AutoCAD.DatabaseServices.DBText;
            Autodesk.AutoCAD.DatabaseServices.MText mtext;
            Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference;
            return dbText != null ? dbText.TextString.IndexOf(filter, comparisonType) >= 0 : (mtext = ent as Autodesk.AutoCAD.DatabaseServices.MText) != null ? mtext.Text.IndexOf(filter, comparisonType) >= 0 : (blockReference = ent as Autodesk.AutoCAD.DatabaseServices.BlockReference) != null && DrawingQueries.MatchesBlockAttributes(blockReference, filter, tr, comparisonType);
        }

        /// <summary>
        /// Returns true at the first attribute whose value contains the filter. Attributes that
        /// cannot be read are skipped in silence.
        /// </summary>
        private static bool MatchesBlockAttributes(Autodesk.AutoCAD.DatabaseServices.BlockReference block, string filter, Autodesk.AutoCAD.DatabaseServices.Transaction tr, StringComparison cmp)
        {
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId attId in block.AttributeCollection)
            {
                try
                {
                    if (tr.GetObject(attId, OpenMode.ForRead) is AttributeReference attributeReference && attributeReference.TextString.IndexOf(filter, cmp) >= 0)
                        return true;
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Rounds to 4 decimals unless told otherwise; Math.Round's default rounds midpoints to
        /// even. For example, R(1.23456) gives 1.2346.
        /// </summary>
        private static double R(double v, int decimals = 4) => Math.Round(v, decimals);

        /// <summary>
        /// Turns a point into an X, Y, Z object, each value rounded to 4 decimals by R.
        /// </summary>
        private static object PtToObj(Autodesk.AutoCAD.Geometry.Point3d p) => (object)new
        {
            X = DrawingQueries.R(p.X),
            Y = DrawingQueries.R(p.Y),
            Z = DrawingQueries.R(p.Z)
        };

        /// <summary>
        /// Returns the value for the tag only when it exists and is not blank, otherwise null, so
        /// the ?? chains in GetEntitySummary move on to the next tag. With {"A":" ", "B":"x"},
        /// looking up A gives null and B gives "x".
        /// </summary>
        internal static string GetNonEmptyValue(Dictionary<string, string> attrs, string tagKey)
        {
            string value;
            return attrs.TryGetValue(tagKey, out value) && !string.IsNullOrWhiteSpace(value) ? value : null;
        }
    }
}
