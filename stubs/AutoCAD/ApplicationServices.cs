// Stands in for AutoCAD's application services (acmgd, accoremgd) here: the documents that the host opens,
// the active one, and the command context, run at once on the calling thread. AutoCAD supplies the real ones.
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
    }

    public delegate Task CommandCallback(object data);

    public sealed class Document
    {
        internal Document(string name)
        {
            Name = name;
            Editor = new Editor();
            Database = new Database();
        }

        public string Name { get; }

        public bool IsReadOnly => false;

        public Editor Editor { get; }

        public Database Database { get; }

        public DocumentLock LockDocument() => new DocumentLock();
    }

    public sealed class DocumentLock : System.IDisposable
    {
        public void Dispose()
        {
        }
    }

    public sealed class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _documents = new List<Document>();

        public Document MdiActiveDocument { get; set; }

        /// <summary>Opens a new drawing of the given name and makes it the active one, as the host's open does.</summary>
        internal Document Add(string templateFileName)
        {
            var document = new Document(templateFileName);
            _documents.Add(document);
            MdiActiveDocument = document;
            return document;
        }

        public IEnumerator GetEnumerator() => _documents.GetEnumerator();

        public Task ExecuteInCommandContextAsync(CommandCallback callback, object data) => callback(data);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static bool IsQuiescent => true;
    }
}
