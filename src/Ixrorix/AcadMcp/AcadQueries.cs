/*
 * Reads the active AutoCAD drawing and returns what it finds as anonymous objects and dictionaries
 * for JSON serialization; some methods also change the editor selection and view. Each public
 * method reads the active document, returns an error object when none is open, then locks the
 * document and does all reads in one OpenCloseTransaction. ModelSpace queries share one filter set
 * (layer, CLR type name, block name, EntityContainsText), one per-entity shape from
 * BuildEntityInfo, and AggregateModelSpaceForSummaries for the summary endpoints. Zooming runs
 * ResolveTargetIds, then PadExtents, then ZoomToExtents. A failure on one entity is logged and
 * skipped, so the rest of the answer is still returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Ixrorix.AcadMcp
{
    /// <summary>
    /// Queries que leen el dibujo activo de AutoCAD y lo devuelven como objetos .NET
    /// anónimos (serializables por Newtonsoft.Json).
    /// </summary>
    internal static partial class AcadQueries
    {
        /// <summary>Dibujo activo o null si no hay ninguno abierto.</summary>
        static Document ActiveDoc =>
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

        /// <summary>
        /// Estado general del dibujo: nombre, unidades, extmin/extmax, número de capas, bloques y entidades.
        /// </summary>
        public static object GetDrawingInfo(bool includeEntityCount = true)
        {
            // The active document is read once into a local, so every later step works on the same
            // drawing even if the active document changes during the call.
            var doc = ActiveDoc;
            // With no open drawing the method returns an error object instead of throwing, so the
            // caller always gets a serializable answer.
            if (doc == null)
                return new { error = "No drawing is open in AutoCAD." };

            // All reads go through this Database and the transaction below, and they only open
            // objects ForRead.
            var db = doc.Database;
            // The document lock and the OpenCloseTransaction are disposed in reverse order when
            // the using block exits. Nothing is committed, because nothing is written.
            using (var lockDoc = doc.LockDocument())
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // Stays null when the count is not requested, so entity_count serializes as null
                // rather than a misleading zero.
                int? entityCount = null;
                if (includeEntityCount)
                {
                    var modelSpace = GetModelSpace(db, tr);
                    // Counts the ObjectIds held by ModelSpace without opening any entity. On a
                    // large drawing this is still a full enumeration, which is why the caller can
                    // turn it off.
                    entityCount = modelSpace.Cast<ObjectId>().Count();
                }

                // doc.Name is the document's full name, and only its file name without folder or
                // extension is kept here. file_path below comes from the database instead.
                var fileName = Path.GetFileNameWithoutExtension(doc.Name);
                var fullName = doc.Name;
                var filePath = db.Filename;
                // Reads Application.Version, the version of the running AutoCAD session, and turns
                // it into a string.
                var autoCadVersion = Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.ToString();
                // Insunits and Measurement are enums, so ToString gives their member names, not
                // numeric codes.
                var units = db.Insunits.ToString();
                var measurement = db.Measurement.ToString();
                // Coordinates are rounded to 4 decimals through Round, so the JSON holds values
                // such as 12.3457 instead of full double precision.
                var extmin = new { x = Round(db.Extmin.X, 4), y = Round(db.Extmin.Y, 4) };
                var extmax = new { x = Round(db.Extmax.X, 4), y = Round(db.Extmax.Y, 4) };
                // The layer count comes from the CountSymbolTable helper, which is given the layer
                // table's id.
                int layerCount = CountSymbolTable<LayerTable>(db, tr, db.LayerTableId);
                // CountUserBlocks leaves out anonymous blocks and layouts but keeps xref-based
                // blocks. This differs from GetDrawingHealth, which also leaves out xrefs, so the
                // two totals can differ.
                int blockCount = CountUserBlocks(db, tr);

                // The property names of this anonymous object become the JSON keys, which is why
                // they are snake_case.
                return new
                {
                    drawing_name = fileName,
                    full_name = fullName,
                    file_path = filePath,
                    drawing_version = autoCadVersion,
                    units,
                    measurement,
                    extmin,
                    extmax,
                    layer_count = layerCount,
                    block_count = blockCount,
                    entity_count = entityCount
                };
            }
        }

        /// <summary>
        /// Tabla de capas del dibujo con color, linetype, lineweight y estados (on/off, freeze, lock, plot).
        /// </summary>
        public static object GetLayers()
        {
            // Same open-document guard as the other public methods, giving the same error text.
            var doc = ActiveDoc;
            if (doc == null)
                return new { error = "No drawing is open in AutoCAD." };

            var db = doc.Database;
            // The lock and the transaction must stay open until the list below is fully built,
            // because the query opens layer records through tr.
            using (var lockDoc = doc.LockDocument())
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // The cast is safe because LayerTableId always points at the layer table.
                var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // Each layer record is opened ForRead. An id that is not a LayerTableRecord
                // becomes null through the as cast and is dropped. The list is sorted by name with
                // the default culture-aware string order.
                var layers = layerTable.Cast<ObjectId>()
                    .Select(id => tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord)
                    .Where(l => l != null)
                    .OrderBy(l => l!.Name)
                    .Select(l => (object)new
                    {
                        // ColorIndex gives the ACI number and ColorNameForDisplay its readable
                        // name. is_on is the negation of IsOff, so a switched-off layer reports
                        // false.
                        name = l!.Name,
                        color_index = l.Color.ColorIndex,
                        color = l.Color.ColorNameForDisplay,
                        linetype = GetLinetypeName(tr, l.LinetypeObjectId),
                        lineweight = l.LineWeight.ToString(),
                        is_on = !l.IsOff,
                        is_frozen = l.IsFrozen,
                        is_locked = l.IsLocked,
                        is_plottable = l.IsPlottable,
                        description = l.Description
                    });

                // ToList forces the deferred LINQ query to run now, while tr is still open.
                // Returning the lazy query would call tr.GetObject after the transaction was
                // disposed.
                return layers.ToList();
            }
        }

        /// <summary>
        /// Lista los bloques del dibujo, sin bloques anónimos ni layouts.
        /// </summary>
        public static object GetBlocks(bool includeEntityCounts = true)
        {
            // Same guard as the other queries. The block list below is built under the same lock
            // and transaction pattern.
            var doc = ActiveDoc;
            if (doc == null)
                return new { error = "No drawing is open in AutoCAD." };

            var db = doc.Database;
            using (var lockDoc = doc.LockDocument())
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // The block table holds user blocks, anonymous blocks and the layout blocks
                // (ModelSpace and paper spaces).
                var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // Anonymous blocks and layout blocks are filtered out, so only named, user-visible
                // definitions remain. Xref blocks are kept and flagged through is_from_xref.
                var blocks = blockTable.Cast<ObjectId>()
                    .Select(id => tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord)
                    .Where(b => b != null && !b.IsAnonymous && !b.IsLayout)
                    .OrderBy(b => b!.Name)
                    .Select(b =>
                    {
                        var name = b!.Name;
                        // The per-block count enumerates the definition's own entity ids. Left
                        // null when not requested, because counting costs a walk of every
                        // definition.
                        int? entityCount = includeEntityCounts
                            ? b.Cast<ObjectId>().Count()
                            : (int?)null;
                        return (object)new
                        {
                            name,
                            entity_count = entityCount,
                            has_attributes = b.HasAttributeDefinitions,
                            description = b.Comments,
                            is_from_xref = b.IsFromExternalReference
                        };
                    });

                // Materialised inside the transaction for the same reason as in GetLayers: the
                // Select lambda opens each record through tr.
                return blocks.ToList();
            }
        }

        /// <summary>
        /// Agrupa las entidades del ModelSpace por capa y devuelve un resumen: una
        /// entrada por capa con su conteo total y el desglose por tipo de entidad.
        /// <para>A diferencia de <see cref="GetEntities"/>, que devuelve cada entidad
        /// con su detalle, la respuesta queda acotada (una entrada por capa, no por
        /// entidad) y sirve para auditar la organización del dibujo. Para inspeccionar
        /// entidades concretas usá <see cref="GetEntities"/> con un <c>layer</c> específico.</para>
        /// </summary>
        public static object GetLayersSummary()
        {
            // Same guard as the other queries. The summary needs only one pass over ModelSpace.
            var doc = ActiveDoc;
            if (doc == null)
                return new { error = "No drawing is open in AutoCAD." };

            var db = doc.Database;
            using (var lockDoc = doc.LockDocument())
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var modelSpace = GetModelSpace(db, tr);
                // Layer keys ignore case, so entities whose Layer strings differ only in case end
                // up in one bucket under the spelling seen first.
                var layerMap = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
                // Only the per-layer map is filled. typeCounts is passed as null and
                // fillTypeCounts as false, so the helper skips that branch.
                AggregateModelSpaceForSummaries(tr, modelSpace, fillTypeCounts: false, typeCounts: null,
                    fillLayerMap: true, layerMap: layerMap);

                var layers = layerMap.OrderBy(kv => kv.Key).Select(kv => (object)new
                {
                    layer = kv.Key,
                    entity_count = kv.Value.Values.Sum(),
                    breakdown = kv.Value.OrderByDescending(t => t.Value).Select(t => (object)new { type = t.Key, count = t.Value }).ToList()
                }).ToList();

                // count is the number of layers that hold at least one ModelSpace entity, not the
                // number of layers in the layer table.
                return new { count = layers.Count, layers = layers };
            }
        }

        /// <summary>
        /// Cantidad de entidades del ModelSpace, en total y (opcionalmente) por capa
        /// y por tipo de entidad. Existe por la misma razón que
        /// <see cref="GetLayersSummary"/>: <see cref="GetEntities"/> serializa cada
        /// entidad con el detalle geométrico completo, y en planos con miles de
        /// entidades la respuesta desborda. Este método devuelve sólo agregados —
        /// un número total, un desglose agregado por tipo y, si se pide, un desglose
        /// por capa y tipo — suficientes para auditar la organización del dibujo, y
        /// usa muchísimos menos tokens.
        /// </summary>
        /// <param name="includeLayerBreakdown">
        ///   Si es true, el resumen incluye, además de los totales, el desglose por
        ///   capa y tipo (equivalente a <see cref="GetLayersSummary"/>). Default false:
        ///   sólo totales y un desglose por tipo de entidad.
        /// </param>
        public static object GetEntitySummary(bool includeLayerBreakdown = false)
        {
            // Same guard as the other queries.
            var doc = ActiveDoc;
            if (doc == null)
                return new { error = "No drawing is open in AutoCAD." };

            var db = doc.Database;
            using (var lockDoc = doc.LockDocument())
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // One pass over ModelSpace fills both the per-type totals and, if asked, the
                // per-layer map.
                var modelSpace = GetModelSpace(db, tr);
                // Type keys are CLR class names compared with the default, case-sensitive
                // comparer. They come from GetType().Name, so their spelling is always consistent.
                var typeCounts = new Dictionary<string, int>();
                // The layer map is only allocated when the breakdown is requested. It stays null
                // otherwise, and the helper's null check then skips that work.
                var layerMap = includeLayerBreakdown
                    ? new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase)
                    : null;
                AggregateModelSpaceForSummaries(tr, modelSpace, fillTypeCounts: true, typeCounts: typeCounts,
                    fillLayerMap: includeLayerBreakdown, layerMap: layerMap);

                // by_type is sorted by descending count, so the most common entity type comes
                // first.
                var byType = typeCounts.OrderByDescending(kv => kv.Value)
                    .Select(kv => (object)new { type = kv.Key, count = kv.Value }).ToList();
                // Without the breakdown the answer is just the total and by_type. total is the sum
                // of all type counts, which equals the number of ModelSpace entities the helper
                // could open.
                if (!includeLayerBreakdown)
                    return new { total = typeCounts.Values.Sum(), by_type = byType };

                // The null-forgiving operator holds because this line is only reached when
                // includeLayerBreakdown is true, and then layerMap was allocated above.
                var layers = layerMap!.OrderBy(kv => kv.Key).Select(kv => (object)new
                {
                    layer = kv.Key,
                    entity_count = kv.Value.Values.Sum(),
                    breakdown = kv.Value.OrderByDescending(t => t.Value).Select(t => (object)new { type = t.Key, count = t.Value }).ToList()
                }).ToList();
                // total is the same in both shapes. The per-layer entity_count values add up to
                // the same total, because every counted entity goes into exactly one type and one
                // layer.
                return new { total = typeCounts.Values.Sum(), by_type = byType, layer_count = layers.Count, layers };
            }
        }

        /// <summary>
        /// Para un bloque específico, devuelve su definición de atributos (AttributeDefinition):
        /// tag, prompt, valor predeterminado, si es constante/preset/invisible y su posición relativa.
        /// La posición es relativa al punto de inserción del bloque (block local origin); para calcular
        /// la posición absoluta en el dibujo hay que aplicar la transformación del bloque insertado.
        /// </summary>
        public static object GetBlockAttributeDefs(string blockName)
        {
            // Same guard as the other queries. The block name is also checked before the document
            // is locked.
            var doc = ActiveDoc;
            if (doc == null)
                return new { error = "No drawing is open in AutoCAD." };
            // A null, empty or whitespace-only name is rejected before the block table is touched.
            if (string.IsNullOrWhiteSpace(blockName))
                return new { error = "Block name cannot be empty." };

            var db = doc.Database;
            using (var lockDoc = doc.LockDocument())
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // Has is checked first, so the block table indexer on the next line is only used
                // for a name that exists.
                if (!blockTable.Has(blockName))
                    return new { error = $"Block '{blockName}' was not found." };

                var btr = tr.GetObject(blockTable[blockName], OpenMode.ForRead) as BlockTableRecord;
                // Anonymous blocks and layout blocks such as ModelSpace are refused even though
                // they exist in the block table.
                if (btr == null || btr.IsAnonymous || btr.IsLayout)
                    return new { error = $"'{blockName}' is not a valid user block." };

                var attdefs = new List<object>();
                // Walks every entity in the definition and keeps only AttributeDefinition objects.
                // Geometry and other entities are skipped by the as cast.
                foreach (ObjectId id in btr)
                {
                    // Each definition is read inside its own try, so one unreadable entry is
                    // logged and skipped without losing the others.
                    try
                    {
                        var attdef = tr.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                        if (attdef == null) continue;
                        // preset_value is the definition's default TextString. position is in the
                        // block's own coordinates, so an inserted block needs its transform
                        // applied to get drawing coordinates.
                        attdefs.Add(new
                        {
                            tag = attdef.Tag,
                            prompt = attdef.Prompt,
                            preset_value = attdef.TextString,
                            is_constant = attdef.Constant,
                            is_preset = attdef.Preset,
                            is_invisible = attdef.Invisible,
                            height = Round(attdef.Height, 4),
                            position = Pt(attdef.Position)
                        });
                    }
                    catch (Exception ex) { McpLogger.Info($"AttributeDefinition skipped: {ex.Message}"); }
                }

                // attribute_count counts only the definitions that were read without error.
                return new
                {
                    block_name = btr.Name,
                    description = btr.Comments,
                    is_from_xref = btr.IsFromExternalReference,
                    attribute_count = attdefs.Count,
                    attributes = attdefs.OrderBy(a => ((dynamic)a).tag).ToList()
                };
            }
        }

        /// <summary>
        /// Como <see cref="GetEntities"/>, pero sin transferir ningún dato de fondo
        /// de las entidades: sólo las cuenta. Devuelve el total de entidades del
        /// ModelSpace que cumplen los filtros. Útil cuando lo que interesa es el número
        /// y no los detalles de cada entidad — ahorra tokens y evita respuestas
        /// gigantes en planos con miles de entidades.
        /// </summary>
        public static object CountEntities(string layer = "", string type = "",
                                            string textContains = "", string blockName = "")
        {
            // Same guard as the other queries. This method applies the same filters as GetEntities
            // but only counts.
            var doc = ActiveDoc;
            if (doc == null)
                return new { error = "No drawing is open in AutoCAD." };

            // No limit or paging applies here: every ModelSpace entity is checked against the
            // filters.
            var db = doc.Database;
            using (var lockDoc = doc.LockDocument())
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var modelSpace = GetModelSpace(db, tr);
                var count = 0;

                // The whole ModelSpace is enumerated, so the cost grows with drawing size even
                // when the count is small.
                foreach (ObjectId id in modelSpace)
                {
                    try
                    {
                        // Non-entity objects are skipped by the as cast before any filter is
                        // applied.
                        var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity == null) continue;

                        // Every filter is skipped when its argument is null or empty. With all
                        // four empty the result is the number of ModelSpace entities.
                        if (!string.IsNullOrEmpty(layer) && !entity.Layer.Equals(layer, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // type is matched against the CLR class name ignoring case, so "line"
                        // matches Line, but a base-class name such as "Curve" matches nothing.
                        if (!string.IsNullOrEmpty(type) && !entity.GetType().Name.Equals(type, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // When blockName is set, an entity passes only if it is a BlockReference
                        // whose Name matches. Any other kind of entity is dropped by the else
                        // branch.
                        if (!string.IsNullOrEmpty(blockName) && entity is BlockReference bref)
                        {
                            if (!bref.Name.Equals(blockName, StringComparison.OrdinalIgnoreCase))
                                continue;
                        }
                        else if (!string.IsNullOrEmpty(blockName))
                            continue;

                        // The text filter runs last because it may open every attribute of a block
                        // reference, which is the most costly check.
                        if (!string.IsNullOrEmpty(textContains) && !EntityContainsText(entity, textContains, tr))
                            continue;

                        // Only entities that pass all active filters are counted. An entity that
                        // throws while being tested is logged and left out.
                        count++;
                    }
                    catch (Exception ex) { McpLogger.Info($"Entity skipped in count: {ex.Message}"); }
                }

                // The filters are echoed back as given, including empty strings, so the caller can
                // see which ones were in effect.
                return new
                {
                    count = count,
                    filters_applied = new { layer, type, text_contains = textContains, block_name = blockName }
                };
            }
        }

        /// <summary>
        /// Busca una entidad del dibujo por su handle (identificador único en hexadecimal).
        /// Devuelve el mismo formato que GetEntities, o un error si no existe.
        /// </summary>
        public static object GetEntityByHandle(string handle)
        {
            // Same guard as the other queries. An empty handle is rejected before the document is
            // locked.
            var doc = ActiveDoc;
            if (doc == null)
                return new { error = "No drawing is open in AutoCAD." };
            if (string.IsNullOrWhiteSpace(handle))
                return new { error = "Handle cannot be empty." };

            var db = doc.Database;
            using (var lockDoc = doc.LockDocument())
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                try
                {
                    // The handle is parsed as plain hexadecimal, e.g. "1A3F" gives 6719. A "0x"
                    // prefix or a non-hex character fails the parse and returns the error below.
                    if (!long.TryParse(handle, NumberStyles.HexNumber, null, out long handleValue))
                        return new { error = $"Invalid handle '{handle}'. Must be hexadecimal (e.g. '1A3F')." };

                    // The first argument is false, so a handle is looked up and never created. A
                    // handle that does not resolve ends either in the IsNull check or in the catch
                    // below.
                    var objectId = db.GetObjectId(false, new Handle(handleValue), 0);

                    if (objectId.IsNull)
                        return new { error = $"No entity found with handle: {handle}" };

                    // Objects that are not graphic entities, such as layer or block table records,
                    // resolve to an id but fail the as Entity cast.
                    var entity = tr.GetObject(objectId, OpenMode.ForRead) as Entity;
                    if (entity == null)
                        return new { error = $"Object with handle '{handle}' is not a graphic entity." };

                    // includeVertices keeps its false default, so a polyline comes back with
                    // vertex_count but no coordinates. The shape matches the items of GetEntities.
                    return BuildEntityInfo(entity, tr);
                }
                catch (Exception ex)
                {
                    // Any exception while resolving or reading the object becomes an error object
                    // that names the handle.
                    return new { error = $"Error looking up handle '{handle}': {ex.Message}" };
                }
            }
        }

        /// <summary>
        /// De un BlockReference (bloque insertado en el dibujo), devuelve el valor actual
        /// de cada uno de sus AttributeReference (campos), incluyendo los que cambiaron
        /// desde la inserción original. Require el handle del bloque completo, no del atributo.
        /// </summary>
        public static object GetBlockReferenceAttributes(string handle)
        {
            // Same guard as the other queries. An empty handle is rejected before the document is
            // locked.
            var doc = ActiveDoc;
            if (doc == null)
                return new { error = "No drawing is open in AutoCAD." };
            if (string.IsNullOrWhiteSpace(handle))
                return new { error = "Handle cannot be empty." };

            var db = doc.Database;
            using (var lockDoc = doc.LockDocument())
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                try
                {
                    // Same hex parsing as GetEntityByHandle: "1A3F" is accepted, "0x1A3F" is not.
                    if (!long.TryParse(handle, NumberStyles.HexNumber, null, out long handleValue))
                        return new { error = $"Invalid handle '{handle}'. Must be hexadecimal (e.g. '1A3F')." };

                    var objectId = db.GetObjectId(false, new Handle(handleValue), 0);

                    if (objectId.IsNull)
                        return new { error = $"No entity found with handle: {handle}" };

                    // The handle of an attribute resolves to an AttributeReference, not a
                    // BlockReference, so it fails here with the message asking for the insert's
                    // handle.
                    var bref = tr.GetObject(objectId, OpenMode.ForRead) as BlockReference;
                    if (bref == null)
                        return new { error = "Entity is not a BlockReference (block insert). Use the insert handle, not an attribute." };

                    // Tags are keys that ignore case. Two attributes whose tags differ only in
                    // case share one key, and the one read last wins.
                    var attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // AttributeCollection holds the ids of the insert's own attribute references,
                    // so their values are the current ones on this insert, not the definition
                    // defaults.
                    foreach (ObjectId attrRefId in bref.AttributeCollection)
                    {
                        try
                        {
                            // Each attribute is read in its own try, so one failing attribute is
                            // logged and the rest are still returned.
                            var attrRef = tr.GetObject(attrRefId, OpenMode.ForRead) as AttributeReference;
                            if (attrRef != null)
                                attrs[attrRef.Tag] = attrRef.TextString;
                        }
                        catch (Exception ex) { McpLogger.Info($"Attribute skipped in read: {ex.Message}"); }
                    }

                    // The handle is re-read from the object, so the returned text is AutoCAD's
                    // uppercase form even if the input was lowercase.
                    return new
                    {
                        handle = bref.Handle.ToString(),
                        block_name = bref.Name,
                        attributes = attrs
                    };
                }
                catch (Exception ex)
                {
                    // Exceptions that escape the per-attribute try, such as one from the handle
                    // lookup, end here as an error object.
                    return new { error = $"Error reading block attributes: {ex.Message}" };
                }
            }
        }

        /// <summary>
        /// Lista entidades del ModelSpace con filtros: capa, tipo, texto o nombre de bloque.
        /// Devuelve por entidad handle, tipo, capa, color, linetype y los datos propios de su tipo.
        /// <para><paramref name="includeVertices"/> sólo afecta a polilíneas: sin él
        /// (default false) se devuelve la cantidad de vértices (<c>vertex_count</c>),
        /// no las coordenadas de cada vértice.</para>
        /// <para><paramref name="returnMeta"/> controla qué se devuelve: con el default
        /// false la respuesta es un JSON array plano; con true se envuelve en un objeto
        /// con metadatos de paginación (items, has_more, next_cursor).</para>
        /// <para><paramref name="afterHandle"/> es paginación por cursor: devuelve las
        /// entidades que cumplen el filtro y siguen al handle indicado. Si el cursor no se
        /// encuentra entre los resultados del filtro actual (el dibujo cambió, el filtro
        /// cambió entre páginas, o el handle es inválido) el método falla con un error
        /// explícito en lugar de reiniciar la paginación desde cero en silencio. Si se pasan
        /// ambos, <paramref name="afterHandle"/> gana y <paramref name="offset"/> se ignora.</para>
        /// </summary>
        public static object GetEntities(string layer = "", string type = "",
                                          string textContains = "", string blockName = "",
                                          int limit = 50, int offset = 0, string afterHandle = "",
                                          bool includeVertices = false, bool returnMeta = false)
        {
            // Same guard as the other queries. The filters below match those of CountEntities, so
            // its count equals the number of items across every page.
            var doc = ActiveDoc;
            if (doc == null)
                return new { error = "No drawing is open in AutoCAD." };

            var db = doc.Database;
            using (var lockDoc = doc.LockDocument())
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // Entities are visited in ModelSpace enumeration order, and paging is defined over
                // that order.
                var modelSpace = GetModelSpace(db, tr);
                var entities = new List<object>();
                // Counts matched entities already passed over for offset. It is only used when no
                // cursor is given.
                var skipped = 0;

                // Cursor-based pagination: entities come back in ModelSpace enumeration
                // order, which is stable within a single drawing version. Matched entities
                // up to and including the cursor's handle are skipped without being serialized.
                var cursor = afterHandle?.Trim() ?? "";
                // A whitespace-only or null after_handle counts as no cursor, so offset paging is
                // used instead.
                var cursorActive = cursor.Length > 0;
                // cursorFound starts true when there is no cursor, so the cursor branch never
                // holds entities back in that case.
                var cursorFound = !cursorActive;

                // Set only when at least one more matching entity exists past the page, which is
                // found by reaching the limit with matches left.
                var hasMore = false;

                // Every entity is opened ForRead. A failure on one is logged by the catch and the
                // walk goes on.
                foreach (ObjectId id in modelSpace)
                {
                    try
                    {
                        var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity == null) continue;

                        // Apply filters
                        if (!string.IsNullOrEmpty(layer) && !entity.Layer.Equals(layer, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Type matching uses the CLR class name ignoring case, as in
                        // CountEntities.
                        if (!string.IsNullOrEmpty(type) && !entity.GetType().Name.Equals(type, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // As in CountEntities, a non-empty blockName keeps only BlockReferences
                        // with that name and drops every other entity.
                        if (!string.IsNullOrEmpty(blockName) && entity is BlockReference bref)
                        {
                            if (!bref.Name.Equals(blockName, StringComparison.OrdinalIgnoreCase))
                                continue;
                        }
                        else if (!string.IsNullOrEmpty(blockName))
                            continue;

                        // The text search runs after the cheaper filters, so only entities that
                        // already match are searched.
                        if (!string.IsNullOrEmpty(textContains))
                        {
                            if (!EntityContainsText(entity, textContains, tr))
                                continue;
                        }

                        // With a cursor, matching entities are dropped up to and including the one
                        // whose handle equals the cursor. E.g. matches A,B,C,D with after_handle B
                        // give C,D. The handle text comparison ignores case.
                        if (cursorActive)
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
                            // Offset only counts entities that passed the filters. E.g. offset 50
                            // with limit 50 returns matches 51 to 100.
                            skipped++;
                            continue;
                        }

                        // The check runs before adding, so the first match past a full page sets
                        // hasMore and stops the walk without serializing it. With limit 0 any
                        // match gives an empty page with has_more true.
                        if (entities.Count >= limit)
                        {
                            hasMore = true;
                            break;
                        }

                        // Entities are serialized only once they are known to be on the page, so
                        // skipped and later entities cost no BuildEntityInfo work.
                        entities.Add(BuildEntityInfo(entity, tr, includeVertices));
                    }
                    catch (Exception ex) { McpLogger.Info($"Entity skipped: {ex.Message}"); }
                }

                // The cursor was never matched: the page would be empty, and an explicit error is
                // returned instead of silently starting again from the first entity.
                if (cursorActive && !cursorFound)
                    return new { error = "Pagination cursor not found among matching entities. " +
                        "The drawing may have changed; restart from offset 0 or omit after_handle." };

                // By default the bare list is returned, so has_more and next_cursor are not
                // available to the caller.
                if (!returnMeta)
                    return entities;

                // The next cursor is the handle of the last returned item, so passing it as
                // after_handle continues right after this page.
                string nextCursor = null;
                if (entities.Count > 0)
                {
                    // The cast holds because every item comes from BuildEntityInfo, which always
                    // returns a Dictionary<string, object> with a "handle" key.
                    var last = entities[entities.Count - 1] as Dictionary<string, object>;
                    if (last != null && last.TryGetValue("handle", out var h))
                        nextCursor = h?.ToString();
                }

                // next_cursor is null on the last page even when items were returned, so a null
                // cursor means there is nothing more to fetch.
                return new
                {
                    items = entities,
                    has_more = hasMore,
                    next_cursor = hasMore ? nextCursor : null
                };
            }
        }

        /// <summary>
        /// Agrega a <paramref name="layerMap"/> y/o <paramref name="typeCounts"/> la
        /// cantidad de entidades del ModelSpace agrupadas por capa y tipo (nombre CLR de
        /// la clase de AutoCAD, p.ej. "Line", "Arc", "Polyline"). Factorizado para que
        /// <see cref="GetLayersSummary"/> y <see cref="GetEntitySummary"/> compartan el
        /// mismo recorrido del ModelSpace sin serializar cada entidad — mantiene estos
        /// endpoints livianos aunque el dibujo tenga decenas de miles de entidades.
        /// </summary>
        static void AggregateModelSpaceForSummaries(Transaction tr, BlockTableRecord modelSpace,
            bool fillTypeCounts, Dictionary<string, int> typeCounts,
            bool fillLayerMap, Dictionary<string, Dictionary<string, int>> layerMap)
        {
            // One pass over ModelSpace serves both maps. Entities are opened ForRead and only
            // their type name and layer are used.
            foreach (ObjectId id in modelSpace)
            {
                try
                {
                    var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // Objects that are not entities are skipped, so the totals count graphic
                    // entities only.
                    if (entity == null) continue;
                    // The key is the short CLR class name, e.g. "Line", "Arc" or "BlockReference",
                    // as used by the type filters elsewhere.
                    var typeName = entity.GetType().Name;

                    // Each map is filled only when its flag is true and its dictionary is not
                    // null, so a caller may pass null for a map it does not need.
                    if (fillTypeCounts && typeCounts != null)
                    {
                        // TryGetValue leaves tc at 0 when the type is new, so the first entity of
                        // a type stores 1 and the next stores 2.
                        typeCounts.TryGetValue(typeName, out var tc);
                        typeCounts[typeName] = tc + 1;
                    }

                    if (fillLayerMap && layerMap != null)
                    {
                        // The outer map uses the comparer its caller chose, while the inner
                        // per-layer maps are new dictionaries with the default case-sensitive
                        // comparer.
                        if (!layerMap.TryGetValue(entity.Layer, out var counts))
                        {
                            counts = new Dictionary<string, int>();
                            layerMap[entity.Layer] = counts;
                        }
                        // Same count-up as for typeCounts: a missing type starts from 0.
                        counts.TryGetValue(typeName, out var cnt);
                        counts[typeName] = cnt + 1;
                    }
                }
                catch (Exception ex) { McpLogger.Info($"Entity skipped in summary aggregate: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Resumen agregado de salud del dibujo para auditoría de limpieza: cuántas capas
        /// existen, cuáles no tienen ninguna entidad del ModelSpace, qué bloques de usuario
        /// no tienen referencias en el ModelSpace, cuántas entidades están en la capa 0 y
        /// cuántas tienen un color explícito. <see cref="GetEntitySummary"/> ya devuelve el
        /// inventario completo (en qué capas hay entidades y qué tipo son); esto se queda en
        /// los conteos agregados y las dos listas de "candidatos a borrar", sin devolver el
        /// detalle de cada entidad individual.
        /// </summary>
        public static object GetDrawingHealth()
        {
            // Same guard as the other queries. The audit reads ModelSpace once, then the layer and
            // block tables.
            var doc = ActiveDoc;
            if (doc == null)
                return new { error = "No drawing is open in AutoCAD." };

            var db = doc.Database;
            // The lock is held without a variable; the using still releases it when the block
            // exits.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var modelSpace = GetModelSpace(db, tr);
                // Layer names ignore case, matching the unused-layer test below.
                var layerCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Block names ignore case, so references count toward a definition even when the
                // spelling differs in case.
                var blockRefCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                int layer0Count = 0;
                int explicitColorCount = 0;

                // Only ModelSpace is scanned. Entities in paper space layouts or inside block
                // definitions do not count as using a layer or a block here.
                foreach (ObjectId id in modelSpace)
                {
                    try
                    {
                        var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity == null) continue;

                        // Adds one to the layer's count, starting at 1 for a layer seen for the
                        // first time.
                        layerCounts[entity.Layer] = layerCounts.TryGetValue(entity.Layer, out var lc) ? lc + 1 : 1;

                        // Layer 0 is found by comparing the name with "0" ignoring case.
                        if (entity.Layer.Equals("0", StringComparison.OrdinalIgnoreCase))
                            layer0Count++;

                        // Both true-color (ByColor) and index-color (ByAci) assignments count as
                        // explicit. ByLayer and ByBlock colors are not counted.
                        if (entity.Color.ColorMethod == ColorMethod.ByColor ||
                            entity.Color.ColorMethod == ColorMethod.ByAci)
                            explicitColorCount++;

                        // Only BlockReferences found directly in ModelSpace are counted, so a
                        // block inserted only inside another block or only in paper space is
                        // reported as unreferenced.
                        if (entity is BlockReference bref)
                            blockRefCounts[bref.Name] = blockRefCounts.TryGetValue(bref.Name, out var bc) ? bc + 1 : 1;
                    }
                    catch (Exception ex) { McpLogger.Info($"Entity skipped in health audit: {ex.Message}"); }
                }

                // All layer table records are listed, including layer 0 and layers from xrefs.
                var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                var allLayerNames = layerTable.Cast<ObjectId>()
                    .Select(id => tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord)
                    .Where(l => l != null)
                    .Select(l => l!.Name)
                    .ToList();
                // A layer is unused when no ModelSpace entity sits on it. Layer 0 is always left
                // out of this list, even when it is empty.
                var unusedLayers = allLayerNames
                    .Where(name => !name.Equals("0", StringComparison.OrdinalIgnoreCase) && !layerCounts.ContainsKey(name))
                    .OrderBy(n => n)
                    .ToList();

                // Anonymous blocks, layouts and xref-based blocks are left out, so only local
                // named definitions can be reported as unreferenced.
                var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var userBlockNames = blockTable.Cast<ObjectId>()
                    .Select(id => tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord)
                    .Where(b => b != null && !b.IsAnonymous && !b.IsLayout && !b.IsFromExternalReference)
                    .Select(b => b!.Name)
                    .ToList();
                // Both lists are sorted by name with the default string order.
                var unusedBlocks = userBlockNames
                    .Where(name => !blockRefCounts.ContainsKey(name))
                    .OrderBy(n => n)
                    .ToList();

                // Picks "y" or "ies" from the count, e.g. 1 gives "1 entity" and 3 gives "3
                // entities".
                var summary = $"{unusedLayers.Count} unused layer(s), {unusedBlocks.Count} unreferenced block(s), " +
                              $"{layer0Count} entit{(layer0Count == 1 ? "y" : "ies")} on layer 0, " +
                              $"{explicitColorCount} entit{(explicitColorCount == 1 ? "y" : "ies")} with an explicit (non-ByLayer) color.";

                // unused_layer_count can never exceed layer_count_total minus one, because layer 0
                // is never listed as unused.
                return new
                {
                    layer_count_total = allLayerNames.Count,
                    unused_layer_count = unusedLayers.Count,
                    unused_layers = unusedLayers,
                    user_block_count_total = userBlockNames.Count,
                    unreferenced_block_count = unusedBlocks.Count,
                    unreferenced_blocks = unusedBlocks,
                    entities_on_layer_0 = layer0Count,
                    entities_with_explicit_color = explicitColorCount,
                    summary
                };
            }
        }

        /// <summary>
        /// Sets the editor's implied selection either from explicit handles or from a filtered
        /// ModelSpace scan, and collects non-fatal problems as warnings. With handles given, the
        /// filters and limit are not applied.
        /// </summary>
        public static object SelectEntities(string[] handles = null, string layer = "", string type = "",
                                             string blockName = "", string textContains = "", int limit = 1000)
        {
            // Same guard as the other queries. The selection is applied while the document is
            // still locked.
            var doc = ActiveDoc;
            if (doc == null)
                return new { error = "No drawing is open in AutoCAD." };

            var db = doc.Database;
            var ids = new List<ObjectId>();
            var warnings = new List<string>();

            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // A non-empty handles array takes precedence, and the filter arguments are
                // ignored.
                if (handles != null && handles.Length > 0)
                {
                    foreach (var raw in handles)
                    {
                        // Null or blank entries are trimmed and skipped without a warning.
                        var h = raw?.Trim() ?? "";
                        if (string.IsNullOrEmpty(h)) continue;
                        // A handle that is not plain hex is reported in warnings and skipped, so
                        // the remaining handles are still selected.
                        if (!long.TryParse(h, NumberStyles.HexNumber, null, out long hv))
                        {
                            warnings.Add($"Ignored invalid handle: '{h}'");
                            continue;
                        }
                        // Handles are resolved to ids without opening the objects, so an id is
                        // added without any check that it is a graphic entity.
                        var id = db.GetObjectId(false, new Handle(hv), 0);
                        if (id.IsNull)
                        {
                            warnings.Add($"Entity not found: '{h}'");
                            continue;
                        }
                        // There is no limit on this path: every resolvable handle is kept.
                        ids.Add(id);
                    }
                }
                else
                {
                    // Without handles the filters work as in CountEntities, except that a
                    // blockName makes non-block entities fail the pattern test.
                    var modelSpace = GetModelSpace(db, tr);
                    foreach (ObjectId id in modelSpace)
                    {
                        // Checked before opening the next entity, so at most limit ids are
                        // gathered.
                        if (ids.Count >= limit) break;
                        try
                        {
                            var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (entity == null) continue;

                            if (!string.IsNullOrEmpty(layer) && !entity.Layer.Equals(layer, StringComparison.OrdinalIgnoreCase)) continue;
                            if (!string.IsNullOrEmpty(type) && !entity.GetType().Name.Equals(type, StringComparison.OrdinalIgnoreCase)) continue;
                            if (!string.IsNullOrEmpty(blockName))
                            {
                                if (!(entity is BlockReference bref) || !bref.Name.Equals(blockName, StringComparison.OrdinalIgnoreCase))
                                    continue;
                            }
                            if (!string.IsNullOrEmpty(textContains) && !EntityContainsText(entity, textContains, tr))
                                continue;

                            ids.Add(id);
                        }
                        catch (Exception ex) { McpLogger.Info($"Entity skipped in selection: {ex.Message}"); }
                    }
                    // The warning is added whenever the count reaches limit, including when
                    // exactly limit entities matched and nothing was left out.
                    if (ids.Count >= limit)
                        warnings.Add($"Reached the limit of {limit} entities. Use narrower filters to select more.");
                }

                // Nothing matched: the current selection is left unchanged and a zero count with
                // any warnings is returned.
                if (ids.Count == 0)
                    return new { count = 0, warnings, message = "No entities matched the given criteria." };

                try
                {
                    // Replaces the editor's current implied (pickfirst) selection with these ids.
                    doc.Editor.SetImpliedSelection(ids.ToArray());
                }
                catch (Exception ex)
                {
                    return new { error = "Could not apply selection: " + ex.Message };
                }

                // count is the number of ids passed to the selection. Warnings are returned even
                // on success.
                return new
                {
                    count = ids.Count,
                    warnings,
                    message = $"{ids.Count} entity/entities selected in AutoCAD."
                };
            }
        }

        /// <summary>
        /// Empties the editor's implied selection. It neither locks the document nor opens a
        /// transaction.
        /// </summary>
        public static object ClearSelection()
        {
            var doc = ActiveDoc;
            if (doc == null)
                return new { error = "No drawing is open in AutoCAD." };
            try
            {
                // Passing an empty id array clears the implied selection.
                doc.Editor.SetImpliedSelection(Array.Empty<ObjectId>());
                return new { message = "Selection cleared." };
            }
            catch (Exception ex)
            {
                return new { error = "Could not clear selection: " + ex.Message };
            }
        }

        /// <summary>
        /// Hace zoom en AutoCAD al área combinada de las entidades del ModelSpace que cumplen
        /// los filtros y, opcionalmente, las deja seleccionadas. Sin handles ni filtros hace
        /// zoom a la extensión completa del dibujo y limpia la selección.
        /// </summary>
        /// <param name="handles">
        ///   Handles hex explícitos de entidades a incluir. Si no es null y tiene al menos un
        ///   elemento, los demás filtros (layer, type, block_name, text_contains) NO aplican: se
        ///   resuelve exactamente la lista que se pase. Entradas vacías/null se ignoran; handles
        ///   inválidos o inexistentes se reportan en `warnings` y se saltean.
        /// </param>
        /// <param name="layer">Si no está vacío, sólo incluye entidades de esta capa.</param>
        /// <param name="type">Si no está vacío, sólo incluye entidades del tipo CLR indicado.</param>
        /// <param name="blockName">Si no está vacío, sólo incluye BlockReference de este bloque.</param>
        /// <param name="textContains">Si no está vacío, sólo incluye textos, MText o bloques con atributos que contengan este texto.</param>
        /// <param name="limit">Máximo de entidades consideradas; alcanzarlo da un aviso en `warnings`.</param>
        /// <param name="paddingFactor">
        ///   Margen de aire alrededor del contorno de la selección, como fracción de su ancho y
        ///   alto (0.1 = 10% por lado). Evita que la selección quede pegada a los bordes.
        ///   0 = ajuste exacto.
        /// </param>
        /// <param name="highlight">Si es true, deja seleccionadas las entidades encontradas.</param>
        /// <returns>
        ///   { ok, selected, zoomed_to: { min: {x,y}, max: {x,y} }, warnings } — `zoomed_to` son
        ///   coordenadas de dibujo (unidades del dibujo), ya con el margen de aire aplicado.
        /// </returns>
        public static object ZoomToEntities(string[] handles = null, string layer = "", string type = "",
                                             string blockName = "", string textContains = "",
                                             int limit = 1000, double paddingFactor = 0.1, bool highlight = true)
        {
            // Same guard as the other queries. The whole operation, from resolving ids to changing
            // the view, runs under one lock.
            var doc = ActiveDoc;
            if (doc == null)
                return new { error = "No drawing is open in AutoCAD." };

            var db = doc.Database;
            using (var _ = doc.LockDocument())
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // Explicit handles take precedence over the filters, as in SelectEntities.
                var hasExplicitHandles = handles != null && handles.Length > 0;
                // Any non-empty filter string counts as filtering. With no handles and no filters
                // the whole-drawing branch below runs.
                var hasFilters = !string.IsNullOrEmpty(layer) || !string.IsNullOrEmpty(type) ||
                                 !string.IsNullOrEmpty(blockName) || !string.IsNullOrEmpty(textContains);

                List<ObjectId> ids;
                var warnings = new List<string>();
                Extents3d target;
                int selectedCount;

                // The whole-drawing branch uses the database's Extmin and Extmax as they are.
                // paddingFactor is not applied here and selected reports 0.
                if (!hasExplicitHandles && !hasFilters)
                {
                    // Whole drawing: use the database extents instead of resolving every
                    // ModelSpace entity into an id, which is costly on very large drawings.
                    target = new Extents3d(db.Extmin, db.Extmax);
                    ids = null;
                    selectedCount = 0;

                    // With highlight on, the current selection is cleared. A failure there is only
                    // logged, because the zoom can still go ahead.
                    if (highlight)
                    {
                        try { doc.Editor.SetImpliedSelection(Array.Empty<ObjectId>()); }
                        catch (Exception ex) { McpLogger.Info($"Could not clear selection before whole-drawing zoom: {ex.Message}"); }
                    }
                }
                else
                {
                    // Warnings from resolving the ids (invalid or missing handles, limit reached)
                    // are added to the shared list.
                    ids = ResolveTargetIds(db, tr, handles, layer, type, blockName, textContains, limit, warnings);
                    // Nothing resolved: the view and the selection are left unchanged.
                    if (ids.Count == 0)
                        return new { ok = false, count = 0, warnings, message = "No entities matched the given criteria." };

                    // ZOOM can only handle an axis-aligned rectangle: take the union of the
                    // geometric extents of every matched entity
                    var first = true;
                    // combined only holds a real value once the first measurable entity is seen,
                    // which the first flag tracks.
                    var combined = default(Extents3d);
                    // Each id is opened again here, because ResolveTargetIds returns ids, not
                    // entities.
                    foreach (var id in ids)
                    {
                        try
                        {
                            // An explicit handle may resolve to a non-entity object, and the as
                            // cast drops it here.
                            var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (entity == null) continue;
                            // GeometricExtents can throw for entities without measurable bounds,
                            // which is why the catch below turns that into a warning.
                            var ext = entity.GeometricExtents;
                            // The first box is taken as it is; every later one is merged with
                            // AddExtents. E.g. boxes (0,0)-(10,5) and (20,-3)-(25,2) give
                            // (0,-3)-(25,5).
                            if (first) { combined = ext; first = false; }
                            else combined.AddExtents(ext);
                        }
                        catch (Exception ex)
                        {
                            McpLogger.Info($"Entity skipped in zoom extents: {ex.Message}");
                            // The failure is both logged and returned in warnings, so the caller
                            // knows the zoom box may leave that entity out.
                            warnings.Add($"Could not measure extents for one entity ({ex.Message}).");
                        }
                    }

                    // first is still true when no entity produced extents, so there is no box to
                    // zoom to.
                    if (first)
                        return new { ok = false, count = 0, warnings, message = "None of the matched entities have measurable geometry." };

                    // The margin is added only on this path. E.g. a box 100 wide and 50 high with
                    // 0.1 grows by 10 and 5 on each side.
                    target = PadExtents(combined, paddingFactor);
                    // selected counts every resolved id, including any whose extents could not be
                    // measured.
                    selectedCount = ids.Count;

                    if (highlight)
                    {
                        // The selection failing is only a warning, so the zoom still happens.
                        try { doc.Editor.SetImpliedSelection(ids.ToArray()); }
                        catch (Exception ex) { warnings.Add("Could not highlight entities: " + ex.Message); }
                    }
                }

                try
                {
                    // The view change comes after the selection, so a zoom failure returns an
                    // error even though the selection may already be changed.
                    ZoomToExtents(doc.Editor, target);
                }
                catch (Exception ex)
                {
                    return new { error = "Could not zoom: " + ex.Message };
                }

                // zoomed_to reports the box actually used, after padding, rounded to 4 decimals.
                return new
                {
                    ok = true,
                    selected = selectedCount,
                    zoomed_to = new
                    {
                        min = new { x = Round(target.MinPoint.X, 4), y = Round(target.MinPoint.Y, 4) },
                        max = new { x = Round(target.MaxPoint.X, 4), y = Round(target.MaxPoint.Y, 4) }
                    },
                    warnings
                };
            }
        }

        /// <summary>
        /// Ajusta la vista actual para que muestre el rectángulo <paramref name="ext"/>,
        /// centrándola en él y usando su ancho y alto como tamaño de vista.
        /// </summary>
        private static void ZoomToExtents(Editor ed, Extents3d ext)
        {
            // GetCurrentView returns a ViewTableRecord, which is changed and then applied back;
            // the using disposes it afterwards.
            using (var view = ed.GetCurrentView())
            {
                // Width and height come straight from the box, and Z is ignored. E.g.
                // (-10,-5)-(110,55) gives 120 by 60.
                var w = ext.MaxPoint.X - ext.MinPoint.X;
                var h = ext.MaxPoint.Y - ext.MinPoint.Y;
                view.Width = w;
                view.Height = h;
                // The centre is the box's midpoint, e.g. (-10 + 60, -5 + 30) = (50, 25) for the
                // box above.
                view.CenterPoint = new Point2d(ext.MinPoint.X + w / 2.0, ext.MinPoint.Y + h / 2.0);
                // The edited record has no effect until it is passed back to the editor here.
                ed.SetCurrentView(view);
            }
        }

        /// <summary>Expande <paramref name="ext"/> por <paramref name="paddingFactor"/> en cada eje.</summary>
        private static Extents3d PadExtents(Extents3d ext, double paddingFactor)
        {
            // A margin of zero or less returns the box unchanged, so a zero-size box stays
            // zero-size in that case.
            if (paddingFactor <= 0) return ext;
            // The margin is a fraction of each side's length and is added to both ends. E.g. width
            // 100 with 0.1 pads 10 on the left and 10 on the right.
            var padX = (ext.MaxPoint.X - ext.MinPoint.X) * paddingFactor;
            var padY = (ext.MaxPoint.Y - ext.MinPoint.Y) * paddingFactor;
            // degenerate single-point/line extents would otherwise yield a zero-width zoom target
            if (padX <= 0) padX = Math.Max(Math.Abs(ext.MinPoint.X), 1.0) * 0.1;
            // When an axis has zero size, the pad is 10% of the larger of the distance of MinPoint
            // from zero and 1, whatever paddingFactor is. E.g. a point at x=250 gets 25, and one at
            // x=0 gets 0.1.
            if (padY <= 0) padY = Math.Max(Math.Abs(ext.MinPoint.Y), 1.0) * 0.1;
            // Z is kept from the original box, because only X and Y matter for the 2D view.
            return new Extents3d(
                new Point3d(ext.MinPoint.X - padX, ext.MinPoint.Y - padY, ext.MinPoint.Z),
                new Point3d(ext.MaxPoint.X + padX, ext.MaxPoint.Y + padY, ext.MaxPoint.Z));
        }

        /// <summary>
        /// Resuelve la lista final de entidades a seleccionar — handles explícitos si se pasó
        /// una lista, o una exploración de ModelSpace aplicando los mismos filtros que
        /// <see cref="SelectEntities"/> si no. Problemas menores (handle inválido, límite
        /// alcanzado) se acumulan en <paramref name="warnings"/> en vez de fallar la operación.
        /// </summary>
        static List<ObjectId> ResolveTargetIds(Database db, Transaction tr, string[] handles,
            string layer, string type, string blockName, string textContains, int limit, List<string> warnings)
        {
            // Holds the same selection rules as SelectEntities; the two must be changed together
            // to stay in step.
            var ids = new List<ObjectId>();
            // A non-empty handles array is resolved as given, and the filters and limit do not
            // apply.
            if (handles != null && handles.Length > 0)
            {
                foreach (var raw in handles)
                {
                    // Blank or null entries are trimmed and skipped without a warning.
                    var h = raw?.Trim() ?? "";
                    if (string.IsNullOrEmpty(h)) continue;
                    // Invalid hex adds a warning and the next handle is tried.
                    if (!long.TryParse(h, NumberStyles.HexNumber, null, out long hv))
                    {
                        warnings.Add($"Ignored invalid handle: '{h}'");
                        continue;
                    }
                    // As in SelectEntities, nothing checks here that the id is a graphic entity;
                    // ZoomToEntities drops non-entities when it opens them.
                    var id = db.GetObjectId(false, new Handle(hv), 0);
                    if (id.IsNull)
                    {
                        warnings.Add($"Entity not found: '{h}'");
                        continue;
                    }
                    ids.Add(id);
                }
                // The handle path returns early, so it never gets the limit warning.
                return ids;
            }

            // Without handles, ModelSpace is scanned with the same filters as SelectEntities.
            var modelSpace = GetModelSpace(db, tr);
            foreach (ObjectId id in modelSpace)
            {
                // Checked before opening the next entity, so the list never holds more than limit
                // ids.
                if (ids.Count >= limit) break;
                try
                {
                    var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (entity == null) continue;

                    if (!string.IsNullOrEmpty(layer) && !entity.Layer.Equals(layer, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.IsNullOrEmpty(type) && !entity.GetType().Name.Equals(type, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.IsNullOrEmpty(blockName))
                    {
                        // A non-empty blockName keeps only BlockReferences with that name.
                        if (!(entity is BlockReference bref) || !bref.Name.Equals(blockName, StringComparison.OrdinalIgnoreCase))
                            continue;
                    }
                    // The text search runs last, on entities that already passed the other
                    // filters.
                    if (!string.IsNullOrEmpty(textContains) && !EntityContainsText(entity, textContains, tr))
                        continue;

                    ids.Add(id);
                }
                catch (Exception ex) { McpLogger.Info($"Entity skipped in target resolution: {ex.Message}"); }
            }

            // Reaching exactly limit also adds the warning, even if no further entity would have
            // matched.
            if (ids.Count >= limit)
                warnings.Add($"Reached the limit of {limit} entities. Use narrower filters to include more.");
            return ids;
        }

        /// <summary>
        /// Lista de elementos del dibujo para comparación:
        /// [{ handle, kind, number, name, layer, point, extents, area_m2, attributes }].
        /// Incluye bloques insertados (con `point` = BlockReference.Position) y polilíneas
        /// cerradas (con `point` = centro de su rectángulo envolvente). Sólo lectura del
        /// dibujo — no modifica nada.
        /// </summary>
        public static object GetElementsForComparison(string layers = "", string blockNames = "", string types = "")
        {
            // Same guard as the other queries. The result holds only block inserts and closed
            // polylines.
            var doc = ActiveDoc;
            if (doc == null)
                return new { error = "No drawing is open in AutoCAD." };

            var db = doc.Database;
            using (var lockDoc = doc.LockDocument())
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // Each filter is a comma-separated list, trimmed, with empty parts dropped, e.g.
                // "Walls, Doors,," gives {Walls, Doors}. Matching ignores case.
                var layerFilter = layers.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                var blockFilter = blockNames.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                var typeFilter = types.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Only ModelSpace is scanned, with no paging or limit.
                var modelSpace = GetModelSpace(db, tr);
                var elements = new List<object>();

                foreach (ObjectId id in modelSpace)
                {
                    try
                    {
                        // Objects that are not entities are skipped before any filter.
                        var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity == null) continue;

                        // An empty filter set means no filtering on that field.
                        if (layerFilter.Count > 0 && !layerFilter.Contains(entity.Layer)) continue;
                        // The type filter runs before the switch, so naming any type other than
                        // BlockReference or Polyline leaves the result empty.
                        if (typeFilter.Count > 0 && !typeFilter.Contains(entity.GetType().Name)) continue;

                        // Only the two cases below add an element; every other entity, including
                        // open polylines, falls through and is left out.
                        switch (entity)
                        {
                            case BlockReference bref:
                            {
                                // continue inside the switch moves on to the next entity in the
                                // foreach.
                                if (blockFilter.Count > 0 && !blockFilter.Contains(bref.Name)) continue;

                                // This dictionary uses the default case-sensitive comparer, so the
                                // tag lookups below must match the stored case exactly.
                                var attrs = new Dictionary<string, string>();
                                foreach (ObjectId attrId in bref.AttributeCollection)
                                {
                                    try
                                    {
                                        // Each attribute read is guarded; a failing attribute is
                                        // left out without logging.
                                        if (tr.GetObject(attrId, OpenMode.ForRead) is AttributeReference aRef)
                                            attrs[aRef.Tag] = aRef.TextString;
                                    }
                                    catch { }
                                }

                                // number uses the first non-blank of NUMBER, NUMERO and MARK, and
                                // "" when none has a value. GetAttributeOrNull treats whitespace
                                // as missing, so the chain moves on.
                                var number = GetAttributeOrNull(attrs, "NUMBER") ?? GetAttributeOrNull(attrs, "NUMERO")
                                          ?? GetAttributeOrNull(attrs, "MARK") ?? "";
                                // name falls back through NAME and NOMBRE to the block's own name,
                                // so it is never null.
                                var name = GetAttributeOrNull(attrs, "NAME") ?? GetAttributeOrNull(attrs, "NOMBRE") ?? bref.Name;

                                // kind is the block name, so inserts of different blocks can be
                                // told apart. point is the insertion point rounded to 4 decimals.
                                elements.Add(new
                                {
                                    handle = bref.Handle.ToString(),
                                    kind = bref.Name,
                                    number = number,
                                    name = name,
                                    layer = entity.Layer,
                                    point = new { x = Round(bref.Position.X, 4), y = Round(bref.Position.Y, 4) },
                                    extents = (object)null,
                                    area_m2 = (double?)null,
                                    attributes = attrs
                                });
                                break;
                            }
                            // Only closed lightweight polylines match. Open ones and Polyline3d
                            // entities fall through the switch and are skipped.
                            case Polyline pl when pl.Closed:
                            {
                                // A block-name filter excludes every polyline, since only blocks
                                // can match it.
                                if (blockFilter.Count > 0) continue;

                                // The point is the centre of the axis-aligned bounding box, which
                                // need not lie inside the shape.
                                var ext = pl.GeometricExtents;
                                // area_m2 divides the polyline area by 1e6, e.g. 2,500,000 square
                                // units gives 2.5; this equals square metres when the drawing unit
                                // is the millimetre.
                                elements.Add(new
                                {
                                    handle = pl.Handle.ToString(),
                                    kind = "ClosedPolyline",
                                    number = "",
                                    name = "",
                                    layer = entity.Layer,
                                    point = new
                                    {
                                        x = Round((ext.MinPoint.X + ext.MaxPoint.X) / 2.0, 4),
                                        y = Round((ext.MinPoint.Y + ext.MaxPoint.Y) / 2.0, 4)
                                    },
                                    extents = new
                                    {
                                        min = new { x = Round(ext.MinPoint.X, 4), y = Round(ext.MinPoint.Y, 4) },
                                        max = new { x = Round(ext.MaxPoint.X, 4), y = Round(ext.MaxPoint.Y, 4) }
                                    },
                                    area_m2 = Round(pl.Area / 1e6, 6),
                                    attributes = new Dictionary<string, string>()
                                });
                                break;
                            }
                        }
                    }
                    catch (Exception ex) { McpLogger.Info($"Entity skipped in comparison: {ex.Message}"); }
                }

                // units reports the drawing's Insunits, so the caller can check the unit assumed
                // for area_m2.
                return new
                {
                    source = "autocad",
                    units = db.Insunits.ToString(),
                    drawing = Path.GetFileNameWithoutExtension(doc.Name),
                    count = elements.Count,
                    elements
                };
            }
        }

        /// <summary>
        /// Opens the block table and then the ModelSpace record, both ForRead, through the caller's
        /// transaction.
        /// </summary>
        private static BlockTableRecord GetModelSpace(Database db, Transaction tr)
        {
            var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // BlockTableRecord.ModelSpace is the ModelSpace key in the block table, so the lookup
            // never depends on a localized name.
            return (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        }

        /// <summary>
        /// Counts named blocks the same way GetBlocks lists them: anonymous and layout blocks are
        /// left out, xref blocks are kept.
        /// </summary>
        static int CountUserBlocks(Database db, Transaction tr)
        {
            var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            return blockTable.Cast<ObjectId>()
                .Select(id => tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord)
                .Where(b => b != null && !b.IsAnonymous && !b.IsLayout)
                .Count();
        }

        /// <summary>
        /// Builds one entity's JSON object as a dictionary: common keys first, then keys for its
        /// type. GetEntities reads the "handle" key back to build its cursor.
        /// </summary>
        static object BuildEntityInfo(Entity entity, Transaction tr, bool includeVertices = false)
        {
            // color is the raw ACI ColorIndex, and linetype is the entity's own linetype name,
            // which may be a ByLayer or ByBlock setting rather than a resolved name.
            var info = new Dictionary<string, object>(8)
            {
                ["handle"] = entity.Handle.ToString(),
                ["type"] = entity.GetType().Name,
                ["layer"] = entity.Layer,
                ["color"] = entity.Color.ColorIndex,
                ["linetype"] = entity.Linetype
            };

            // Each entity matches at most one case. Types not listed keep only the five common
            // keys.
            switch (entity)
            {
                case DBText txt:
                    info["text"] = txt.TextString;
                    info["height"] = Round(txt.Height, 4);
                    info["position"] = Pt(txt.Position);
                    // Rotation is stored in radians and reported in degrees with 2 decimals, e.g.
                    // 1.5708 gives 90.0.
                    info["rotation"] = Round(txt.Rotation * 180.0 / Math.PI, 2);
                    break;

                case MText mtxt:
                    // MText uses its Text property, so the reported text and the text search both
                    // work on the same string.
                    info["text"] = mtxt.Text;
                    info["height"] = Round(mtxt.TextHeight, 4);
                    info["position"] = Pt(mtxt.Location);
                    info["width"] = Round(mtxt.Width, 4);
                    break;

                case Line ln:
                    info["start"] = Pt(ln.StartPoint);
                    info["end"] = Pt(ln.EndPoint);
                    // Length is rounded to 4 decimals like the coordinates.
                    info["length"] = Round(ln.Length, 4);
                    break;

                case Circle cir:
                    info["center"] = Pt(cir.Center);
                    info["radius"] = Round(cir.Radius, 4);
                    info["area"] = Round(cir.Area, 4);
                    break;

                case Arc arc:
                    info["center"] = Pt(arc.Center);
                    info["radius"] = Round(arc.Radius, 4);
                    // Arc angles are converted from radians to degrees, e.g. pi gives 180.0.
                    info["start_angle"] = Round(arc.StartAngle * 180.0 / Math.PI, 2);
                    info["end_angle"] = Round(arc.EndAngle * 180.0 / Math.PI, 2);
                    info["length"] = Round(arc.Length, 4);
                    break;

                case Polyline pl:
                    info["vertex_count"] = pl.NumberOfVertices;
                    info["length"] = Round(pl.Length, 4);
                    info["is_closed"] = pl.Closed;
                    // Open polylines report area 0.0 rather than the area AutoCAD would compute
                    // for them.
                    info["area"] = pl.Closed ? Round(pl.Area, 4) : 0.0;
                    // Vertex coordinates are only added on request; GetPoint3dAt gives each vertex
                    // as a 3D point, and bulges are not reported.
                    if (includeVertices)
                    {
                        var vertices = new List<object>(pl.NumberOfVertices);
                        for (var vi = 0; vi < pl.NumberOfVertices; vi++)
                            vertices.Add(Pt(pl.GetPoint3dAt(vi)));
                        info["vertices"] = vertices;
                    }
                    break;

                case Polyline3d pl3d:
                    // Polyline3d vertices are separate objects, so they are counted by opening
                    // each one, and only PolylineVertex3d objects are counted.
                    var vcount = 0;
                    // The list exists only when vertices were asked for, and the ?. below adds
                    // nothing when it is null.
                    List<object> vertices3d = includeVertices ? new List<object>() : null;
                    foreach (ObjectId vId in pl3d)
                    {
                        if (tr.GetObject(vId, OpenMode.ForRead) is PolylineVertex3d v)
                        {
                            vcount++;
                            vertices3d?.Add(Pt(v.Position));
                        }
                    }
                    info["vertex_count"] = vcount;
                    info["is_closed"] = pl3d.Closed;
                    if (includeVertices && vertices3d != null)
                        info["vertices"] = vertices3d;
                    break;

                case BlockReference bref:
                    info["block_name"] = bref.Name;
                    info["position"] = Pt(bref.Position);
                    // Rotation in degrees with 2 decimals; scale reports only the X and Y factors.
                    info["rotation"] = Round(bref.Rotation * 180 / Math.PI, 2);
                    info["scale"] = new { x = Round(bref.ScaleFactors.X, 4), y = Round(bref.ScaleFactors.Y, 4) };
                    // The attributes key appears only when the insert has attributes, so its
                    // absence means none.
                    if (bref.AttributeCollection.Count > 0)
                    {
                        // Case-sensitive tag keys; repeated tags keep the value read last, and
                        // unreadable attributes are skipped without logging.
                        var attrs = new Dictionary<string, string>();
                        foreach (ObjectId attrId in bref.AttributeCollection)
                        {
                            try
                            {
                                if (tr.GetObject(attrId, OpenMode.ForRead) is AttributeReference attr)
                                    attrs[attr.Tag] = attr.TextString;
                            }
                            catch { }
                        }
                        info["attributes"] = attrs;
                    }
                    break;

                case Dimension dim:
                    info["measurement"] = Round(dim.Measurement, 4);
                    // DimensionText is returned as stored on the dimension, while measurement
                    // gives the measured value.
                    info["text"] = dim.DimensionText;
                    break;

                case Hatch hatch:
                    // Hatch area is rounded to 4 decimals like the other areas.
                    info["pattern_name"] = hatch.PatternName;
                    info["area"] = Round(hatch.Area, 4);
                    info["associative"] = hatch.Associative;
                    break;
            }

            // The dictionary serializes as a JSON object whose keys depend on the entity type.
            return info;
        }

        /// <summary>
        /// Only DBText, MText and block references with attributes can match; every other entity
        /// returns false. Callers only call this with a non-empty search text.
        /// </summary>
        static bool EntityContainsText(Entity entity, string searchText, Transaction tr)
        {
            // The search ignores case with ordinal rules, so "door" finds "DOOR-01".
            var cmp = StringComparison.OrdinalIgnoreCase;
            switch (entity)
            {
                case DBText txt: 
                    return txt.TextString.IndexOf(searchText, cmp) >= 0;
                case MText mtxt: 
                    return mtxt.Text.IndexOf(searchText, cmp) >= 0;
                case BlockReference bref: 
                    // For a block, only its attribute values are searched, not the block name.
                    return BlockAttributesContainText(bref, searchText, tr, cmp);
                default: 
                    return false;
            }
        }

        /// <summary>
        /// Returns true on the first attribute whose value contains the text, so later attributes
        /// are not opened.
        /// </summary>
        static bool BlockAttributesContainText(BlockReference bref, string searchText, Transaction tr, StringComparison cmp)
        {
            foreach (ObjectId attrId in bref.AttributeCollection)
            {
                try
                {
                    // Exceptions while reading one attribute are swallowed and the next one is
                    // tried.
                    if (tr.GetObject(attrId, OpenMode.ForRead) is AttributeReference attr)
                        if (attr.TextString.IndexOf(searchText, cmp) >= 0)
                            return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Math.Round with its default midpoint rule, which rounds halves to the nearest even
        /// digit; 4 decimals unless a caller passes another count.
        /// </summary>
        static double Round(double v, int d = 4) => Math.Round(v, d);

        /// <summary>
        /// A point becomes {x, y, z}, each rounded to 4 decimals.
        /// </summary>
        static object Pt(Point3d p) => new { x = Round(p.X), y = Round(p.Y), z = Round(p.Z) };

        // Returns the attribute value for the given tag, or null when the tag is missing or blank.
        internal static string GetAttributeOrNull(Dictionary<string, string> attributes, string tag)
        {
            // Whitespace-only values count as missing, so callers can chain ?? through fallback
            // tags.
            return attributes.TryGetValue(tag, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;
        }
    }
}
