// Stands in for AutoCAD's managed runtime types (Autodesk.AutoCAD.Runtime) here; AutoCAD supplies the real ones.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Implemented by a plug-in; the host calls Initialize once on load and Terminate at the end.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>Marks a public method as the command of the given name.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string commandName)
        {
            GlobalName = commandName;
        }

        internal string GlobalName { get; }
    }

    public class Exception : System.Exception
    {
    }
}
