using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using StringTables;

namespace AcadRibbon
{
    /// <summary>
    /// Resuelve el enunciado de layout solicitado a los espacios y entidades del dibujo.
    /// </summary>
    internal static class LayoutResolver
    {
        #region Estado activo

        /// <summary>
        /// Layout solicitado para esta operación.
        /// [ThreadStatic] — cada hilo tiene su propio valor independiente.
        /// Sin enunciado: Model Space.
        /// </summary>
        [ThreadStatic]
        private static string? requestedLayout;
        
        /// <summary>
        /// Blank or whitespace names are stored as null so they fall back to the default. Other
        /// names are trimmed, so " Layout1 " matches "Layout1". Being ThreadStatic, each thread
        /// starts at null and sees only its own value.
        /// </summary>
        public static void SetRequested(string? layoutName)
        
            => requestedLayout = string.IsNullOrWhiteSpace(layoutName) ? null : layoutName!.Trim();

        /// <summary>
        /// The value stays on the thread between calls. Reset it after each request so the next
        /// request on the same thread does not inherit it.
        /// </summary>
        public static void ResetRequested() => requestedLayout = null;

        /// <summary>
        /// Enunciado solicitado; por defecto el Model Space.
        /// </summary>
        public static string Requested => requestedLayout ?? StringTable.GetString717();

        /// <summary>El enunciado es el Model Space de AutoCAD.</summary>
        public static bool IsModel
        
            => Requested.Equals(StringTable.GetString717(), StringComparison.OrdinalIgnoreCase);

        /// <summary>El enunciado es "todos".</summary>
        public static bool IsAll
            => Requested.Equals(StringTable.GetString718(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Resuelve el enunciado a una lista de ObjectIds de BlockTableRecord.
        /// Lanza InvalidOperationException si no existe.
        /// </summary>
        public static List<ObjectId> 
            SelectedLayoutIds(Database database, Transaction transaction)
        {
            var blockTable = (BlockTable)transaction.GetObject(
                database.BlockTableId, OpenMode.ForRead);

            // Read once so every comparison below uses the same value.
            var requested = Requested;

            // When nothing was requested, Requested returns the same string IsModel compares
            // against, so the unset case lands here.
            if (IsModel)
            {
                return new List<ObjectId> { blockTable[BlockTableRecord.ModelSpace] };
            }

            if (IsAll)
            {
                // Model Space comes first, then paper layouts in tab order. The layout with
                // ModelType is filtered out so Model Space is not listed twice.
                var list = new List<ObjectId> { blockTable[BlockTableRecord.ModelSpace] };
                list.AddRange(GetSortedLayouts(database, transaction)
                    .Where(y => !y.ModelType).Select(y => y.BlockTableRecordId));
                return list;
            }

            // Returns whichever space is current, model or paper, without checking which.
            if (requested.Equals(StringTable.GetString719(), StringComparison.OrdinalIgnoreCase))
            {
                return new List<ObjectId> { database.CurrentSpaceId };
            }

            if (requested.Equals(StringTable.GetString720(), StringComparison.OrdinalIgnoreCase))
            {
                // TileMode false means a paper layout is active, so the current space is that
                // layout.
                if (!database.TileMode)
                {
                    return new List<ObjectId> { database.CurrentSpaceId };
                }

                // With Model Space active, this falls back to the paper layout with the lowest
                // TabOrder. A drawing with no paper layouts throws.
                var active = GetSortedLayouts(database, transaction).FirstOrDefault(y => !y.ModelType);
                if (active == null)
                    throw new InvalidOperationException(StringTable.GetString721());
                return new List<ObjectId> { active.BlockTableRecordId };
            }

            // Any other value is treated as a layout name and looked up in the layout dictionary.
            var layoutDict = (DBDictionary)transaction.GetObject(
                database.LayoutDictionaryId, OpenMode.ForRead);

            if (!layoutDict.Contains(requested))
            {
                // The error lists every layout name in tab order, Model included, so the caller
                // can pick a valid one.
                var available = string.Join(StringTable.Text245(), GetSortedLayouts(database, transaction).Select(y => y.LayoutName));
                throw new InvalidOperationException(
                    StringTable.Text255() + requested + StringTable.GetString722() + available);
            }
            var layout = (Layout)transaction.GetObject(
                layoutDict.GetAt(requested), OpenMode.ForRead);

            return new List<ObjectId> { layout.BlockTableRecordId };
        }

        /// <summary>
        /// Devuelve todas las entidades en el enunciado actual.
        /// </summary>
        public static IEnumerable<ObjectId> 
            EnumerateSelectedEntityIds(Database database, Transaction transaction)
        {
            // This is a lazy iterator. An unknown layout name throws on the first MoveNext, not at
            // the call. The transaction must stay open until enumeration ends.
            foreach (var blockId in SelectedLayoutIds(database, transaction))
            {
                var record = (BlockTableRecord)transaction.GetObject(
                    blockId, OpenMode.ForRead);
                // Every id in the record is yielded, with no filtering by entity type.
                foreach (var id in record)
                    yield return id;
            }
        }

        /// <summary>
        /// Devuelve el BlockTableRecord del enunciado como ForWrite.
        /// El llamador es responsable de hacer trans.Commit().
        /// Válido solo para enunciados de un único objetivo (model, current, layout name).
        /// Falla si el enunciado es "todos".
        /// </summary>
        public static BlockTableRecord GetSelectedBlockRecord(Database database, Transaction transaction)
        {
            // Checked first because "all" resolves to several records and only the first would be
            // opened.
            if (IsAll)
            {
                throw new InvalidOperationException(StringTable.GetString723());
            }

            // Every branch other than "all" returns exactly one id, so ids[0] always exists.
            var ids = SelectedLayoutIds(database, transaction);
            return (BlockTableRecord)transaction.GetObject(
                ids[0], OpenMode.ForWrite);
        }
        
        /// <summary>
        /// Devuelve los ObjectIds del Model Space y de todos los layouts de papel.
        /// </summary>
        public static List<ObjectId> 
            GetAllLayoutIds(Database database, Transaction transaction)
        {
            // Same list as the "all" branch of SelectedLayoutIds, but it ignores the requested
            // value.
            var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            var list = new List<ObjectId> { blockTable[BlockTableRecord.ModelSpace] };
            list.AddRange(GetSortedLayouts(database, transaction)
                .Where(y => !y.ModelType).Select(y => y.BlockTableRecordId));
            return list;
        }

        /// <summary>
        /// Devuelve todas las entidades de todos los layouts, incluido el Model Space.
        /// </summary>
        public static IEnumerable<ObjectId> 
            EnumerateAllEntityIds(Database database, Transaction transaction)
        {
            // Lazy like EnumerateSelectedEntityIds, so the transaction must outlive the
            // enumeration.
            foreach (var blockId in GetAllLayoutIds(database, transaction))
            {
                var record = (BlockTableRecord)transaction.GetObject(
                    blockId, OpenMode.ForRead);

                foreach (var id in record)
                    yield return id;
            }
        }

        #endregion

        #region Helpers internos

        /// <summary>
        /// Devuelve todos los Layouts del documento, ordenados por TabOrder.
        /// </summary>
        public static List<Layout> 
            GetSortedLayouts(Database database, Transaction transaction)
        {
            var layoutDictionary = (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
            var result = new List<Layout>();

            foreach (DBDictionaryEntry entry in layoutDictionary)
            {
                // Entries that are not Layout objects are skipped rather than failing the cast.
                var lt = transaction.GetObject(entry.Value, OpenMode.ForRead) as Layout;
                if (lt == null) continue;
                result.Add(lt);
            }

            // OrderBy is stable, so equal TabOrder values keep dictionary order.
            return result.OrderBy(x => x.TabOrder).ToList();
        }

        #endregion

        #region Utilidades públicas

        /// <summary>
        /// Nombre del layout dueño de un BlockTableRecord dado su ObjectId.
        /// Devuelve null si el registro no es un layout.
        /// </summary>
        public static string? GetLayoutName(ObjectId blockRecordId, Transaction transaction)
        {
            // Any failure, such as an invalid or erased id, yields null instead of an exception.
            try
            {
                var br = transaction.GetObject(blockRecordId, OpenMode.ForRead) as BlockTableRecord;
                // Ordinary block definitions are not layouts and give null.
                if (br == null || !br.IsLayout) return null;
                var layout = (Layout)transaction.GetObject(br.LayoutId, OpenMode.ForRead);
                return layout.LayoutName;
            }
            catch { return null; }
        }
        
        /// <summary>
        /// Devuelve un aviso si el enunciado no corresponde al espacio actual; null si no hay aviso.
        /// </summary>
        public static string? GetSelectionError(Database database, Transaction transaction)
        {
            // "All" always warns because it spans several spaces.
            if (IsAll) return StringTable.GetString724();
            // Model never warns, even when a paper layout is current.
            if (IsModel) return null;
            // An unknown layout name throws here; it is not caught.
            var ids = SelectedLayoutIds(database, transaction);
            // For example, requesting a paper layout while Model Space is current produces the
            // warning.
            if (ids[0] == database.CurrentSpaceId) return null;
            return StringTable.Text255() + Requested + StringTable.GetString725();
        }

        #endregion
    }
}
