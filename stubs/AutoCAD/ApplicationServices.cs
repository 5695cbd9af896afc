// Stands in for AutoCAD's application services (acmgd, accoremgd) here: the documents that the host opens,
// the active one, system variables kept as they are set, and the command context, run at once on the calling
// thread. No command line runs strings here. AutoCAD supplies the real ones.
using System;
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

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public class CommandEventArgs : EventArgs
    {
    }

    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public class SystemVariableChangedEventArgs : EventArgs
    {
        internal SystemVariableChangedEventArgs(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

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

        /// <summary>Queues nothing: no command line runs strings here, so the command events are not raised.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
        }

        public event CommandEventHandler CommandEnded;

        public event CommandEventHandler CommandCancelled;

        public event CommandEventHandler CommandFailed;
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

        private static readonly Dictionary<string, object> s_systemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static bool IsQuiescent => true;

        /// <summary>The version of this stand-in.</summary>
        public static Version Version => typeof(Application).Assembly.GetName().Version;

        public static Windows.Window MainWindow { get; } = new Windows.Window();

        /// <summary>Throws for a variable that was never set, as AutoCAD does for an unknown name.</summary>
        public static object GetSystemVariable(string name) => s_systemVariables[name];

        public static void SetSystemVariable(string name, object value)
        {
            s_systemVariables[name] = value;
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));
        }

        public static event EventHandler Idle;

        public static event SystemVariableChangedEventHandler SystemVariableChanged;
    }
}

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>No main window exists here, so its handle is zero.</summary>
    public class Window
    {
        public IntPtr Handle => IntPtr.Zero;
    }
}
