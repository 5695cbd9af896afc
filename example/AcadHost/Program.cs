// Does AutoCAD's part for the plug-in here, and no more: one open drawing, the plug-in loaded on the main
// thread, the main thread's dispatcher running, each line typed on standard input run as the command of that
// name, and Terminate at the end of input.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Ixrorix.AcadMcp;

namespace AcadHost
{
    internal static class Program
    {
        private static void Main()
        {
            Application.DocumentManager.Add("Drawing1.dwg");
            var plugin = new AcadMcpApp();
            Run("Initialize", plugin.Initialize);

            Dispatcher mainThread = Dispatcher.CurrentDispatcher;
            var input = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string command = line.Trim();
                    if (command.Length > 0)
                        mainThread.BeginInvoke(DispatcherPriority.Normal, (Action)(() => RunCommand(plugin, command)));
                }
                mainThread.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    Run("Terminate", plugin.Terminate);
                    mainThread.InvokeShutdown();
                }));
            }) { IsBackground = true };
            input.Start();
            Dispatcher.Run();
        }

        /// <summary>Runs the [CommandMethod] of that name in the plug-in's assembly.</summary>
        private static void RunCommand(AcadMcpApp plugin, string name)
        {
            Type[] types;
            try { types = plugin.GetType().Assembly.GetTypes(); }
            // The plug-in's WPF windows don't load under Mono; the command classes do.
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(type => type != null).ToArray(); }
            MethodInfo method = types
                .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                .FirstOrDefault(candidate => candidate.GetCustomAttributes<CommandMethodAttribute>()
                    .Any(attribute => string.Equals(attribute.GlobalName, name, StringComparison.OrdinalIgnoreCase)));
            if (method == null)
            {
                Console.WriteLine("Unknown command \"" + name.ToUpperInvariant() + "\".");
                return;
            }
            object target = method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType);
            Run(name.ToUpperInvariant(), () => method.Invoke(target, null));
        }

        private static void Run(string what, Action action)
        {
            try
            {
                action();
            }
            catch (System.Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                Console.WriteLine("\n" + what + " failed: " + ex.GetType().FullName + ": " + ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }
    }
}
