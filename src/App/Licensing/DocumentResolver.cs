using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using AcadRibbon;
using StringTables;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// Helpers para manejar contextos múltiples de proyectos en paralelo con AutoCAD. Por defecto, el contexto activo es el documento actual en la aplicación de AutoCAD. Sin embargo,
// esta clase permite configurar un contexto específico (por nombre o ruta) para que las herramientas que dependen del documento actual trabajen sobre ese documento, incluso si no es el documento activo visible en la interfaz. Esto es especialmente útil en escenarios con múltiples proyectos de AutoCAD abiertos simultáneamente, donde un modelo de lenguaje (LLM) puede necesitar interactuar con diferentes documentos en paralelo.
namespace App.Licensing
{
    // Conceptos para manejar multiples proyectos en un mismo proceso AutoCAD
    // Document: un plano de AutoCAD abierto. El proceso de AutoCAD puede tener 0, 1 o múltiples documentos abiertos a la vez. Para manejar eso de forma explícita, se puede establecer una referencia al documento que se usará como destino por defecto.
    // Provee un entorno donde las operaciones se asocian a ese documento. Esto es especialmente útil en modelos tipo LLM, donde las herramientas dependientes del contexto del documento (como create_line o list_entities) necesitan saber exactamente en qué plano van a trabajar, sin necesidad de pasar siempre el path o identificador del documento.

    // Cada hilo puede tener su propio Context activo.
    internal static class DocumentResolver
    {
        // [Thread Static] cada hilo de ejecución tiene su propio valor independiente.
        // Esto es crucial en modelos asíncronos donde, múltiples llamadas concurrentes pueden necesitar distintos documentos activos.
        [ThreadStatic]
        private static string? s_requestedDocumentReference;
         // set path - ejemplos de s_referencia_de_documento: "C:\proyectos\plano1.dwg", "plano1.dwg"
        public static void SetRequested(string? reference)
        {
            // Blank or whitespace-only input is stored as null, so Current falls back to the
            // active document. Other input is trimmed so stray spaces do not break the exact-name
            // matches in FindDocument.
            s_requestedDocumentReference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
        }
        // limpiar contexto
        public static void ClearRequested()
        {
            // Null means no explicit target on this thread, and Current then returns Active.
            s_requestedDocumentReference = null;
        }
        // get path: referencia relativa o absoluta al archivo abierto
        public static string? Requested => s_requestedDocumentReference;
        // Context Active: Devuelve el documento activo en la aplicación de AutoCAD
        public static Document? Active => Application.DocumentManager.MdiActiveDocument;
        // Devuelve el documento de la referencia configurada o, si no hay ninguna, el documento activo
        public static Document? Current => s_requestedDocumentReference is null ? Active
            : FindDocument(s_requestedDocumentReference, out bool wasAmbiguous)
                ?? throw new InvalidOperationException(wasAmbiguous
                    ? StringTable.Text246() + s_requestedDocumentReference + StringTable.Text248() + string.Join(StringTable.Text245(), AllDocuments().Select(document => Path.GetFileName(document.Name)))
                    : StringTable.Text246() + s_requestedDocumentReference + StringTable.Text247() + string.Join(StringTable.Text245(), AllDocuments().Select(document => Path.GetFileName(document.Name))));
        // === Base methods ===
        // Lista de documentos de AutoCAD que están abiertos
        public static List<Document> AllDocuments()
        {
            List<Document> documents = [];
            // Copies what is open at call time into a list, so callers can use Count and LINQ on
            // that snapshot.
            foreach (Document document in Application.DocumentManager)
                documents.Add(document);
            return documents;
        }
        // Buscar el documento por su referencia
        // Soporta === nombre del documento actual; nombre del archivo (sin ruta); nombre del archivo (sin extensión); parte del nombre del archivo
        public static Document? FindDocument(string reference, out bool wasAmbiguous)
        {
            // Stays false unless step 4 finds more than one partial match. A null result with
            // false means nothing matched.
            wasAmbiguous = false;
            List<Document> documents = AllDocuments();
            // 1) Exact: nombre completo (incluyendo la ruta)
            Document? resultado = documents.FirstOrDefault(document => document.Name.Equals(reference, StringComparison.OrdinalIgnoreCase))
                // 2) Exact: solo extrae el nombre del documetno (sin ruta)
                ?? documents.FirstOrDefault(document => Path.GetFileName(document.Name).Equals(reference, StringComparison.OrdinalIgnoreCase))
                // 3) Exact: Solo el nombre del archivo sin extensión
                ?? documents.FirstOrDefault(document => Path.GetFileNameWithoutExtension(document.Name).Equals(reference, StringComparison.OrdinalIgnoreCase));
            // Exact matches win over partial ones, checked in order: full path, file name, name
            // without extension. Example: with plano1.dwg and plano10.dwg open, "plano1" resolves
            // at step 3 to plano1.dwg and never reaches the partial search.
            if (resultado is not null)
                return resultado;
            // 4) Se buscan los nombres de archivo que contengan la referencia. Si hay exactamente 1, se retorna; si hay más de 1, se marca como ambiguo (wasAmbiguous) y no se retorna el documento. Con wasAmbiguous se emite un mensaje que orienta a escribir mejor la referencia del archivo
            List<Document> coincidences = documents.Where(
                document => Path.GetFileName(document.Name).IndexOf(reference, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            // The partial search looks only at the file name, case-insensitively, not at folder
            // names. Example: "plano" with plano1.dwg and plano2.dwg open gives two matches, so
            // nothing is returned.
            if (coincidences.Count == 1)
                return coincidences[0];
            // One match was returned above. Here the count is 0 (not found) or more than 1
            // (ambiguous), and callers choose their message from this flag.
            wasAmbiguous = coincidences.Count > 1;
            return null;
        }

        // Busca si el documento está activo
        public static bool IsActiveDocument(Document document)
        {
            Document? activeDocument = Active;
            // Compares by Name, case-insensitively, not by object identity. With no active
            // document this is false.
            return activeDocument is not null && string.Equals(activeDocument.Name, document.Name, StringComparison.OrdinalIgnoreCase);
        }
    }

    // clase para manejar el estado de las referencias de presentación y de documento por defecto
    internal readonly struct DocumentScope
    {
        private readonly string? m_previousLayoutReference;
        private readonly string? m_previousDocumentReference;
        // no se puede crear una instancia directamente
        private DocumentScope(string? previousLayoutReference, string? previousDocumentReference)
        {
            m_previousLayoutReference = previousLayoutReference;
            m_previousDocumentReference = previousDocumentReference;
        }
        // Obtiene las referencias actuales (presentación y documento)
        public static DocumentScope Capture()
        {
            // DocumentResolver.Requested is thread-static, so Restore must run on the same thread
            // as Capture to put back that thread's reference.
            return new(LayoutResolver.Requested, DocumentResolver.Requested);
        }
        // Restaura las referencias capturadas
        public void Restore()
        {
            LayoutResolver.SetRequested(m_previousLayoutReference);
            // A captured null restores the fallback to the active document. Non-null values go
            // through SetRequested's trim again.
            DocumentResolver.SetRequested(m_previousDocumentReference);
        }
        // Resetea - limpia las referencias de presentación y de documento
        public static void Clear()
        {
            LayoutResolver.ResetRequested();
            // Drops both references outright instead of restoring earlier ones, and needs no prior
            // Capture.
            DocumentResolver.ClearRequested();
        }
    }
}
