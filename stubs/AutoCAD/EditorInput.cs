// Stands in for AutoCAD's command line (Autodesk.AutoCAD.EditorInput) here: messages go to standard output.
using System;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed class Editor
    {
        internal Editor()
        {
        }

        private ObjectId[] _impliedSelection = new ObjectId[0];

        public bool IsQuiescent => true;

        public void SetImpliedSelection(ObjectId[] selectedObjects) => _impliedSelection = selectedObjects;

        public void WriteMessage(string message) => Console.Out.Write(message);

        /// <summary>Runs nothing here: no command engine stands behind it.</summary>
        public Task CommandAsync(params object[] parameter) => Task.FromResult<object>(null);
    }
}
