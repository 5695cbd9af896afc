/*
 * Creates, edits, moves, transforms, selects, renames and purges objects in the active AutoCAD
 * drawing, and each public method returns a result object instead of throwing. Every public method
 * has the same shape: read the current document, check any arguments, lock the document, open one
 * transaction, do the work and commit. An early return or a caught exception leaves the
 * transaction uncommitted, so its changes are discarded. Entities are addressed by hexadecimal
 * handle strings through ResolveHandle, and batch operations find their targets through
 * SelectEntities or LayoutResolver enumerations. Shared helpers append new entities to the space
 * LayoutResolver selects, create missing layers on demand and wrap outcomes in result types whose
 * messages come from StringTable.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadRibbon;
using Reports;
using StringTables;

namespace App.Licensing
{
    /// <summary>
    /// Métodos para crear y modificar entidades, bloques, capas y estilos en AutoCAD.
    /// Cada método retorna un objeto de resultado (con el Handle de la entidad cuando aplica).
    /// </summary>
    internal static class DrawingTools
    {
        /// <summary>
        /// The document is read from DocumentResolver.Current on every access and never cached, so
        /// each call works on whichever document is current at that moment. Every public method
        /// answers a null document with the NoDocument message before it locks anything.
        /// </summary>
        private static Document ActiveDoc => DocumentResolver.Current;

        // ============================================================
        // LINEA
        // ============================================================
        public static object AddLine(double startX, double startY, double endX, double endY, string layer = "", int colorIndex = -1)
        {
            // This is the sequence all the creators below follow: get the document, lock it, open
            // a transaction, build the entity in memory, apply layer and colour, append it and
            // commit. Failure turns an exception inside the try into a message result, and the
            // transaction is then disposed without a commit, so nothing is added.
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();
            Database db = doc.Database;
            // The document lock is taken before the transaction starts and is released only after
            // the transaction is disposed, so the whole edit happens under the lock.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // Both points lie at Z = 0, and only X and Y come from the caller. No check
                    // compares the two points, so an equal start and end reach the Line
                    // constructor as given.
                    Line line = new Line(new Point3d(startX, startY, 0), new Point3d(endX, endY, 0));
                    // Layer and colour are applied before the entity is appended. EnsureLayer can
                    // therefore create a missing layer inside this same transaction, and the layer
                    // commits together with the line.
                    ApplyLayerAndColor(line, db, tr, layer, colorIndex);
                    AppendToSpace(db, tr, line);
                    tr.Commit();
                    // Success reads the handle after Commit. The handle was assigned when
                    // AppendToSpace added the line to the database, so the returned value matches
                    // the stored entity.
                    return Success(line);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        // ============================================================
        // CIRCULO
        // ============================================================
        public static object AddCircle(double centerX, double centerY, double radius, string layer = "", int colorIndex = -1)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();
            // The radius must be strictly positive. Zero and negative values get a StringTable
            // message before the document is locked, so no transaction is opened.
            if (radius <= 0) return new ValueHolder<string>(StringTable.Text92());

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // Vector3d.ZAxis is the normal, so the circle lies flat in the XY plane at Z =
                    // 0 around the given centre.
                    Circle circle = new Circle(new Point3d(centerX, centerY, 0), Vector3d.ZAxis, radius);
                    ApplyLayerAndColor(circle, db, tr, layer, colorIndex);
                    AppendToSpace(db, tr, circle);
                    tr.Commit();
                    return Success(circle);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        // ============================================================
        // ARC
        // ============================================================
        public static object AddArc(double centerX, double centerY, double radius, double startAngle, double endAngle, string layer = "", int colorIndex = -1)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();
            // The radius rule matches AddCircle: zero or a negative value returns a message before
            // any lock or transaction.
            if (radius <= 0) return new ValueHolder<string>(StringTable.Text92());

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // Angles arrive in degrees and become radians: a start of 0 and an end of 90
                    // give 0 and π/2 ≈ 1.5708. AutoCAD arcs run counter-clockwise from the start
                    // angle to the end angle, so swapping the two values gives the complementary
                    // arc.
                    Arc arc = new Arc(new Point3d(centerX, centerY, 0), radius,
                                    startAngle * Math.PI / 180.0, endAngle * Math.PI / 180.0);
                    ApplyLayerAndColor(arc, db, tr, layer, colorIndex);
                    AppendToSpace(db, tr, arc);
                    tr.Commit();
                    return Success(arc);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        // ============================================================
        // TEXTO
        // ============================================================
        public static object AddText(double x, double y, string text, double height = 2.5, double rotation = 0.0,
                              string layer = "", int colorIndex = -1)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();
            // Null and empty text are rejected. Text made only of whitespace passes this check and
            // is stored as given.
            if (string.IsNullOrEmpty(text)) return new ValueHolder<string>(StringTable.Text93());

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // Height falls back to 2.5 when it is zero or negative, so height = -1 is
                    // stored as 2.5. Rotation is given in degrees and converted, so 45 becomes π/4
                    // ≈ 0.7854.
                    DBText dbText = new DBText
                    {
                        Position = new Point3d(x, y, 0),
                        TextString = text,
                        Height = height > 0 ? height : 2.5,
                        Rotation = rotation * Math.PI / 180.0
                    };

                    ApplyLayerAndColor(dbText, db, tr, layer, colorIndex);
                    AppendToSpace(db, tr, dbText);
                    tr.Commit();
                    return Success(dbText);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        // ============================================================
        // TEXTO MULTILINEA (MText)
        // ============================================================
        public static object AddMText(double x, double y, string contents, double height = 2.5, double width = 0.0,
                                string layer = "", int colorIndex = -1)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();
            // MText uses the same null-or-empty rule for its contents as AddText does for its
            // text.
            if (string.IsNullOrEmpty(contents)) return new ValueHolder<string>(StringTable.Text93());

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // Height falls back to 2.5 as in AddText. A negative width is clamped, so
                    // width = -5 is stored as 0, and width 0 is kept as given. Contents are stored
                    // unchanged, including any MText format codes they hold.
                    MText mText = new MText
                    {
                        Location = new Point3d(x, y, 0),
                        TextHeight = height > 0 ? height : 2.5,
                        Width = width >= 0 ? width : 0,
                        Contents = contents
                    };

                    ApplyLayerAndColor(mText, db, tr, layer, colorIndex);
                    AppendToSpace(db, tr, mText);
                    tr.Commit();
                    return Success(mText);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        // ============================================================
        // POLÍNEA
        // ============================================================
        public static object AddPolyline(List<double[]> points, bool closed = false,
                                  string layer = "", int colorIndex = -1)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();
            // A polyline needs at least two points. A null list or a single point returns a
            // message before the document is locked.
            if (points == null || points.Count < 2) return new ValueHolder<string>(StringTable.Text94());

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // Capacity is set to the point count. Vertices are added in list order at
                    // matching indices, with bulge and both widths at 0, so every segment is
                    // straight.
                    Polyline polyline = new Polyline(points.Count);
                    for (int index = 0; index < points.Count; index++)
                    {
                        double[] point = points[index];
                        // A null point, or one with fewer than two values, ends the call with its
                        // index formatted into the message: the third point reports index 2. The
                        // polyline has not been appended yet, so nothing is written. Values after
                        // the first two in a point are ignored.
                        if (point == null || point.Length < 2)
                            return new ValueHolder<string>(string.Format(StringTable.Text95(), index));
                        polyline.AddVertexAt(index, new Point2d(point[0], point[1]), 0, 0, 0);
                    }
                    // The closed flag adds a final segment from the last vertex back to the first.
                    // Without it a repeated first point would be needed to close the shape.
                    polyline.Closed = closed;

                    ApplyLayerAndColor(polyline, db, tr, layer, colorIndex);
                    AppendToSpace(db, tr, polyline);
                    tr.Commit();
                    // The extra payload carries the vertex count and the closed flag, so three
                    // points with closed = true report (3, true).
                    return Success(polyline, new SingleValue<int, bool>(points.Count, closed));
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }


        // ============================================================
        // HATCH
        // ============================================================
        /// <summary>
        /// Crea un relleno (hatch) en un contorno cerrado de puntos.
        /// Puntos en formato [[X, Y], [X, Y], ...].
        /// </summary>
        public static object AddHatch(List<double[]> points,
                                      string pattern = "SOLID", double scale = 1.0, double angle = 0,
                                      string layer = "", int colorIndex = -1)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();
            // A hatch boundary needs at least three points. A pattern that is null or whitespace
            // is replaced with a StringTable value, while the "SOLID" default applies only when
            // the argument is omitted.
            if (points == null || points.Count < 3) return new ValueHolder<string>(StringTable.Text96());
            if (string.IsNullOrWhiteSpace(pattern)) pattern = StringTable.Text97();

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // The boundary is built in the same way as in AddPolyline and the same
                    // per-point check applies. It is always closed, whether or not the last point
                    // repeats the first.
                    Polyline boundary = new Polyline(points.Count);
                    for (int index = 0; index < points.Count; index++)
                    {
                        double[] point = points[index];
                        if (point == null || point.Length < 2)
                            return new ValueHolder<string>(string.Format(StringTable.Text95(), index));
                        boundary.AddVertexAt(index, new Point2d(point[0], point[1]), 0, 0, 0);
                    }
                    boundary.Closed = true;

                    // The temporary boundary is appended so that it gets an ObjectId, because the
                    // loop below is given by ObjectId.
                    AppendToSpace(db, tr, boundary);

                    Hatch hatch = new Hatch();
                    // The hatch is appended to the space before its pattern and loop are set, so
                    // it is already database-resident when AppendLoop refers to the boundary's
                    // ObjectId.
                    AppendToSpace(db, tr, hatch);
                    ApplyLayerAndColor(hatch, db, tr, layer, colorIndex);

                    hatch.SetHatchPattern(HatchPatternType.PreDefined, pattern);
                    // Scale falls back to 1.0 when it is zero or negative. The angle is given in
                    // degrees and converted, so 45 becomes about 0.7854 radians.
                    hatch.PatternScale = scale > 0 ? scale : 1.0;
                    hatch.PatternAngle = angle * Math.PI / 180.0;
                    // The hatch is not associative, so it keeps its own copy of the loop geometry
                    // and does not need the boundary to stay in the drawing.
                    hatch.Associative = false;
                    hatch.HatchStyle = HatchStyle.Normal;

                    hatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { boundary.ObjectId });
                    // EvaluateHatch computes the fill from the loop. The boundary is erased only
                    // after that, and the erase commits together with the new hatch.
                    hatch.EvaluateHatch(true);
                    boundary.Erase();

                    tr.Commit();
                    // The extra payload holds the pattern name actually used, after any fallback,
                    // and the number of boundary points.
                    return Success(hatch, new PatternCount<string, int>(pattern, points.Count));
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        // ============================================================
        // COTA ALINEADA (AlignedDimension)
        // ============================================================
        public static object AddAlignedDimension(double x1, double y1, double x2,
                                              double y2, double dimLineX, double dimLineY,
                                              string layer = "", int colorIndex = -1)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // The text argument is a StringTable value, and the style is the database's
                    // current Dimstyle, so the new dimension follows whatever style is current in
                    // the drawing.
                    AlignedDimension dimension = new AlignedDimension(
                        new Point3d(x1, y1, 0), new Point3d(x2, y2, 0),
                        new Point3d(dimLineX, dimLineY, 0), StringTable.Text91(), db.Dimstyle);

                    ApplyLayerAndColor(dimension, db, tr, layer, colorIndex);
                    AppendToSpace(db, tr, dimension);
                    tr.Commit();
                    // Measurement is read after Commit and rounded to four decimals, so a distance
                    // of 12.345678 is reported as 12.3457.
                    return Success(dimension, new MeasuredValue<double>(Round(dimension.Measurement, 4)));
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        // ============================================================
        // COTA LINEAL ROTADA (RotatedDimension)
        // ============================================================
        public static object AddRotatedDimension(
            double x1, double y1, double x2, double y2, double dimLineX, double dimLineY, double rotation = 0,
            string layer = "", int colorIndex = -1)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // The rotation is given in degrees and sets the angle of the dimension line.
                    // With 0 the dimension measures the horizontal distance between the two
                    // points, and with 90 it measures the vertical distance.
                    RotatedDimension dimension = new RotatedDimension(
                        rotation * Math.PI / 180.0,
                        new Point3d(x1, y1, 0), new Point3d(x2, y2, 0),
                        new Point3d(dimLineX, dimLineY, 0), StringTable.Text91(), db.Dimstyle);

                    ApplyLayerAndColor(dimension, db, tr, layer, colorIndex);
                    AppendToSpace(db, tr, dimension);
                    tr.Commit();
                    return Success(dimension, new MeasuredValue<double>(Round(dimension.Measurement, 4)));
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        // ============================================================
        // CREAR DEFINICIÓN DE BLOQUE
        // ============================================================
        public static object CreateBlock(string blockName,
                                                  List<RenderSettings> entities,
                                                  List<TextSettings> attributeDefs,
                                                  double baseX = 0, double baseY = 0)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();
            // A null or whitespace block name is rejected before the document is locked.
            if (string.IsNullOrWhiteSpace(blockName)) return new ValueHolder<string>(StringTable.Text98());

            // A block needs at least one entity or one attribute definition. Both lists empty or
            // null return a message, while only one of them being empty is allowed.
            if (entities == null || entities.Count == 0)
            {
                if (attributeDefs == null || attributeDefs.Count == 0)
                    return new ValueHolder<string>(StringTable.Text99());
            }

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    // An existing name returns a message before anything is created. The table is
                    // opened for read, and it is opened for write only just before the new record
                    // is added.
                    if (blockTable.Has(blockName))
                        return new ValueHolder<string>(StringTable.Text100() + blockName + StringTable.Text101());

                    // Origin is the block's base point at Z = 0. Entities are placed in block
                    // coordinates, so a line starting at (5, 0) in a block with base (5, 0) starts
                    // exactly at the insertion point when the block is inserted.
                    BlockTableRecord record = new BlockTableRecord
                    {
                        Name = blockName,
                        Origin = new Point3d(baseX, baseY, 0)
                    };

                    // UpgradeOpen switches the table to write mode. The record is added to the
                    // table and to the transaction before any entity is appended to it.
                    blockTable.UpgradeOpen();
                    blockTable.Add(record);
                    tr.AddNewlyCreatedDBObject(record, true);

                    int entitiesAdded = 0;
                    if (entities != null)
                    {
                        foreach (RenderSettings definition in entities)
                        {
                            // BuildEntity returns null for an unrecognised kind or too few
                            // polyline points. The call then returns a message without Commit, so
                            // the new record and every entity already appended to it are
                            // discarded.
                            Entity entity = BuildEntity(definition);
                            if (entity == null)
                                return new ValueHolder<string>(StringTable.Text102() + definition.EntityType + StringTable.Text103());

                            record.AppendEntity(entity);
                            tr.AddNewlyCreatedDBObject(entity, true);
                            entitiesAdded++;
                        }
                    }

                    int attrDefsAdded = 0;
                    if (attributeDefs != null)
                    {
                        foreach (TextSettings attrDef in attributeDefs)
                        {
                            // Every attribute definition needs a non-blank tag. A blank one
                            // abandons the whole block in the same way as an invalid entity.
                            if (string.IsNullOrWhiteSpace(attrDef.Tag))
                                return new ValueHolder<string>(StringTable.Text104());

                            // The prompt falls back to the tag when Prompt is empty, and the height
                            // falls back to 2.5 when Height is zero or less.
                            AttributeDefinition attribute = new AttributeDefinition
                            {
                                Tag = attrDef.Tag,
                                Prompt = string.IsNullOrEmpty(attrDef.Prompt) ? attrDef.Tag : attrDef.Prompt,
                                TextString = attrDef.DefaultValue ?? StringTable.Text91(),
                                Position = new Point3d(attrDef.X, attrDef.Y, 0),
                                Height = attrDef.Height > 0 ? attrDef.Height : 2.5,
                                Invisible = attrDef.Invisible,
                                Constant = attrDef.Constant
                            };

                            // Attribute definitions are appended after all the geometry, so they
                            // follow the entities when the record is iterated.
                            record.AppendEntity(attribute);
                            tr.AddNewlyCreatedDBObject(attribute, true);
                            attrDefsAdded++;
                        }
                    }

                    tr.Commit();
                    // The result reports the block name and the two counts. Two lines and one
                    // attribute, for example, give counts 2 and 1.
                    return new BlockRecord<bool, string, int, int>(true, blockName, entitiesAdded, attrDefsAdded);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        // ============================================================
        // INSERTAR BLOQUE
        // ============================================================
        public static object InsertBlock(string blockName, double x, double y,
                                        double scale = 1.0, double rotation = 0.0,
                                        string layer = "", int colorIndex = -1,
                                        Dictionary<string, string> attributeValues = null)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();
            // A null or whitespace block name is rejected with the same message CreateBlock uses.
            if (string.IsNullOrWhiteSpace(blockName)) return new ValueHolder<string>(StringTable.Text98());

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    // The block must already exist; InsertBlock never creates a definition.
                    if (!blockTable.Has(blockName))
                        return new ValueHolder<string>(StringTable.Text100() + blockName + StringTable.Text105());

                    ObjectId blockId = blockTable[blockName];
                    // The record is opened only for read, because it is used just to enumerate its
                    // attribute definitions.
                    BlockTableRecord record = (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead);

                    // Scale is uniform on X, Y and Z and falls back to 1.0 when it is zero or
                    // negative. Rotation is given in degrees and converted to radians.
                    BlockReference reference = new BlockReference(new Point3d(x, y, 0), blockId)
                    {
                        ScaleFactors = new Scale3d(scale > 0 ? scale : 1.0),
                        Rotation = rotation * Math.PI / 180.0
                    };

                    ApplyLayerAndColor(reference, db, tr, layer, colorIndex);
                    // The reference is appended before any attribute reference is attached below,
                    // so it is database-resident when AppendAttribute runs.
                    AppendToSpace(db, tr, reference);

                    // A case-insensitive copy is made so that tag lookups ignore case and used
                    // entries can be removed without touching the caller's dictionary. Two caller
                    // keys that differ only in case make this constructor throw, and the call ends
                    // in Failure.
                    Dictionary<string, string> pending = attributeValues != null
                        ? new Dictionary<string, string>(attributeValues, StringComparer.OrdinalIgnoreCase)
                        : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    List<string> notes = new List<string>();
                    int defsFound = 0;

                    // Each AttributeDefinition in the block record gets an AttributeReference,
                    // whether or not a value was supplied. The as-cast skips every other kind of
                    // object in the record.
                    foreach (ObjectId id in record)
                    {
                        AttributeDefinition definition = tr.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                        if (definition == null) continue;
                        defsFound++;

                        AttributeReference attribute = new AttributeReference();
                        // SetAttributeFromBlock copies the definition's properties and default
                        // text and places them through BlockTransform, so position, scale and
                        // rotation follow the reference.
                        attribute.SetAttributeFromBlock(definition, reference.BlockTransform);
                        // Constant definitions keep their own text even when a value is supplied,
                        // and that value stays in pending and is reported below. The tag is
                        // removed once used, so when two definitions share a tag, only the first
                        // gets the value and the second keeps its default.
                        if (!definition.Constant && pending.TryGetValue(definition.Tag, out string value))
                        {
                            attribute.TextString = value;
                            pending.Remove(definition.Tag);
                        }

                        reference.AttributeCollection.AppendAttribute(attribute);
                        tr.AddNewlyCreatedDBObject(attribute, true);
                    }

                    // This note is added only when values were supplied and the block defines no
                    // attributes at all.
                    if (defsFound == 0 && attributeValues != null && attributeValues.Count > 0)
                        notes.Add(StringTable.Text100() + blockName + StringTable.Text106());

                    // Keys left in pending matched no writable definition. Each one adds a note,
                    // but the insert still commits and reports success.
                    foreach (KeyValuePair<string, string> kv in pending)
                        notes.Add(StringTable.Text107() + kv.Key + StringTable.Text108() + blockName + StringTable.Text109());

                    tr.Commit();
                    // The result carries the handle, a StringTable type label, the block name, the
                    // layer set by ApplyLayerAndColor and the notes.
                    return new EntityRecord<bool, string, string, string, string, List<string>>(
                        true, reference.Handle.ToString(), StringTable.Text110(), blockName, reference.Layer, notes);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        /// <summary>
        /// Convierte un RenderSettings (DTO del tool) en una Entity de AutoCAD.
        /// Retorna null si el tipo no es reconocido o los datos son inválidos.
        /// </summary>
        private static Entity BuildEntity(RenderSettings definition)
        {
            // EntityType is lowercased with the invariant culture before it is compared, so the kind
            // match does not depend on case. A null EntityType throws here, and CreateBlock's catch
            // turns that into a failure with nothing committed.
            string kind = definition.EntityType.ToLowerInvariant();

            // Each kind is compared with a StringTable value, and anything that matches none of
            // them falls through to null. Only polyline points are checked, so a zero or negative
            // Radius reaches the Circle or Arc constructor as given.
            if (kind == StringTable.Text111())
            {
                // A line runs from (X1, Y1) to (X2, Y2).
                return new Line(
                    new Point3d(definition.X1, definition.Y1, 0),
                    new Point3d(definition.X2, definition.Y2, 0));
            }

            if (kind == StringTable.Text112())
            {
                // Circles and arcs share the center and the radius.
                return new Circle(
                    new Point3d(definition.CenterX, definition.CenterY, 0),
                    Vector3d.ZAxis, definition.Radius);
            }

            if (kind == StringTable.Text113())
            {
                // Arc start and end angles are given in degrees and are converted to radians.
                return new Arc(
                    new Point3d(definition.CenterX, definition.CenterY, 0), definition.Radius,
                    definition.StartAngle * Math.PI / 180.0, definition.EndAngle * Math.PI / 180.0);
            }

            if (kind == StringTable.Text114())
            {
                // DBText and MText share position, text and height, and height falls back to 2.5.
                // MText takes its width from TextWidth, with negative values clamped to 0.
                return new DBText
                {
                    Position = new Point3d(definition.X, definition.Y, 0),
                    TextString = definition.Text,
                    Height = definition.TextHeight > 0 ? definition.TextHeight : 2.5,
                    Rotation = definition.Rotation * Math.PI / 180.0
                };
            }

            // Text goes into Contents unchanged, so any MText format codes it holds are kept.
            if (kind == StringTable.Text115())
            {
                return new MText
                {
                    Location = new Point3d(definition.X, definition.Y, 0),
                    TextHeight = definition.TextHeight > 0 ? definition.TextHeight : 2.5,
                    Width = definition.TextWidth >= 0 ? definition.TextWidth : 0,
                    Contents = definition.Text
                };
            }

            if (kind == StringTable.Text116())
            {
                // Fewer than two points gives null, which CreateBlock reports as an unusable
                // definition. Each point is read as [X, Y] with no length check, so a null or
                // one-element point throws, and CreateBlock's catch then abandons the whole block.
                if (definition.Points == null || definition.Points.Count < 2) return null;
                Polyline polyline = new Polyline(definition.Points.Count);
                for (int ix = 0; ix < definition.Points.Count; ix++)
                    polyline.AddVertexAt(ix, new Point2d(definition.Points[ix][0], definition.Points[ix][1]), 0, 0, 0);
                // Closed comes straight from the definition. Unlike AddHatch's boundary, the
                // polyline is left open unless Closed is set.
                polyline.Closed = definition.Closed;
                return polyline;
            }

            // Null is the signal CreateBlock uses to reject the definition and roll back the
            // block.
            return null;
        }

        // ============================================================
        // ELIMINAR ENTIDAD
        // ============================================================
        public static object EraseEntity(string handle)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // A handle that is not hex, or that is not in the database, returns the
                    // message object from ResolveHandle before any object is opened.
                    var (id, error) = ResolveHandle(db, handle);
                    if (error != null) return error; // error DTO

                    // Opening for write is needed for Erase. The as-cast turns any non-entity
                    // object reached by the handle into null, and that gets a separate message.
                    Entity entity = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                    if (entity == null) return new ValueHolder<string>(StringTable.Text117() + handle + StringTable.Text118());

                    // Erase marks the entity as erased inside this transaction, and the change
                    // becomes permanent only at the Commit on the next line.
                    entity.Erase();
                    tr.Commit();

                    return new DeletedEntity<bool, string>(true, handle);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        // ============================================================
        // MODIFICAR PROPIEDADES DE UNA ENTIDAD
        // ============================================================
        /// <summary>
        /// Modifica propiedades de una entidad por su Handle: capa, texto, color, tipo de línea,
        /// grosor, escala de tipo de línea, altura, rotación, escala y estilo de texto.
        /// Solo actualiza las propiedades que no son null.
        /// </summary>
        public static object ModifyEntity(
            string handle,
            string layer = null, string text = null, int? colorIndex = null, string linetype = null,
            int? lineWeight = null, double? linetypeScale = null, double? textHeight = null, double? rotation = null,
            double? scale = null, string textStyle = null)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();

            // Ten nulls mean there is nothing to change, and the call is rejected before locking.
            // An empty or whitespace layer, linetype or textStyle passes this check but is skipped
            // below, so such a call commits nothing and returns an empty applied list.
            if (layer == null && text == null && colorIndex == null && linetype == null && lineWeight == null &&
                linetypeScale == null && textHeight == null && rotation == null && scale == null && textStyle == null)
            {
                return new ValueHolder<string>(StringTable.Text119());
            }

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var (id, error) = ResolveHandle(db, handle);
                    if (error != null) return error;

                    Entity entity = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                    if (entity == null) return new ValueHolder<string>(StringTable.Text117() + handle + StringTable.Text118());

                    // A label is added for each property that is set, in the order the blocks
                    // below run. The list is returned so the caller can see what changed.
                    List<string> applied = new List<string>(3);

                    if (!string.IsNullOrWhiteSpace(layer))
                    {
                        // A missing layer is created in this transaction, so an entity can be
                        // moved onto a new layer in one call.
                        EnsureLayer(db, tr, layer);
                        entity.Layer = layer;
                        applied.Add(StringTable.Text120() + layer);
                    }

                    if (colorIndex.HasValue)
                    {
                        // Index 256 selects ByLayer, and any other value is passed as an ACI index
                        // through a short cast, so 1 becomes ByAci 1. No 1–255 check is made here,
                        // unlike ApplyLayerAndColor, and any exception from FromColorIndex ends in
                        // Failure and rolls back the whole call.
                        entity.Color = Color.FromColorIndex(
                            colorIndex.Value == 256 ? ColorMethod.ByLayer : ColorMethod.ByAci,
                            (short)colorIndex.Value);
                        applied.Add(string.Format(StringTable.Text121(), colorIndex.Value));
                    }

                    if (text != null)
                    {
                        // Text applies only to AttributeReference, DBText and MText.
                        // AttributeReference derives from DBText, and both branches set
                        // TextString. Any other type returns a message, and because that return
                        // skips Commit, a layer or colour already set in this call is discarded
                        // too.
                        if (entity is AttributeReference attribute) { attribute.TextString = text; applied.Add(StringTable.Text114()); }
                        else if (entity is DBText dbText) { dbText.TextString = text; applied.Add(StringTable.Text114()); }
                        else if (entity is MText mText) { mText.Contents = text; applied.Add(StringTable.Text114()); }
                        else return new ValueHolder<string>(StringTable.Text122() + entity.GetType().Name + StringTable.Text123());
                    }

                    if (!string.IsNullOrWhiteSpace(linetype))
                    {
                        // The linetype must already exist in the table. An unknown name aborts the
                        // whole call, and every change made earlier in it is rolled back.
                        LinetypeTable linetypes = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                        if (!linetypes.Has(linetype))
                            return new ValueHolder<string>(StringTable.Text124() + linetype + StringTable.Text125());
                        entity.Linetype = linetype;
                        applied.Add(StringTable.Text126() + linetype);
                    }

                    if (lineWeight.HasValue)
                    {
                        // Enum.IsDefined accepts only values that are LineWeight members: 25 is
                        // accepted and 24 is rejected, and a rejection abandons the call.
                        if (!Enum.IsDefined(typeof(LineWeight), lineWeight.Value))
                            return new ValueHolder<string>(string.Format(StringTable.Text127(), lineWeight.Value));
                        entity.LineWeight = (LineWeight)lineWeight.Value;
                        applied.Add(string.Format(StringTable.Text128(), lineWeight.Value));
                    }

                    if (linetypeScale.HasValue)
                    {
                        // Linetype scale is stored without a range check.
                        entity.LinetypeScale = linetypeScale.Value;
                        applied.Add(string.Format(StringTable.Text129(), linetypeScale.Value));
                    }

                    if (textHeight.HasValue)
                    {
                        // Height applies to DBText, which includes AttributeReference, and to
                        // MText. Any other type aborts the call without Commit.
                        if (entity is DBText heightText) heightText.Height = textHeight.Value;
                        else if (entity is MText heightMText) heightMText.TextHeight = textHeight.Value;
                        else return new ValueHolder<string>(StringTable.Text122() + entity.GetType().Name + StringTable.Text130());
                        applied.Add(string.Format(StringTable.Text131(), textHeight.Value));
                    }

                    if (rotation.HasValue)
                    {
                        // The rotation is converted from degrees once, so 90 gives π/2. It applies
                        // only to text, MText and block references, and every other type aborts
                        // the call.
                        double angleRad = rotation.Value * Math.PI / 180.0;
                        if (entity is DBText rotatedText) rotatedText.Rotation = angleRad;
                        else if (entity is MText rotatedMText) rotatedMText.Rotation = angleRad;
                        else if (entity is BlockReference rotatedBlock) rotatedBlock.Rotation = angleRad;
                        else return new ValueHolder<string>(StringTable.Text122() + entity.GetType().Name + StringTable.Text132());
                        applied.Add(string.Format(StringTable.Text133(), rotation.Value));
                    }

                    if (scale.HasValue)
                    {
                        // The scale must be positive and is set uniformly on all three axes. Only
                        // block references accept it, so for example a Line with a scale aborts
                        // the call.
                        if (scale.Value <= 0) return new ValueHolder<string>(StringTable.Text134());
                        if (!(entity is BlockReference scaledBlock))
                            return new ValueHolder<string>(StringTable.Text135() + entity.GetType().Name + StringTable.Text109());
                        scaledBlock.ScaleFactors = new Scale3d(scale.Value);
                        applied.Add(string.Format(StringTable.Text136(), scale.Value));
                    }

                    if (!string.IsNullOrWhiteSpace(textStyle))
                    {
                        // The style must exist in the text style table, and it is applied by
                        // ObjectId only to DBText or MText.
                        TextStyleTable styles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                        if (!styles.Has(textStyle))
                            return new ValueHolder<string>(StringTable.Text137() + textStyle + StringTable.Text138());
                        ObjectId styleId = styles[textStyle];

                        if (entity is DBText styledText) styledText.TextStyleId = styleId;
                        else if (entity is MText styledMText) styledMText.TextStyleId = styleId;
                        else return new ValueHolder<string>(StringTable.Text122() + entity.GetType().Name + StringTable.Text139());

                        applied.Add(StringTable.Text140() + textStyle);
                    }

                    // Commit is reached only when no branch returned early, so the requested
                    // properties are either all applied or none of them are.
                    tr.Commit();
                    return new UpdatedEntity<bool, string, List<string>>(true, handle, applied);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        // ============================================================
        // MOVER ENTIDAD
        // ============================================================
        public static object MoveEntity(string handle, double deltaX, double deltaY, double deltaZ = 0)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var (id, error) = ResolveHandle(db, handle);
                    if (error != null) return error;

                    Entity entity = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                    if (entity == null) return new ValueHolder<string>(StringTable.Text117() + handle + StringTable.Text118());

                    // The move is a relative offset: delta (10, -5, 0) takes a point at (2, 3, 0)
                    // to (12, -2, 0). TransformBy moves every defining point of the entity.
                    Vector3d displacement = new Vector3d(deltaX, deltaY, deltaZ);
                    entity.TransformBy(Matrix3d.Displacement(displacement));
                    tr.Commit();

                    return new MovedEntity<bool, string, double, double, double>(true, handle, deltaX, deltaY, deltaZ);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        // ============================================================
        // TRANSFORMAR ENTIDADES (copiar/rotar/escalar/espejar/offset)
        // ============================================================
        public static object TransformEntities(string[] handles, StyleSettings options)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();

            // A null or empty handle array is rejected before options are read. Options itself is
            // read outside the try block, so it must be non-null.
            if (handles == null || handles.Length == 0)
                return new ValueHolder<string>(StringTable.Text141());

            // The operation name is trimmed and lowercased, and a null name is replaced by
            // StringTable.Text91(). The name must then equal one of five StringTable values, and
            // each is handled by its own branch below.
            string operation = (options.Operation ?? StringTable.Text91()).Trim().ToLowerInvariant();
            if (operation != StringTable.Text142() && operation != StringTable.Text143() && operation != StringTable.Text144() && operation != StringTable.Text145() && operation != StringTable.Text146())
                return new ValueHolder<string>(StringTable.Text147());

            // The scaling operation needs a positive factor, and the copying operation needs a
            // count from 1 to 1000 inclusive. Both are checked before the document is locked.
            if (operation == StringTable.Text144() && options.Factor <= 0)
                return new ValueHolder<string>(StringTable.Text148());
            if (operation == StringTable.Text142() && (options.Count < 1 || options.Count > 1000))
                return new ValueHolder<string>(StringTable.Text149());
            // The mirror line runs from (MirrorX1, MirrorY1) to (MirrorX2, MirrorY2). When both coordinate
            // pairs match within 1e-12 the two points coincide and no line can be defined, so the
            // request is rejected before the document is locked.
            if (operation == StringTable.Text145() && Math.Abs(options.MirrorX1 - options.MirrorX2) < 1e-12 && Math.Abs(options.MirrorY1 - options.MirrorY2) < 1e-12)
                return new ValueHolder<string>(StringTable.Text150());
            // The offset distance must be non-zero to within 1e-12, because a zero offset would
            // only reproduce the source curve.
            if (operation == StringTable.Text146() && Math.Abs(options.OffsetDistance) < 1e-12)
                return new ValueHolder<string>(StringTable.Text151());

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // This local helper clones one entity into the given owner through
                    // DeepCloneObjects and returns the clone opened for write. The IdMapping pairs
                    // the source id with the new id. Passing entity.OwnerId keeps every clone in
                    // the same space as its source.
                    Entity CloneEntity(ObjectId sourceId, ObjectId ownerId)
                    {
                        ObjectIdCollection sourceIds = new ObjectIdCollection { sourceId };
                        IdMapping mapping = new IdMapping();
                        db.DeepCloneObjects(sourceIds, ownerId, mapping, false);
                        return tr.GetObject(mapping[sourceId].Value, OpenMode.ForWrite) as Entity;
                    }

                    List<object> results = new List<object>();
                    List<string> errors = new List<string>();
                    // Rotate and scale both use (BaseX, BaseY) as their base point, so the same
                    // point is the pivot for every entity in the list.
                    Point3d basePoint = new Point3d(options.BaseX, options.BaseY, 0);

                    foreach (string rawHandle in handles)
                    {
                        // Handles are trimmed, and a null entry is replaced by
                        // StringTable.Text91() before it is resolved.
                        string handle = rawHandle?.Trim() ?? StringTable.Text91();
                        var (id, error) = ResolveHandle(db, handle);
                        // An unresolved handle is reported and skipped rather than failing the
                        // batch. Results therefore hold only the entities that were processed, and
                        // the count is the count of results, not of handles.
                        if (error != null)
                        {
                            errors.Add(StringTable.Text152() + handle + StringTable.Text153());
                            continue;
                        }

                        // A handle that resolves to a non-entity object is reported and skipped in
                        // the same way as an unresolved handle.
                        Entity entity = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                        if (entity == null)
                        {
                            errors.Add(StringTable.Text152() + handle + StringTable.Text154());
                            continue;
                        }

                        // Collects the handles of objects created from this source. It stays empty
                        // for operations that change the source in place.
                        List<string> created = new List<string>();

                        if (operation == StringTable.Text142())
                        {
                            for (int copyIndex = 1; copyIndex <= options.Count; copyIndex++)
                            {
                                Entity copy = CloneEntity(id, entity.OwnerId);
                                if (copy != null)
                                {
                                    // Copies are spaced cumulatively. With DeltaX = 10, DeltaY =
                                    // 0 and DeltaZ = 0, copy 1 moves 10 units in X, copy 2 moves 20
                                    // and copy 3 moves 30.
                                    copy.TransformBy(Matrix3d.Displacement(new Vector3d(options.DeltaX * copyIndex, options.DeltaY * copyIndex, options.DeltaZ * copyIndex)));
                                    created.Add(copy.Handle.ToString());
                                }
                            }
                        }
                        else if (operation == StringTable.Text143())
                        {
                            // Angle is read in degrees and turned into radians, and rotation is
                            // about the Z axis. For example 90 gives π/2 ≈ 1.5708.
                            entity.TransformBy(Matrix3d.Rotation(options.Angle * Math.PI / 180.0, Vector3d.ZAxis, basePoint));
                        }
                        else if (operation == StringTable.Text144())
                        {
                            // Scaling is about basePoint: factor 2 with base (0, 0) moves a point
                            // at (3, 4) to (6, 8), and a point at the base itself does not move.
                            entity.TransformBy(Matrix3d.Scaling(options.Factor, basePoint));
                        }
                        else if (operation == StringTable.Text145())
                        {
                            // When MirrorInPlace is true the source itself is mirrored. Otherwise a
                            // clone is mirrored and the source stays where it is, and only the
                            // clone's handle is reported.
                            Matrix3d mirror = Matrix3d.Mirroring(new Line3d(
                                new Point3d(options.MirrorX1, options.MirrorY1, 0), new Point3d(options.MirrorX2, options.MirrorY2, 0)));
                            if (options.MirrorInPlace)
                            {
                                entity.TransformBy(mirror);
                            }
                            else
                            {
                                Entity mirrored = CloneEntity(id, entity.OwnerId);
                                if (mirrored != null)
                                {
                                    mirrored.TransformBy(mirror);
                                    created.Add(mirrored.Handle.ToString());
                                }
                            }
                        }
                        else if (operation == StringTable.Text146())
                        {
                            // Only curves can be offset. Any other entity is reported and skipped,
                            // and it gets no entry in results.
                            Curve curve = entity as Curve;
                            if (curve == null)
                            {
                                errors.Add(StringTable.Text152() + handle + StringTable.Text155());
                                continue;
                            }
                            // GetOffsetCurves returns new objects that are not yet in the
                            // database. Which side a positive distance falls on depends on the
                            // direction of the curve. Without both SideX and SideY, this first set
                            // is used as it is.
                            DBObjectCollection offsetCurves = curve.GetOffsetCurves(options.OffsetDistance);
                            if (options.SideX.HasValue && options.SideY.HasValue)
                            {
                                Point3d sidePoint = new Point3d(options.SideX.Value, options.SideY.Value, 0);

                                // Measures the side point's distance to the first curve of a set.
                                // An empty set or a non-curve first element gives double.MaxValue,
                                // so that set never wins the comparison.
                                double DistanceToFirstCurve(DBObjectCollection curves)
                                {
                                    if (curves.Count == 0 || !(curves[0] is Curve first)) return double.MaxValue;
                                    return first.GetClosestPointTo(sidePoint, false).DistanceTo(sidePoint);
                                }

                                DBObjectCollection opposite = curve.GetOffsetCurves(-options.OffsetDistance);
                                // The side is chosen by distance. For a horizontal line offset by
                                // 5 with a side point 10 below it, the two candidates lie 5 and 15
                                // away, so the lower one is kept. A tie keeps the
                                // positive-distance set. The losing set is disposed because it
                                // never enters the database.
                                if (DistanceToFirstCurve(opposite) < DistanceToFirstCurve(offsetCurves))
                                {
                                    foreach (DBObject discarded in offsetCurves)
                                        discarded.Dispose();
                                    offsetCurves = opposite;
                                }
                                else
                                {
                                    foreach (DBObject discarded in opposite)
                                        discarded.Dispose();
                                }
                            }
                            // The source's owner is opened for write so that the offsets join the
                            // same space as the source.
                            BlockTableRecord owner = (BlockTableRecord)tr.GetObject(entity.OwnerId, OpenMode.ForWrite);
                            foreach (DBObject offsetObject in offsetCurves)
                            {
                                if (!(offsetObject is Entity offsetEntity)) { offsetObject.Dispose(); continue; }
                                // SetPropertiesFrom copies the source's common properties, such as
                                // layer and colour, so the offsets match it. Non-entity objects in
                                // the set are disposed and not appended.
                                offsetEntity.SetPropertiesFrom(entity);
                                owner.AppendEntity(offsetEntity);
                                tr.AddNewlyCreatedDBObject(offsetEntity, true);
                                created.Add(offsetEntity.Handle.ToString());
                            }
                        }

                        // Every processed handle gets an entry. Rotate, scale and in-place mirror
                        // create nothing, so they report an empty list.
                        results.Add(new HandleMapping<string, List<string>>(handle, created));
                    }

                    tr.Commit();
                    // One Commit covers the whole batch, including handles that were skipped. The
                    // count is the number of result entries, and the skipped handles appear in
                    // errors.
                    return new OperationResult<string, int, List<object>, List<string>>(operation, results.Count, results, errors);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        // ============================================================
        // MODIFICAR ATRIBUTOS DE BLOQUE
        // ============================================================
        public static object UpdateBlockAttributes(string handle, Dictionary<string, string> values)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();
            // A null or empty value map is rejected before the document is locked.
            if (values == null || values.Count == 0)
                return new ValueHolder<string>(StringTable.Text156());

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var (id, error) = ResolveHandle(db, handle);
                    if (error != null) return error;

                    // The reference is opened only for read. Each attribute is upgraded to write
                    // only when it is actually going to change.
                    BlockReference reference = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (reference == null) return new ValueHolder<string>(StringTable.Text157());

                    // Keys are trimmed and matched ignoring case. Blank keys are dropped and null
                    // values become StringTable.Text91(). Keys that collide after trimming, such
                    // as "Tag " and "TAG", leave one entry, holding the value of whichever key was
                    // enumerated last.
                    Dictionary<string, string> pending = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (KeyValuePair<string, string> kv in values)
                    {
                        if (!string.IsNullOrWhiteSpace(kv.Key))
                            pending[kv.Key.Trim()] = kv.Value ?? StringTable.Text91();
                    }
                    // Every key was blank, so there is nothing to match against the attributes.
                    if (pending.Count == 0) return new ValueHolder<string>(StringTable.Text158());

                    List<string> updated = new List<string>();
                    List<string> notes = new List<string>();

                    foreach (ObjectId attributeId in reference.AttributeCollection)
                    {
                        AttributeReference attribute = null;
                        try
                        {
                            attribute = tr.GetObject(attributeId, OpenMode.ForRead) as AttributeReference;
                            if (attribute == null) continue;

                            // An attribute whose tag was not requested is left untouched and is
                            // not opened for write.
                            if (!pending.TryGetValue(attribute.Tag, out string value)) continue;

                            // Constant attributes cannot be given a value. Each one adds a note
                            // and is removed from pending so that it is not reported again as
                            // missing.
                            if (attribute.IsConstant)
                            {
                                notes.Add(StringTable.Text159() + attribute.Tag + StringTable.Text160());
                                pending.Remove(attribute.Tag);
                                continue;
                            }

                            // UpgradeOpen changes the open mode in place, so the text set on the
                            // next line is written through the same object.
                            attribute.UpgradeOpen();
                            attribute.TextString = value;
                            updated.Add(attribute.Tag + StringTable.Text161() + value);
                            pending.Remove(attribute.Tag);
                        }
                        catch (System.Exception ex)
                        {
                            // A failure on one attribute is logged and noted, and the loop goes
                            // on. Changes already made to other attributes are still committed.
                            DiagnosticLog.LogInfo(StringTable.Text162() + attribute?.Tag + StringTable.Text163() + ex.Message);
                            notes.Add(StringTable.Text164() + (attribute?.Tag ?? StringTable.Text165()) + StringTable.Text163() + ex.Message);
                        }
                    }

                    // Keys still in pending matched no attribute on this reference, and each one
                    // produces a note.
                    foreach (KeyValuePair<string, string> missing in pending)
                        notes.Add(StringTable.Text107() + missing.Key + StringTable.Text166());

                    tr.Commit();
                    // The success flag is true only when at least one attribute changed. The call
                    // commits either way, so a run that produced only notes returns false and
                    // modifies nothing.
                    return new UpdateRecord<bool, string, string, List<string>, List<string>>(
                        updated.Count > 0, reference.Handle.ToString(), reference.Name, updated, notes);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        // ============================================================
        // CREAR CAPA
        // ============================================================
        public static object CreateLayer(string name, int colorIndex = -1, string linetype = "",
                                         int? lineWeight = null, bool? isPlottable = null, string description = "")
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();
            // A null or whitespace layer name is rejected before the document is locked.
            if (string.IsNullOrWhiteSpace(name))
                return new ValueHolder<string>(StringTable.Text167());

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    LayerTable layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    // An existing name returns a message, and the existing layer is left
                    // unchanged.
                    if (layers.Has(name))
                        return new ValueHolder<string>(StringTable.Text168() + name + StringTable.Text169());

                    List<string> notes = new List<string>();
                    LayerTableRecord layer = new LayerTableRecord { Name = name };

                    // The colour is set only for indices 1 to 255. The default -1, or any other
                    // value, leaves the new record's default colour.
                    if (colorIndex >= 1 && colorIndex <= 255)
                        layer.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex);

                    // An unknown linetype becomes a note and does not fail the call, so the layer
                    // is still created, keeping its default linetype.
                    if (!string.IsNullOrWhiteSpace(linetype))
                    {
                        LinetypeTable linetypes = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                        if (linetypes.Has(linetype))
                            layer.LinetypeObjectId = linetypes[linetype];
                        else
                            notes.Add(StringTable.Text124() + linetype + StringTable.Text170());
                    }

                    if (lineWeight.HasValue)
                    {
                        // An invalid lineweight becomes a note in the same way, and the record
                        // keeps its default lineweight.
                        if (IsValidLineWeight(lineWeight.Value))
                            layer.LineWeight = (LineWeight)lineWeight.Value;
                        else
                            notes.Add(string.Format(StringTable.Text171(), lineWeight.Value));
                    }

                    if (isPlottable.HasValue)
                        layer.IsPlottable = isPlottable.Value;

                    // An empty description leaves the default. Only a non-empty string is stored.
                    if (!string.IsNullOrEmpty(description))
                        layer.Description = description;

                    // The table is opened for write only now, after every property has been set on
                    // the in-memory record.
                    layers.UpgradeOpen();
                    layers.Add(layer);
                    tr.AddNewlyCreatedDBObject(layer, true);
                    // The linetype record is read before Commit, while the transaction can still open it.
                    string linetypeName = GetLinetypeName(tr, layer.LinetypeObjectId);
                    tr.Commit();

                    // The result reads the stored record back, so it shows the defaults wherever
                    // an argument was skipped or rejected. LineWeight is reported as its integer
                    // value, and the linetype name comes from the lookup made before Commit.
                    return new LayerProperties<bool, string, short, string, int, bool, List<string>>(
                        true, name, layer.Color.ColorIndex, linetypeName,
                        (int)layer.LineWeight, layer.IsPlottable, notes);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        // ============================================================
        // MODIFICAR CAPA
        // ============================================================
        public static object ModifyLayer(string name, string newName = null, int? colorIndex = null,
                                         string linetype = null, int? lineWeight = null, bool? isOn = null,
                                         bool? isFrozen = null, bool? isLocked = null, bool? isPlottable = null,
                                         string description = null)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();
            // A null or whitespace layer name is rejected before the document is locked.
            if (string.IsNullOrWhiteSpace(name))
                return new ValueHolder<string>(StringTable.Text167());

            // The nothing-to-do check treats description differently from the other strings. An
            // empty description counts as a change and clears the description, while a blank
            // newName or linetype counts as absent.
            if (string.IsNullOrWhiteSpace(newName) && !colorIndex.HasValue && string.IsNullOrWhiteSpace(linetype) &&
                !lineWeight.HasValue && !isOn.HasValue && !isFrozen.HasValue && !isLocked.HasValue &&
                !isPlottable.HasValue && description == null)
            {
                return new ValueHolder<string>(StringTable.Text172());
            }

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    LayerTable layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    if (!layers.Has(name))
                        return new ValueHolder<string>(StringTable.Text168() + name + StringTable.Text173());

                    // The layer is opened for write once, and every change below is made on this
                    // one record.
                    LayerTableRecord layer = (LayerTableRecord)tr.GetObject(layers[name], OpenMode.ForWrite);
                    List<string> applied = new List<string>();
                    List<string> notes = new List<string>();

                    // The rename is skipped when newName equals name ignoring case. A clash with
                    // another layer becomes a note, and the rest of the changes still apply.
                    if (!string.IsNullOrWhiteSpace(newName) && !newName.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        if (layers.Has(newName))
                        {
                            notes.Add(StringTable.Text174() + newName + StringTable.Text175());
                        }
                        else
                        {
                            try
                            {
                                layer.Name = newName;
                                applied.Add(StringTable.Text176() + newName);
                            }
                            catch (System.Exception ex)
                            {
                                notes.Add(StringTable.Text177() + ex.Message);
                            }
                        }
                    }

                    // Each property below sits in its own try, so a failure on one becomes a note
                    // while the others are still applied and committed.
                    if (colorIndex.HasValue)
                    {
                        try
                        {
                            // No range check is made here, and 256 is not mapped to ByLayer as it
                            // is for entities. The value goes to FromColorIndex as an ACI index,
                            // and any exception is noted.
                            layer.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex.Value);
                            applied.Add(string.Format(StringTable.Text121(), colorIndex.Value));
                        }
                        catch (System.Exception ex)
                        {
                            notes.Add(StringTable.Text178() + ex.Message);
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(linetype))
                    {
                        LinetypeTable linetypes = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                        // An unknown linetype is only noted, and the layer keeps its current
                        // linetype.
                        if (linetypes.Has(linetype))
                        {
                            try
                            {
                                layer.LinetypeObjectId = linetypes[linetype];
                                applied.Add(StringTable.Text126() + linetype);
                            }
                            catch (System.Exception ex)
                            {
                                notes.Add(StringTable.Text179() + ex.Message);
                            }
                        }
                        else
                        {
                            notes.Add(StringTable.Text124() + linetype + StringTable.Text180());
                        }
                    }

                    if (lineWeight.HasValue)
                    {
                        // The lineweight is checked with IsValidLineWeight first, so an invalid
                        // value is noted without attempting the assignment.
                        if (IsValidLineWeight(lineWeight.Value))
                        {
                            try
                            {
                                layer.LineWeight = (LineWeight)lineWeight.Value;
                                applied.Add(string.Format(StringTable.Text128(), lineWeight.Value));
                            }
                            catch (System.Exception ex)
                            {
                                notes.Add(StringTable.Text181() + ex.Message);
                            }
                        }
                        else
                        {
                            notes.Add(string.Format(StringTable.Text182(), lineWeight.Value));
                        }
                    }

                    if (isOn.HasValue)
                    {
                        try
                        {
                            // The flag is inverted: isOn = false sets IsOff = true and turns the
                            // layer off.
                            layer.IsOff = !isOn.Value;
                            applied.Add(string.Format(StringTable.Text183(), isOn.Value));
                        }
                        catch (System.Exception ex)
                        {
                            notes.Add(StringTable.Text184() + ex.Message);
                        }
                    }

                    if (isFrozen.HasValue)
                    {
                        try
                        {
                            layer.IsFrozen = isFrozen.Value;
                            applied.Add(string.Format(StringTable.Text185(), isFrozen.Value));
                        }
                        catch (System.Exception ex)
                        {
                            notes.Add(StringTable.Text186() + ex.Message);
                        }
                    }

                    if (isLocked.HasValue)
                    {
                        try
                        {
                            layer.IsLocked = isLocked.Value;
                            applied.Add(string.Format(StringTable.Text187(), isLocked.Value));
                        }
                        catch (System.Exception ex)
                        {
                            notes.Add(StringTable.Text188() + ex.Message);
                        }
                    }

                    if (isPlottable.HasValue)
                    {
                        try
                        {
                            layer.IsPlottable = isPlottable.Value;
                            applied.Add(string.Format(StringTable.Text189(), isPlottable.Value));
                        }
                        catch (System.Exception ex)
                        {
                            notes.Add(StringTable.Text190() + ex.Message);
                        }
                    }

                    // Only a null description is skipped, so an empty string clears the current
                    // description.
                    if (description != null)
                    {
                        try
                        {
                            layer.Description = description;
                            applied.Add(StringTable.Text191());
                        }
                        catch (System.Exception ex)
                        {
                            notes.Add(StringTable.Text192() + ex.Message);
                        }
                    }

                    tr.Commit();
                    // layer.Name is the new name when the rename succeeded. Success means at least
                    // one property was applied, and the notes list whatever was refused.
                    return new UpdateReport<bool, string, List<string>, List<string>>(applied.Count > 0, layer.Name, applied, notes);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        /// <summary>
        /// Scans every LineWeight member and compares its integer value: 30 gives true and 31 gives
        /// false. This is the same outcome as the Enum.IsDefined check in ModifyEntity.
        /// </summary>
        private static bool IsValidLineWeight(int value)
        {
            foreach (LineWeight weight in Enum.GetValues(typeof(LineWeight)))
            {
                if ((int)weight == value)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Any exception while opening the linetype record yields a StringTable fallback name
        /// instead, so CreateLayer can still return its report.
        /// </summary>
        private static string GetLinetypeName(Transaction tr, ObjectId linetypeId)
        {
            try
            {
                return ((LinetypeTableRecord)tr.GetObject(linetypeId, OpenMode.ForRead)).Name;
            }
            catch
            {
                return StringTable.Text193();
            }
        }

        // ============================================================
        // RENOMBRAR BLOQUE / TIPO DE LÍNEA / ESTILO DE TEXTO / ESTILO DE COTA
        // ============================================================
        public static object RenameBlock(string oldName, string newName)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();
            // Both names must be non-blank. The renames of linetypes, text styles and dimension
            // styles below use the same check and message.
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
                return new ValueHolder<string>(StringTable.Text194());

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    if (!blockTable.Has(oldName))
                        return new ValueHolder<string>(StringTable.Text100() + oldName + StringTable.Text195());

                    BlockTableRecord record = (BlockTableRecord)tr.GetObject(blockTable[oldName], OpenMode.ForRead);
                    // Anonymous blocks, layout blocks and external references cannot be renamed
                    // here, and each kind gets its own message. The check for a new name already
                    // in use comes last, once the source is known to be eligible.
                    if (record.IsAnonymous || record.IsLayout)
                        return new ValueHolder<string>(StringTable.Text196() + oldName + StringTable.Text197());
                    if (record.IsFromExternalReference)
                        return new ValueHolder<string>(StringTable.Text196() + oldName + StringTable.Text198());
                    if (blockTable.Has(newName))
                        return new ValueHolder<string>(StringTable.Text199() + newName + StringTable.Text101());

                    // The record is upgraded to write only after every check has passed, so a
                    // rejected rename never opens anything for write.
                    record.UpgradeOpen();
                    record.Name = newName;
                    tr.Commit();
                    // The result reports the new name and then the old name.
                    return new RenameRecord<bool, string, string>(true, newName, oldName);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        public static object RenameLinetype(string oldName, string newName)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
                return new ValueHolder<string>(StringTable.Text194());

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // The linetype rename follows RenameBlock without the block-kind checks: the
                    // source must exist, the target name must be free, and then the record is
                    // opened for write and renamed.
                    LinetypeTable linetypes = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                    if (!linetypes.Has(oldName))
                        return new ValueHolder<string>(StringTable.Text124() + oldName + StringTable.Text200());
                    if (linetypes.Has(newName))
                        return new ValueHolder<string>(StringTable.Text201() + newName + StringTable.Text101());

                    ((LinetypeTableRecord)tr.GetObject(linetypes[oldName], OpenMode.ForWrite)).Name = newName;
                    tr.Commit();
                    return new RenameRecord<bool, string, string>(true, newName, oldName);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        public static object RenameTextStyle(string oldName, string newName)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
                return new ValueHolder<string>(StringTable.Text194());

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // The text style rename does the same existence and collision checks against
                    // the text style table before it renames the record.
                    TextStyleTable styles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                    if (!styles.Has(oldName))
                        return new ValueHolder<string>(StringTable.Text137() + oldName + StringTable.Text195());
                    if (styles.Has(newName))
                        return new ValueHolder<string>(StringTable.Text202() + newName + StringTable.Text101());

                    ((TextStyleTableRecord)tr.GetObject(styles[oldName], OpenMode.ForWrite)).Name = newName;
                    tr.Commit();
                    return new RenameRecord<bool, string, string>(true, newName, oldName);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        public static object RenameDimStyle(string oldName, string newName)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
                return new ValueHolder<string>(StringTable.Text194());

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // The dimension style rename does the same checks against the dimension style
                    // table.
                    DimStyleTable styles = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
                    if (!styles.Has(oldName))
                        return new ValueHolder<string>(StringTable.Text203() + oldName + StringTable.Text195());
                    if (styles.Has(newName))
                        return new ValueHolder<string>(StringTable.Text204() + newName + StringTable.Text101());

                    ((DimStyleTableRecord)tr.GetObject(styles[oldName], OpenMode.ForWrite)).Name = newName;
                    tr.Commit();
                    return new RenameRecord<bool, string, string>(true, newName, oldName);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        // ============================================================
        // CAMBIAR CAPA / COLOR DE VARIAS ENTIDADES
        // ============================================================
        public static object ChangeEntityProperties(string[] handles, string layerFilter, string typeFilter,
                                                    string blockFilter, string textFilter, int maxCount,
                                                    string newLayer, int? newColorIndex)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();
            // At least a new layer or a colour index is required. Otherwise there is nothing to
            // apply to the targets.
            if (string.IsNullOrWhiteSpace(newLayer) && !newColorIndex.HasValue)
                return new ValueHolder<string>(StringTable.Text205());

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    List<string> notes = new List<string>();
                    // Targets come from the explicit handles when any are given, and from the
                    // filters otherwise. Any problems found while selecting go into the shared
                    // notes list.
                    List<ObjectId> targets = SelectEntities(db, tr, handles, layerFilter, typeFilter, blockFilter, textFilter, maxCount, notes);
                    if (targets.Count == 0)
                        return new HandleUpdateReport<int, List<string>, List<string>, string>(0, new List<string>(), notes, StringTable.Text206());

                    // The layer is ensured once, before the loop, so every target can be moved
                    // onto it within the same transaction.
                    if (!string.IsNullOrWhiteSpace(newLayer))
                        EnsureLayer(db, tr, newLayer);

                    List<string> updated = new List<string>();
                    foreach (ObjectId id in targets)
                    {
                        // A failure on one entity becomes a note. The other targets are still
                        // changed, and the whole set commits together.
                        try
                        {
                            Entity entity = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                            if (entity == null) continue;

                            if (!string.IsNullOrWhiteSpace(newLayer))
                                entity.Layer = newLayer;

                            if (newColorIndex.HasValue)
                            {
                                // Index 256 maps to ByLayer and any other value is used as an ACI
                                // index, as in ModifyEntity.
                                entity.Color = Color.FromColorIndex(
                                    newColorIndex.Value == 256 ? ColorMethod.ByLayer : ColorMethod.ByAci,
                                    (short)newColorIndex.Value);
                            }

                            updated.Add(entity.Handle.ToString());
                        }
                        catch (System.Exception ex)
                        {
                            notes.Add(StringTable.Text207() + ex.Message);
                        }
                    }

                    tr.Commit();
                    // The count is the number of entities actually changed, which can be lower
                    // than the number of targets when some were skipped or failed.
                    return new HandleUpdateResult<int, List<string>, List<string>>(updated.Count, updated, notes);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        // ============================================================
        // ELIMINAR VARIAS ENTIDADES
        // ============================================================
        public static object DeleteEntities(string[] handles, string layerFilter, string typeFilter,
                                            string blockFilter, string textFilter, int maxCount, bool dryRun)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    List<string> notes = new List<string>();
                    // Targets are chosen in the same way as in ChangeEntityProperties. An empty
                    // selection returns a report with a StringTable message and erases nothing.
                    List<ObjectId> targets = SelectEntities(db, tr, handles, layerFilter, typeFilter, blockFilter, textFilter, maxCount, notes);
                    if (targets.Count == 0)
                        return new DeleteReport<bool, int, List<string>, List<string>, string>(dryRun, 0, new List<string>(), notes, StringTable.Text206());

                    List<string> affected = new List<string>();
                    foreach (ObjectId id in targets)
                    {
                        try
                        {
                            // A dry run opens entities only for read, so it lists handles without
                            // being able to erase anything.
                            Entity entity = tr.GetObject(id, dryRun ? OpenMode.ForRead : OpenMode.ForWrite) as Entity;
                            if (entity == null) continue;

                            affected.Add(entity.Handle.ToString());
                            if (!dryRun)
                                entity.Erase();
                        }
                        catch (System.Exception ex)
                        {
                            notes.Add(StringTable.Text208() + ex.Message);
                        }
                    }

                    // A dry run returns before Commit, so the transaction is disposed uncommitted
                    // and the drawing is left as it was.
                    if (dryRun)
                        return new DryRunDeletePlan<bool, int, List<string>, List<string>>(true, affected.Count, affected, notes);

                    tr.Commit();
                    // Only handles that were actually processed are reported. A failed erase
                    // appears in the notes and not in affected.
                    return new DeleteResult<bool, int, List<string>, List<string>>(false, affected.Count, affected, notes);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        /// <summary>
        /// Obtiene las entidades objetivo: por Handles explícitos o, si no hay,
        /// por filtros de capa, tipo, bloque y texto en el espacio seleccionado.
        /// </summary>
        private static List<ObjectId> SelectEntities(Database db, Transaction tr, string[] handles,
                                                     string layerFilter, string typeFilter, string blockFilter,
                                                     string textFilter, int maxCount, List<string> notes)
        {
            List<ObjectId> result = new List<ObjectId>();
            // When explicit handles are given, the filters and maxCount are ignored, and every
            // handle that resolves is returned.
            if (handles != null && handles.Length != 0)
            {
                foreach (string rawHandle in handles)
                {
                    string handle = rawHandle?.Trim() ?? StringTable.Text91();
                    if (string.IsNullOrEmpty(handle)) continue;

                    // The handle is parsed as hexadecimal, so "2F" becomes 47.
                    // NumberStyles.HexNumber does not accept a "0x" prefix, so "0x2F" is reported
                    // as invalid.
                    if (!long.TryParse(handle, NumberStyles.HexNumber, null, out long value))
                    {
                        notes.Add(StringTable.Text209() + handle + StringTable.Text196());
                        continue;
                    }

                    // With createIfNotFound set to false, a handle that is not in this database
                    // yields a null id, which is noted instead of returned.
                    ObjectId id = db.GetObjectId(false, new Handle(value), 0);
                    if (id.IsNull)
                        notes.Add(StringTable.Text210() + handle + StringTable.Text196());
                    else
                        result.Add(id);
                }
                return result;
            }

            // Without handles, candidates come in the order LayoutResolver enumerates the selected
            // space.
            foreach (ObjectId id in LayoutResolver.EnumerateSelectedEntityIds(db, tr))
            {
                // The cap is checked before each candidate, so at most maxCount ids are returned.
                // A maxCount of 0 or less returns nothing and still adds the cap note below.
                if (result.Count >= maxCount) break;

                try
                {
                    Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (entity == null) continue;

                    // Every filter is skipped when it is empty and compared ignoring case
                    // otherwise. The type filter compares the managed class name, such as "Line"
                    // or "DBText".
                    if (!string.IsNullOrEmpty(layerFilter) && !entity.Layer.Equals(layerFilter, StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (!string.IsNullOrEmpty(typeFilter) && !entity.GetType().Name.Equals(typeFilter, StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (!string.IsNullOrEmpty(blockFilter))
                    {
                        if (!(entity is BlockReference filterBlock)) continue;
                        if (!filterBlock.Name.Equals(blockFilter, StringComparison.OrdinalIgnoreCase)) continue;
                    }

                    if (!string.IsNullOrEmpty(textFilter))
                    {
                        StringComparison comparison = StringComparison.OrdinalIgnoreCase;
                        bool matches;
                        // DBText matches on TextString and MText on Text, its plain text without
                        // format codes. Block references match through their attribute values, and
                        // every other type fails a non-empty text filter.
                        if (entity is DBText dbText) matches = dbText.TextString.IndexOf(textFilter, comparison) >= 0;
                        else if (entity is MText mText) matches = mText.Text.IndexOf(textFilter, comparison) >= 0;
                        else if (entity is BlockReference blockRef) matches = AttributesContain(blockRef, textFilter, tr, comparison);
                        else matches = false;

                        if (!matches) continue;
                    }

                    result.Add(id);
                }
                catch (System.Exception ex)
                {
                    // A candidate that throws while being tested is logged and left out, and the
                    // scan continues.
                    DiagnosticLog.LogInfo(StringTable.Text211() + ex.Message);
                }
            }

            // The note is added whenever the result reached the cap, including when exactly
            // maxCount entities matched and none were left over.
            if (result.Count >= maxCount)
                notes.Add(string.Format(StringTable.Text212(), maxCount));

            return result;
        }

        /// <summary>
        /// Returns true at the first attribute whose value contains the text. Attributes that
        /// cannot be read are skipped without a note.
        /// </summary>
        private static bool AttributesContain(BlockReference reference, string text, Transaction tr, StringComparison comparison)
        {
            foreach (ObjectId attributeId in reference.AttributeCollection)
            {
                try
                {
                    AttributeReference attribute = tr.GetObject(attributeId, OpenMode.ForRead) as AttributeReference;
                    if (attribute != null && attribute.TextString.IndexOf(text, comparison) >= 0)
                        return true;
                }
                catch
                {
                }
            }
            return false;
        }

        // ============================================================
        // RENOMBRAR ETIQUETA DE ATRIBUTO
        // ============================================================
        public static object RenameAttribute(string blockName, string oldTag, string newTag)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();
            // The block name and both tags must be non-blank before the document is locked.
            if (string.IsNullOrWhiteSpace(blockName) || string.IsNullOrWhiteSpace(oldTag) || string.IsNullOrWhiteSpace(newTag))
                return new ValueHolder<string>(StringTable.Text213());

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    if (!blockTable.Has(blockName))
                        return new ValueHolder<string>(StringTable.Text100() + blockName + StringTable.Text195());

                    BlockTableRecord record = (BlockTableRecord)tr.GetObject(blockTable[blockName], OpenMode.ForRead);
                    // Anonymous and layout blocks are rejected before their definitions are
                    // scanned.
                    if (record.IsAnonymous || record.IsLayout)
                        return new ValueHolder<string>(StringTable.Text196() + blockName + StringTable.Text214());

                    AttributeDefinition target = null;
                    // One pass over the definitions both rejects a newTag already in use and finds
                    // oldTag. Both comparisons ignore case, so renaming "tag" to "TAG" is
                    // rejected, because the definition holding the old tag also matches the new
                    // one. If two definitions share oldTag, the last one found is renamed.
                    foreach (ObjectId id in record)
                    {
                        AttributeDefinition definition = tr.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                        if (definition == null) continue;

                        if (definition.Tag.Equals(newTag, StringComparison.OrdinalIgnoreCase))
                            return new ValueHolder<string>(StringTable.Text100() + blockName + StringTable.Text215() + newTag + StringTable.Text109());

                        if (definition.Tag.Equals(oldTag, StringComparison.OrdinalIgnoreCase))
                            target = definition;
                    }

                    if (target == null)
                        return new ValueHolder<string>(StringTable.Text100() + blockName + StringTable.Text216() + oldTag + StringTable.Text109());

                    // Only the definition is renamed here. References already in the drawing carry
                    // their own tags, which the loop below updates.
                    target.UpgradeOpen();
                    target.Tag = newTag;

                    int referencesUpdated = 0;
                    List<string> notes = new List<string>();

                    // Every entity id from LayoutResolver.EnumerateAllEntityIds is scanned, and
                    // only block references whose Name equals the block name, ignoring case, are
                    // changed.
                    foreach (ObjectId id in LayoutResolver.EnumerateAllEntityIds(db, tr))
                    {
                        try
                        {
                            BlockReference reference = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                            if (reference == null) continue;
                            if (!reference.Name.Equals(blockName, StringComparison.OrdinalIgnoreCase)) continue;

                            // Only the first attribute with the old tag in each reference is
                            // renamed before the loop breaks, so the count counts references, not
                            // attributes.
                            foreach (ObjectId attributeId in reference.AttributeCollection)
                            {
                                AttributeReference attribute = tr.GetObject(attributeId, OpenMode.ForRead) as AttributeReference;
                                if (attribute != null && attribute.Tag.Equals(oldTag, StringComparison.OrdinalIgnoreCase))
                                {
                                    attribute.UpgradeOpen();
                                    attribute.Tag = newTag;
                                    referencesUpdated++;
                                    break;
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // A reference that fails is noted, and the renamed definition and the
                            // other references still commit.
                            notes.Add(StringTable.Text217() + ex.Message);
                        }
                    }

                    tr.Commit();
                    return new TagChangeRecord<bool, int, string, string, string, List<string>>(true, referencesUpdated, blockName, oldTag, newTag, notes);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        // ============================================================
        // BUSCAR Y REEMPLAZAR TEXTO
        // ============================================================
        public static object ReplaceText(string search, string replacement, string layerFilter, string typeFilter,
                                         string blockFilter, bool matchCase, int maxCount, bool preview)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();

            // An empty search string is rejected here, which keeps ReplaceAll's scanning loop
            // moving forward.
            if (string.IsNullOrEmpty(search))
                return new ValueHolder<string>(StringTable.Text218());

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // matchCase selects Ordinal, and otherwise OrdinalIgnoreCase. The same choice
                    // drives both the match test and ReplaceAll.
                    StringComparison comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                    List<object> replacements = new List<object>();
                    List<string> notes = new List<string>();

                    foreach (ObjectId id in LayoutResolver.EnumerateSelectedEntityIds(db, tr))
                    {
                        // The cap counts replacement entries and not entities. It is checked
                        // before each entity, and reaching it adds a note and stops the scan.
                        if (replacements.Count >= maxCount)
                        {
                            notes.Add(string.Format(StringTable.Text219(), maxCount));
                            break;
                        }

                        try
                        {
                            // Preview opens entities only for read, so nothing can be written.
                            // Otherwise each candidate is opened for write before the filters
                            // decide whether it is used.
                            if (!(tr.GetObject(id, preview ? OpenMode.ForRead : OpenMode.ForWrite) is Entity entity))
                                continue;

                            if (!string.IsNullOrEmpty(layerFilter) && !entity.Layer.Equals(layerFilter, StringComparison.OrdinalIgnoreCase))
                                continue;

                            if (!string.IsNullOrEmpty(typeFilter) && !entity.GetType().Name.Equals(typeFilter, StringComparison.OrdinalIgnoreCase))
                                continue;

                            if (!string.IsNullOrEmpty(blockFilter))
                            {
                                if (!(entity is BlockReference filterBlock)) continue;
                                if (!filterBlock.Name.Equals(blockFilter, StringComparison.OrdinalIgnoreCase)) continue;
                            }

                            // DBText is matched on TextString. MText below is matched on Contents,
                            // the raw string including format codes, so a search can also hit text
                            // inside those codes.
                            if (entity is DBText dbText)
                            {
                                if (dbText.TextString.IndexOf(search, comparison) >= 0)
                                {
                                    string before = dbText.TextString;
                                    string after = ReplaceAll(before, search, replacement, matchCase);
                                    // The entry records the state before and after the
                                    // replacement, and it is added in preview mode too. Only the
                                    // assignment that follows is skipped when previewing.
                                    replacements.Add(BuildReplacement(entity.Handle.ToString(), StringTable.Text220(), before, after, entity.OwnerId, tr));
                                    if (!preview) dbText.TextString = after;
                                }
                            }
                            else if (entity is MText mText)
                            {
                                if (mText.Contents.IndexOf(search, comparison) >= 0)
                                {
                                    string before = mText.Contents;
                                    string after = ReplaceAll(before, search, replacement, matchCase);
                                    replacements.Add(BuildReplacement(entity.Handle.ToString(), StringTable.Text221(), before, after, entity.OwnerId, tr));
                                    if (!preview) mText.Contents = after;
                                }
                            }
                            else if (entity is BlockReference blockRef)
                            {
                                // Each non-constant attribute that matches becomes its own entry
                                // under the block's handle, with the tag appended to the source
                                // label. The cap is also checked for each attribute.
                                foreach (ObjectId attributeId in blockRef.AttributeCollection)
                                {
                                    if (replacements.Count >= maxCount) break;

                                    AttributeReference attribute = null;
                                    try
                                    {
                                        attribute = tr.GetObject(attributeId, preview ? OpenMode.ForRead : OpenMode.ForWrite) as AttributeReference;
                                        if (attribute == null || attribute.IsConstant) continue;
                                        if (attribute.TextString.IndexOf(search, comparison) < 0) continue;

                                        string before = attribute.TextString;
                                        string after = ReplaceAll(before, search, replacement, matchCase);
                                        replacements.Add(BuildReplacement(blockRef.Handle.ToString(), StringTable.Text222() + attribute.Tag, before, after, blockRef.OwnerId, tr));
                                        if (!preview) attribute.TextString = after;
                                    }
                                    catch (System.Exception ex)
                                    {
                                        // A failing attribute is noted with its tag, or a
                                        // StringTable placeholder when the tag is not known,
                                        // together with the block handle. The other attributes are
                                        // still processed.
                                        notes.Add(string.Format(StringTable.Text223(), attribute?.Tag ?? StringTable.Text165(), blockRef.Handle, ex.Message));
                                    }
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            DiagnosticLog.LogInfo(StringTable.Text224() + ex.Message);
                        }
                    }

                    // Preview returns before Commit, so the transaction is discarded and the
                    // report only lists what would change.
                    if (preview)
                        return new MatchReport<bool, int, List<object>, List<string>>(true, replacements.Count, replacements, notes);

                    tr.Commit();
                    // Commit writes every replacement found. The count equals the number of
                    // entries, and an entity with several matching attributes contributes several
                    // entries.
                    return new UpdatePlan<bool, int, List<object>, List<string>>(false, replacements.Count, replacements, notes);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        /// <summary>
        /// Builds one dictionary per replacement with keys taken from StringTable. The layout name
        /// is added only when LayoutResolver.IsModel is false.
        /// </summary>
        private static Dictionary<string, object> BuildReplacement(string handle, string source, string before, string after, ObjectId ownerId, Transaction tr)
        {
            Dictionary<string, object> entry = new Dictionary<string, object>
            {
                [StringTable.Text225()] = handle,
                [StringTable.Text226()] = source,
                [StringTable.Text227()] = before,
                [StringTable.Text228()] = after
            };
            if (!LayoutResolver.IsModel)
                entry[StringTable.Text229()] = LayoutResolver.GetLayoutName(ownerId, tr);
            return entry;
        }

        /// <summary>
        /// Replaces every occurrence of search in input. Callers must pass a non-empty search,
        /// which ReplaceText enforces. A null replacement deletes the matches in both branches.
        /// </summary>
        private static string ReplaceAll(string input, string search, string replacement, bool matchCase)
        {
            // string.Replace with two strings is ordinal and case-sensitive, which matches the
            // Ordinal comparison used for the match test.
            if (matchCase) return input.Replace(search, replacement);

            var builder = new System.Text.StringBuilder();
            int position = 0;
            while (true)
            {
                // Case-insensitive pass: "Abc abc" with search "abc" and replacement "X" finds
                // index 0 and then index 4, copies the text between the matches and yields "X X".
                int found = input.IndexOf(search, position, StringComparison.OrdinalIgnoreCase);
                if (found < 0) { builder.Append(input, position, input.Length - position); break; }
                builder.Append(input, position, found - position);
                builder.Append(replacement);
                // Scanning resumes after each match, so inserted text is never rescanned: "aaa"
                // with search "aa" and replacement "b" gives "ba".
                position = found + search.Length;
            }
            return builder.ToString();
        }

        // ============================================================
        // LIMPIAR RECURSOS SIN USAR
        // ============================================================
        public static object PurgeItems(bool layers, bool blocks, bool linetypes, bool textStyles, bool preview)
        {
            Document doc = ActiveDoc;
            if (doc == null) return NoDocument();

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // The id collection is passed to Database.Purge, and the two dictionaries keep
                    // the name and kind of each candidate for the report.
                    ObjectIdCollection candidateIds = new ObjectIdCollection();
                    Dictionary<ObjectId, string> candidateNames = new Dictionary<ObjectId, string>();
                    Dictionary<ObjectId, string> candidateTypes = new Dictionary<ObjectId, string>();

                    // Registers one candidate, keeping its id, name and kind together under the
                    // same key.
                    void Register(ObjectId candidateId, string candidateName, string candidateType)
                    {
                        candidateIds.Add(candidateId);
                        candidateNames[candidateId] = candidateName;
                        candidateTypes[candidateId] = candidateType;
                    }

                    if (layers)
                    {
                        foreach (ObjectId layerId in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
                        {
                            // Every layer is a candidate except the one whose name equals
                            // StringTable.Text230(), compared ignoring case.
                            if (tr.GetObject(layerId, OpenMode.ForRead) is LayerTableRecord layer &&
                                !layer.Name.Equals(StringTable.Text230(), StringComparison.OrdinalIgnoreCase))
                                Register(layerId, layer.Name, StringTable.Text231());
                        }
                    }

                    if (blocks)
                    {
                        foreach (ObjectId blockId in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                        {
                            // Anonymous, layout and external-reference blocks are never
                            // candidates, so only named blocks can be purged.
                            if (tr.GetObject(blockId, OpenMode.ForRead) is BlockTableRecord block &&
                                !block.IsAnonymous && !block.IsLayout && !block.IsFromExternalReference)
                                Register(blockId, block.Name, StringTable.Text232());
                        }
                    }

                    if (linetypes)
                    {
                        foreach (ObjectId linetypeId in (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead))
                        {
                            // Linetypes named StringTable.Text233() or StringTable.Text234() are
                            // excluded, compared ignoring case.
                            if (tr.GetObject(linetypeId, OpenMode.ForRead) is LinetypeTableRecord linetype &&
                                !linetype.Name.Equals(StringTable.Text233(), StringComparison.OrdinalIgnoreCase) &&
                                !linetype.Name.Equals(StringTable.Text234(), StringComparison.OrdinalIgnoreCase))
                                Register(linetypeId, linetype.Name, StringTable.Text235());
                        }
                    }

                    if (textStyles)
                    {
                        foreach (ObjectId styleId in (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead))
                        {
                            // Text styles that are shape files are excluded, and every other text
                            // style is a candidate.
                            if (tr.GetObject(styleId, OpenMode.ForRead) is TextStyleTableRecord style &&
                                !style.IsShapeFile)
                                Register(styleId, style.Name, StringTable.Text236());
                        }
                    }

                    // No candidate kinds were requested, or the tables held none, so a report with
                    // a StringTable message is returned.
                    if (candidateIds.Count == 0)
                        return new PurgeReport<bool, int, List<object>, string>(preview, 0, new List<object>(), StringTable.Text237());

                    // Database.Purge removes from candidateIds every id that is still referenced,
                    // so only erasable ids remain. The dictionaries keep entries for the removed
                    // ids, but only the remaining ids are read from now on.
                    db.Purge(candidateIds);
                    List<object> items = candidateIds.Cast<ObjectId>()
                        .Select(purgeId => (object)new NameTypePair<string, string>(candidateNames[purgeId], candidateTypes[purgeId]))
                        .ToList();

                    // Preview returns the purgeable list before any erase or Commit, so the
                    // drawing is left unchanged.
                    if (preview)
                        return new PurgePlan<bool, int, List<object>>(true, items.Count, items);

                    List<string> notes = new List<string>();
                    int removed = 0;

                    // Each remaining id is erased in its own try. Removed counts the successes,
                    // while items still lists every purgeable candidate, so removed can be smaller
                    // than the item count.
                    foreach (ObjectId purgeId in candidateIds)
                    {
                        try
                        {
                            tr.GetObject(purgeId, OpenMode.ForWrite).Erase();
                            removed++;
                        }
                        catch (System.Exception ex)
                        {
                            notes.Add(StringTable.Text238() + candidateNames[purgeId] + StringTable.Text239() + candidateTypes[purgeId] + StringTable.Text240() + ex.Message);
                        }
                    }

                    tr.Commit();
                    return new PurgeWarnings<bool, int, List<object>, List<string>>(false, removed, items, notes);
                }
                catch (System.Exception ex) { return Failure(ex); }
            }
        }

        // ============================================================
        // HELPERS
        // ============================================================
        private static void AppendToSpace(Database db, Transaction tr, Entity entity)
        {
            // The entity is appended to the block record LayoutResolver.GetSelectedBlockRecord
            // returns and then registered with the transaction, so it commits or rolls back with
            // everything else.
            LayoutResolver.GetSelectedBlockRecord(db, tr).AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
        }

        /// <summary>
        /// An empty layer keeps the database's current layer. The colour is set only for indices 1
        /// to 255, so -1, 0 and 256 are ignored here, unlike ModifyEntity, which maps 256 to
        /// ByLayer.
        /// </summary>
        private static void ApplyLayerAndColor(Entity entity, Database db, Transaction tr,
                                         string layer, int colorIndex)
        {
            if (!string.IsNullOrWhiteSpace(layer))
            {
                EnsureLayer(db, tr, layer);
                entity.Layer = layer;
            }

            if (colorIndex >= 1 && colorIndex <= 255)
            {
                entity.Color = Color.FromColorIndex(
                    ColorMethod.ByAci, (short)colorIndex);
            }
        }

        private static void EnsureLayer(Database db, Transaction tr, string layerName)
        {
            // The table is opened for read first and upgraded to write only when the layer really
            // has to be added.
            LayerTable layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (layers.Has(layerName)) return;

            layers.UpgradeOpen();
            // The new layer gets default properties and only a name. CreateLayer is the method
            // that sets colour, linetype and the other properties.
            var layer = new LayerTableRecord { Name = layerName };
            layers.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
        }

        // ============================================================
        // HELPERS PRIVADOS
        // ============================================================

        /// <summary>
        /// Convierte un Handle string (hex) en su ObjectId.
        /// Si el handle no es válido o no existe, retorna ObjectId.Null y el error.
        /// </summary>
        private static (ObjectId id, object error) ResolveHandle(Database db, string handle)
        {
            // Convertir handle hexadecimal string a Handle
            if (!long.TryParse(handle, NumberStyles.HexNumber, null, out long value))
            {
                return (ObjectId.Null, new ValueHolder<string>(StringTable.Text241() + handle + StringTable.Text242()));
            }

            // With createIfNotFound set to false, an unknown handle yields a null id, and the
            // message carries the handle text.
            ObjectId id = db.GetObjectId(false, new Handle(value), 0);
            if (id.IsNull)
            {
                return (ObjectId.Null, new ValueHolder<string>(StringTable.Text243() + handle));
            }
            return (id, null);
        }

        /// <summary>
        /// Retorna un resultado de éxito para una entidad creada, incluyendo su Handle.
        /// </summary>
        private static object Success(Entity entity, object extra = null)
        {
            // The result carries the handle, the managed type name such as "Line", the entity's
            // layer and any extra payload from the caller.
            return new CreatedObject<bool, string, string, string, object>(
                true, entity.Handle.ToString(), entity.GetType().Name, entity.Layer, extra);
        }

        private static object NoDocument() => new ValueHolder<string>(StringTable.Text244());

        /// <summary>
        /// Only the exception message is kept. The exception type and stack trace are not part of
        /// the result.
        /// </summary>
        private static object Failure(System.Exception ex) => new ValueHolder<string>(ex.Message);

        /// <summary>
        /// Rounds to four decimals by default, so 3.14159265 becomes 3.1416.
        /// </summary>
        private static double Round(double value, int digits = 4) => Math.Round(value, digits);
    }
}
