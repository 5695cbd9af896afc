/*
 * Answers read-only inspection queries against the active drawing: an inventory of counts, lengths
 * and areas grouped by layer and type, a ranking of the largest-area entities, the combined
 * bounding box of a chosen set of entities, and distances between points or between entity boxes.
 * Each public query first resolves the active document and returns an error object when there is
 * none. The entity-based paths then lock the document and open objects for read inside an
 * open-close transaction that lasts for the whole call. Entities come from LayoutResolver,
 * DrawingQueries or a hex handle, pass through MatchesFilters, and are measured by TryMeasure and
 * TryGetExtents. Numbers are rounded to four decimals, and per-entity failures are logged, turned
 * into warnings or returned as an error member.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Licensing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using StringTables;
using Exception = System.Exception;

namespace AcadRibbon
{
    // Drawing-inspection query tools: inventory, extents, largest closed outlines
    // and distance/bbox measurement.
    internal static class EntityReports
    {
        /// <summary>
        /// Read on every call, so each query sees whichever document DocumentResolver reports at
        /// that moment; a null here is what makes the public queries return DocError.
        /// </summary>
        private static Document ActiveDoc => DocumentResolver.Current;

        /// <summary>
        /// Uses the same single-member error shape that ErrorResult builds, so the no-document
        /// failure looks like every other failure result.
        /// </summary>
        private static object DocError() =>
            new { error = "No hay un dibujo AutoCAD activo." };

        private static object ErrorResult(string message) => new { error = message };

        /// <summary>
        /// Defaults to four decimals, e.g. 3.14159265 becomes 3.1416; exact midpoints follow
        /// Math.Round's default to-even rule.
        /// </summary>
        private static double Round(double value, int digits = 4) => Math.Round(value, digits);

        /// <summary>
        /// Z is always emitted, even though several callers build their points with Z forced to 0.
        /// </summary>
        private static object PointJson(Point3d point) => new
        {
            x = Round(point.X),
            y = Round(point.Y),
            z = Round(point.Z)
        };

        /// <summary>
        /// Best-effort area/length of a curve-like entity. Returns false when the
        /// entity has no meaningful bounded area or length (e.g. Point, Ray).
        /// </summary>
        private static bool TryMeasure(Entity entity, out double length, out double area)
        {
            length = 0.0;
            area = 0.0;

            // Reading Area can throw for some hatches; that makes the entity count as
            // unmeasurable. A hatch's length always stays 0.
            if (entity is Hatch hatch)
            {
                try { area = hatch.Area; return true; }
                catch { return false; }
            }

            // Circle is tested before the generic Curve branch so the closed-form formulas are
            // used; radius 2 gives length 4π ≈ 12.5664 and area 4π ≈ 12.5664.
            if (entity is Circle circle)
            {
                length = 2.0 * Math.PI * circle.Radius;
                area = Math.PI * circle.Radius * circle.Radius;
                return true;
            }

            if (entity is Curve curve)
            {
                try
                {
                    // Length is the distance from the start parameter to the end parameter; a
                    // curve that cannot report distances makes the whole entity unmeasurable.
                    length = curve.GetDistanceAtParameter(curve.EndParam) -
                             curve.GetDistanceAtParameter(curve.StartParam);
                }
                catch { return false; }

                // Only closed curves contribute area. If Area throws, the curve is still counted
                // with area 0, so open curves add length only.
                if (curve.Closed)
                {
                    try { area = curve.Area; }
                    catch { /* open/unsupported curve types */ }
                }
                return true;
            }

            // Entities that are not hatches or curves, such as text or block references, end here;
            // the summary counts them as skipped and the outline ranking ignores them.
            return false;
        }

        /// <summary>
        /// Extents3d can throw for text or block references with zero geometry.
        /// Fall back to a coarse bounding box for those to keep inspect/query tools
        /// resilient. Sets <paramref name="approximate"/> when fallback was used.
        /// Returns false if no bounding information is available for the entity.
        /// </summary>
        internal static bool TryGetExtents(Entity entity, out Extents3d extents, out bool approximate)
        {
            approximate = false;
            try
            {
                // The exact GeometricExtents is tried first, and on success approximate stays
                // false.
                extents = entity.GeometricExtents;
                return true;
            }
            catch
            {
                // The out value must be assigned before any return from the catch; callers receive
                // this default when false is returned.
                extents = default;

                if (entity is DBText text)
                {
                    // The estimated width is Height × 0.6 × the character count, with at least one
                    // character. For Height 2.5 and "ABCD", the width is 6.
                    double width = text.Height * 0.6 *
                                   Math.Max(1, text.TextString.Length);
                    double cos = Math.Cos(text.Rotation);
                    double sin = Math.Sin(text.Rotation);
                    Point3d p = text.Position;
                    // These are the x and y offsets of the four corners of the rotated
                    // width×height rectangle from Position. With rotation 0 and the numbers above,
                    // xs are {0, 6, 0, 6} and ys are {0, 0, 2.5, 2.5}, so the box spans 6 by 2.5.
                    double[] xs = { 0.0, width * cos, -text.Height * sin,
                                    width * cos - text.Height * sin };
                    double[] ys = { 0.0, width * sin, text.Height * cos,
                                    width * sin + text.Height * cos };
                    // Both corners take the Z of Position, so the fallback box is flat.
                    extents = new Extents3d(
                        new Point3d(p.X + xs.Min(), p.Y + ys.Min(), p.Z),
                        new Point3d(p.X + xs.Max(), p.Y + ys.Max(), p.Z));
                    approximate = true;
                    return true;
                }

                // A block reference collapses to a zero-size box at its insertion point. It still
                // widens a combined box, but it has no width or height of its own.
                if (entity is BlockReference blockRef)
                {
                    extents = new Extents3d(blockRef.Position, blockRef.Position);
                    approximate = true;
                    return true;
                }

                // Any other entity type reports no extents, and each caller decides whether that
                // means skipping, a warning or an error.
                return false;
            }
        }

        /// <summary>
        /// Every non-empty filter must match (logical AND), and null or empty filters are ignored.
        /// Layer, type and block-name tests compare whole strings case-insensitively; the type test
        /// uses the .NET class name, so "line" matches Line but not Polyline.
        /// </summary>
        private static bool MatchesFilters(
            Entity entity,
            string layerFilter,
            string typeFilter,
            string blockNameFilter,
            string textFilter,
            Transaction tr)
        {
            if (!string.IsNullOrEmpty(layerFilter) &&
                !entity.Layer.Equals(layerFilter, StringComparison.OrdinalIgnoreCase))
                return false;

            if (!string.IsNullOrEmpty(typeFilter) &&
                !entity.GetType().Name.Equals(typeFilter, StringComparison.OrdinalIgnoreCase))
                return false;

            // A block-name filter excludes every entity that is not a block reference.
            if (!string.IsNullOrEmpty(blockNameFilter))
            {
                if (!(entity is BlockReference br) ||
                    !br.Name.Equals(blockNameFilter, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            // Only DBText and MText can pass a text filter, as a case-insensitive substring test;
            // for example, "door" matches "Front DOOR 2".
            if (!string.IsNullOrEmpty(textFilter))
            {
                string raw = entity is DBText text ? text.TextString :
                             entity is MText mtext ? mtext.Text : null;
                if (raw is null ||
                    raw.IndexOf(textFilter, StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Summarize a drawing's contents: per-layer and per-entity counts plus total
        /// drawn length and enclosed area. Includes the requested layout and insert units.
        /// </summary>
        public static object SummarizeEntities(string layerFilter, string typeFilter, string blockNameFilter, bool includeByType)
        {
            Document doc = ActiveDoc;
            if (doc is null) return DocError();

            Database db = doc.Database;
            // The lock and transaction stay open for the whole scan, and the result lists are
            // materialised with ToList inside this block, before both are disposed.
            using (doc.LockDocument())
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // Layer names group case-insensitively, so "Walls" and "WALLS" share one row,
                // keyed by the spelling seen first. Type names use the default case-sensitive
                // comparer.
                var byLayer = new Dictionary<string, (int count, double length, double area)>(StringComparer.OrdinalIgnoreCase);
                var byType = new Dictionary<string, (int count, double length, double area)>();

                // measuredItems counts only entities that TryMeasure accepted, and
                // skippedUnmeasurable counts those it rejected; entities that fail the filters or
                // throw are in neither count.
                int measuredItems = 0;
                int skippedUnmeasurable = 0;
                double totalLength = 0.0;
                double totalArea = 0.0;

                foreach (ObjectId id in LayoutResolver.EnumerateSelectedEntityIds(db, tr))
                {
                    try
                    {
                        // Ids come from LayoutResolver.EnumerateSelectedEntityIds, and anything
                        // that does not open as an Entity is skipped.
                        Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity is null) continue;
                        // The text filter is passed as null here, so only the layer, type and
                        // block-name filters apply to the inventory.
                        if (!MatchesFilters(entity, layerFilter, typeFilter, blockNameFilter, null, tr))
                            continue;

                        double length, area;
                        if (!TryMeasure(entity, out length, out area))
                        {
                            skippedUnmeasurable++;
                            continue;
                        }

                        measuredItems++;
                        totalLength += length;
                        totalArea += area;

                        // The tuples are values, so each total is read, rebuilt and written back,
                        // and a missing key starts from default (0, 0, 0). For example, a layer
                        // with a 10-long line and a radius-1 circle ends at count 2, length ≈
                        // 16.2832 and area ≈ 3.1416.
                        var layerTotals = byLayer.TryGetValue(entity.Layer, out var lt) ? lt : default;
                        byLayer[entity.Layer] = (layerTotals.count + 1, layerTotals.length + length, layerTotals.area + area);

                        string typeName = entity.GetType().Name;
                        var typeTotals = byType.TryGetValue(typeName, out var tt) ? tt : default;
                        byType[typeName] = (typeTotals.count + 1, typeTotals.length + length, typeTotals.area + area);
                    }
                    catch (Exception ex)
                    {
                        // One failing entity is logged and the scan continues, so a bad object
                        // does not abort the inventory.
                        DiagnosticLog.LogInfo("[MCP-AutoCAD] Skipping an entity during inventory: " + ex.Message);
                    }
                }

                // Layers are sorted by name ascending and types by descending count; byType is
                // null unless includeByType is set.
                return new
                {
                    layout = LayoutResolver.Requested,
                    insunits = db.Insunits.ToString(),
                    space = StringTable.GetString551(),
                    itemCount = measuredItems,
                    skippedNoMeasure = skippedUnmeasurable,
                    totalLength = Round(totalLength),
                    totalArea = Round(totalArea),
                    byLayer = byLayer
                        .OrderBy(k => k.Key)
                        .Select(k => new
                        {
                            layer = k.Key,
                            count = k.Value.count,
                            length = Round(k.Value.length),
                            area = Round(k.Value.area)
                        })
                        .ToList(),
                    byType = includeByType ? byType
                        .OrderByDescending(k => k.Value.count)
                        .Select(k => new
                        {
                            type = k.Key,
                            count = k.Value.count,
                            length = Round(k.Value.length),
                            area = Round(k.Value.area)
                        })
                        .ToList() : null
                };
            }
        }

        /// <summary>
        /// Find the N largest-area closed outlines after filtering by layer,
        /// entity type and minimum area. Useful for "which shape covers this area?".
        /// </summary>
        public static object GetTopEntities(string layerFilter, string typeFilter, double minArea, int maxCount, bool includeHatches)
        {
            Document doc = ActiveDoc;
            if (doc is null) return DocError();

            Database db = doc.Database;
            using (doc.LockDocument())
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // Each candidate keeps its unrounded area beside the output object, so the ranking
                // and the total use full precision.
                List<(double area, object item)> outlines = new List<(double area, object item)>();

                foreach (ObjectId id in LayoutResolver.EnumerateSelectedEntityIds(db, tr))
                {
                    try
                    {
                        Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity is null) continue;
                        if (!MatchesFilters(entity, layerFilter, typeFilter, null, null, tr))
                            continue;
                        // Hatches can be excluded independently of the type filter.
                        if (entity is Hatch && !includeHatches)
                            continue;

                        double length, area;
                        // Only a positive area that is at least minArea qualifies, so open curves
                        // with area 0 are dropped even when minArea is 0 or negative.
                        if (!TryMeasure(entity, out length, out area) || area <= 0.0 || area < minArea)
                            continue;

                        Point3d? centroid = null;
                        Extents3d extents;
                        bool approximate;
                        // The centroid is the centre of the bounding box with Z set to 0. It stays
                        // null when no extents exist, and approximate fallback boxes are used
                        // without being flagged.
                        if (TryGetExtents(entity, out extents, out approximate))
                        {
                            centroid = new Point3d(
                                (extents.MinPoint.X + extents.MaxPoint.X) / 2.0,
                                (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0,
                                0.0);
                        }

                        // Hatches report length as null because TryMeasure never computes a length
                        // for them.
                        outlines.Add((area, new
                        {
                            handle = entity.Handle.ToString(),
                            type = entity.GetType().Name,
                            layer = entity.Layer,
                            area = Round(area), // area in drawing square units
                            length = entity is Hatch ? null : (double?)Round(length), // linear length in drawing units
                            centroid = centroid.HasValue ? PointJson(centroid.Value) : null
                        }));
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog.LogInfo("[MCP-AutoCAD] Skipping an entity during outline query: " + ex.Message);
                    }
                }

                // Entities are sorted by area, largest first, and at most maxCount are kept; a
                // maxCount of 0 or less yields an empty list, because Take returns nothing for
                // non-positive counts.
                var ranked = outlines
                    .OrderByDescending(o => o.area)
                    .Take(maxCount)
                    .Select(o => o.item)
                    .ToList();

                // matchCount and totalArea cover every qualifying outline, not only the returned
                // ones. For example, areas 50, 30 and 20 with maxCount 2 give matchCount 3,
                // returned 2 and totalArea 100.
                return new
                {
                    layout = LayoutResolver.Requested,
                    insunits = db.Insunits.ToString(),
                    matchCount = outlines.Count,
                    returned = ranked.Count,
                    totalArea = Round(outlines.Sum(o => o.area)),
                    outlines = ranked
                };
            }
        }

        /// <summary>
        /// Combined bounding box of the entities chosen by handle or by filters, with
        /// optional per-entity extents. Approximate extents and entities that could
        /// not be measured are reported as warnings.
        /// </summary>
        public static object ReportEntityExtents(string[] handles, string layerFilter, string typeFilter, string blockNameFilter, string textFilter, int maxCount, bool includeItems)
        {
            Document doc = ActiveDoc;
            if (doc is null) return DocError();

            Database db = doc.Database;
            using (doc.LockDocument())
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                List<string> warnings = new List<string>();
                // CollectEntityIds selects entities by handle or by filter, receives maxCount and
                // may append warnings. If it selects nothing, the query ends with an error that
                // carries those warnings.
                List<ObjectId> ids = DrawingQueries.CollectEntityIds(db, tr, handles, layerFilter, typeFilter, blockNameFilter, textFilter, maxCount, warnings);
                if (ids.Count == 0)
                    return new { error = StringTable.GetString553(), warnings };

                // first marks that no box has been taken yet, so the first real box seeds total
                // instead of being merged into a default-initialised value.
                bool first = true;
                Extents3d total = default;
                List<object> items = new List<object>();

                foreach (ObjectId id in ids)
                {
                    try
                    {
                        Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity is null) continue;

                        Extents3d extents;
                        bool approximate;
                        // Throwing here lets the catch below turn a missing box into a warning
                        // while the loop continues.
                        if (!TryGetExtents(entity, out extents, out approximate))
                            throw new InvalidOperationException(string.Format(StringTable.GetString554(), entity.GetType().Name, entity.Handle));

                        // Approximate fallback boxes are still merged into the total, but each one
                        // is flagged in warnings.
                        if (approximate)
                            warnings.Add(string.Format(StringTable.GetString555(), entity.GetType().Name, entity.Handle));

                        if (first)
                        {
                            total = extents;
                            first = false;
                        }
                        else
                        {
                            // AddExtents grows total to the union of both boxes. For example,
                            // (0,0)-(2,1) and (5,3)-(6,4) give (0,0)-(6,4), with width 6, height 4
                            // and center (3,2).
                            total.AddExtents(extents);
                        }

                        if (includeItems)
                        {
                            items.Add(new
                            {
                                handle = entity.Handle.ToString(),
                                type = entity.GetType().Name,
                                min = PointJson(extents.MinPoint),
                                max = PointJson(extents.MaxPoint),
                                width = Round(extents.MaxPoint.X - extents.MinPoint.X),
                                height = Round(extents.MaxPoint.Y - extents.MinPoint.Y)
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every per-entity failure, including missing extents, becomes a warning
                        // wrapped in string-table text.
                        warnings.Add(StringTable.GetString556() + ex.Message + StringTable.GetString557());
                    }
                }

                // This is still true only when no entity yielded a box, for example when every id
                // failed, so an error is returned together with the warnings.
                if (first)
                    return new { error = StringTable.GetString558(), warnings };

                // layout is null when handles were given, and count is the number of collected
                // ids, including any that ended up as warnings.
                return new
                {
                    layout = handles != null && handles.Length != 0 ? null : LayoutResolver.Requested,
                    count = ids.Count,
                    min = PointJson(total.MinPoint),
                    max = PointJson(total.MaxPoint),
                    width = Round(total.MaxPoint.X - total.MinPoint.X),
                    height = Round(total.MaxPoint.Y - total.MinPoint.Y),
                    center = PointJson(new Point3d(
                        (total.MinPoint.X + total.MaxPoint.X) / 2.0,
                        (total.MinPoint.Y + total.MaxPoint.Y) / 2.0,
                        0.0)),
                    items = includeItems ? items : null,
                    warnings
                };
            }
        }

        /// <summary>
        /// Measure distance and bounding-box delta either between two points, or
        /// between two entities identified by handle. Point mode is used when both
        /// points are given; otherwise both handles are required.
        /// </summary>
        public static object MeasureDistance(string fromHandle, string toHandle, double[] fromPoint, double[] toPoint)
        {
            Document doc = ActiveDoc;
            if (doc is null) return DocError();

            // Point mode needs both points; if either one is missing, the call falls back to
            // entity mode, where both handles must be non-blank.
            bool entityMode = fromPoint is null || toPoint is null;
            if (entityMode && (string.IsNullOrWhiteSpace(fromHandle) || string.IsNullOrWhiteSpace(toHandle)))
                return ErrorResult("Provide either (fromPoint & toPoint) as [x,y] arrays or (fromHandle & toHandle) as AutoCAD handle hex strings.");

            if (!entityMode)
            {
                // The third coordinate is optional and defaults to 0, and any further values are
                // ignored. For example, [0,0] to [3,4] gives distance 5, dx 3, dy 4 and dz 0.
                if (fromPoint.Length < 2 || toPoint.Length < 2)
                    return ErrorResult("Points must be [x,y] or [x,y,z] arrays with at least 2 values.");

                Point3d p1 = new Point3d(fromPoint[0], fromPoint[1], fromPoint.Length > 2 ? fromPoint[2] : 0.0);
                Point3d p2 = new Point3d(toPoint[0], toPoint[1], toPoint.Length > 2 ? toPoint[2] : 0.0);
                // Point mode reads only the database's insert units; it takes no lock and opens no
                // transaction.
                return new
                {
                    from = PointJson(p1),
                    to = PointJson(p2),
                    distance = Round(p1.DistanceTo(p2)),
                    dx = Round(p2.X - p1.X),
                    dy = Round(p2.Y - p1.Y),
                    dz = Round(p2.Z - p1.Z),
                    insunits = doc.Database.Insunits.ToString()
                };
            }

            Database db = doc.Database;
            using (doc.LockDocument())
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                try
                {
                    // Both handles are resolved in the same transaction; a malformed or unknown
                    // handle throws InvalidOperationException, whose message becomes the error.
                    Extents3d from = ResolveHandleExtents(fromHandle, db, tr);
                    Extents3d to = ResolveHandleExtents(toHandle, db, tr);

                    // Each entity's position is the centre of its bounding box flattened to Z 0,
                    // so centerDistance is planar.
                    Point3d fromCenter = new Point3d(
                        (from.MinPoint.X + from.MaxPoint.X) / 2.0,
                        (from.MinPoint.Y + from.MaxPoint.Y) / 2.0,
                        0.0);
                    Point3d toCenter = new Point3d(
                        (to.MinPoint.X + to.MaxPoint.X) / 2.0,
                        (to.MinPoint.Y + to.MaxPoint.Y) / 2.0,
                        0.0);

                    // Minimum distance between the two bounding boxes (0 when they overlap).
                    double gapX = Math.Max(0.0, Math.Max(from.MinPoint.X - to.MaxPoint.X, to.MinPoint.X - from.MaxPoint.X));
                    // The gap on each axis is the space between the two intervals, or 0 where they
                    // overlap. Boxes (0,0)-(2,2) and (5,6)-(7,8) give gapX 3, gapY 4 and
                    // boundingGap 5.
                    double gapY = Math.Max(0.0, Math.Max(from.MinPoint.Y - to.MaxPoint.Y, to.MinPoint.Y - from.MaxPoint.Y));

                    return new
                    {
                        from = PointJson(fromCenter),
                        to = PointJson(toCenter),
                        centerDistance = Round(fromCenter.DistanceTo(toCenter)),
                        dx = Round(toCenter.X - fromCenter.X),
                        dy = Round(toCenter.Y - fromCenter.Y),
                        boundingGap = Round(Math.Sqrt(gapX * gapX + gapY * gapY)),
                        insunits = db.Insunits.ToString(),
                        mode = "entity"
                    };
                }
                catch (InvalidOperationException ex)
                {
                    return ErrorResult(ex.Message);
                }
                catch (Exception ex)
                {
                    // Any other failure while opening or measuring entities is also returned as an
                    // error object rather than propagated.
                    return ErrorResult(ex.Message);
                }
            }
        }

        private static Extents3d ResolveHandleExtents(string handle, Database db, OpenCloseTransaction tr)
        {
            long value;
            // The trimmed text is parsed as hex, so "1A3F" becomes 6719; a "0x" prefix or a sign
            // makes parsing fail.
            if (!long.TryParse(handle.Trim(), NumberStyles.HexNumber, null, out value))
                throw new InvalidOperationException("Invalid handle: '" + handle + "' (expected hex string).");

            // A null id from the lookup is reported as a handle not found in the drawing.
            ObjectId id = db.GetObjectId(false, new Handle(value), 0);
            if (id.IsNull)
                throw new InvalidOperationException("Handle not found in drawing: " + handle);

            // The cast throws for objects that are not entities, and MeasureDistance's general
            // catch returns that as an error.
            Entity entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
            Extents3d extents;
            bool approximate;
            // Approximate fallback extents are accepted here without any flag reaching the result.
            if (!TryGetExtents(entity, out extents, out approximate))
                throw new InvalidOperationException(entity.GetType().Name + " " + handle + " has no measurable extents.");

            return extents;
        }
    }
}
