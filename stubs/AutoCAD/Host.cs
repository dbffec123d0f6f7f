// Stand-in for AutoCAD itself: a console program that opens a drawing, loads a plug-in as
// NETLOAD does and runs the commands and Lisp functions typed on standard input. The drawing is
// saved back to its file when input ends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadHost {
    public static class Host {
        internal static readonly Queue<string> Pending = new Queue<string>();
        static readonly Dictionary<string, MethodInfo> Commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, MethodInfo> LispFunctions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<Type, object> Instances = new Dictionary<Type, object>();

        public static int Main(string[] args) {
            if (args.Length != 2) {
                Console.Error.WriteLine("usage: mono acad.exe PLUGIN.dll DRAWING.txt");
                return 2;
            }
            Document doc = Open(args[1]);
            Load(args[0]);
            while (true) {
                Console.Out.Write("\nCommand: ");
                string line = Console.In.ReadLine();
                if (line == null) break;
                if (Console.IsInputRedirected) Console.Out.WriteLine(line);
                Execute(line);
            }
            doc.Database.SaveAs(args[1], DwgVersion.Current);
            Console.Out.WriteLine("\nDrawing saved to " + args[1]);
            return 0;
        }

        /// <summary>Opens the drawing as the active document; a file that doesn't exist gives a new drawing.</summary>
        public static Document Open(string path) {
            Database db = File.Exists(path) ? DrawingFile.Read(path) : new Database(true, false);
            Document doc = new Document(db);
            CoreApp.DocumentManager.MdiActiveDocument = doc;
            return doc;
        }

        /// <summary>NETLOAD: registers the commands and Lisp functions, then initializes every extension application.</summary>
        public static void Load(string path) {
            Assembly assembly = Assembly.LoadFrom(path);
            Type[] types;
            try {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e) {
                types = e.Types.Where(t => t != null).ToArray();
            }
            foreach (Type type in types) {
                foreach (MethodInfo m in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly)) {
                    foreach (CommandMethodAttribute a in m.GetCustomAttributes(typeof(CommandMethodAttribute), false)) Commands[a.GlobalName] = m;
                    foreach (LispFunctionAttribute a in m.GetCustomAttributes(typeof(LispFunctionAttribute), false)) LispFunctions[a.GlobalName] = m;
                }
            }
            foreach (Type type in types.Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract)) {
                try {
                    ((IExtensionApplication)Activator.CreateInstance(type)).Initialize();
                }
                catch (System.Exception e) {
                    Report(type.FullName + ".Initialize", e);
                }
            }
        }

        /// <summary>Runs a command name or a (lisp-function), then the commands it sent to execute.</summary>
        public static void Execute(string line) {
            Run(line.Trim());
            while (Pending.Count > 0) Run(Pending.Dequeue().Trim());
        }

        static void Run(string line) {
            MethodInfo command;
            try {
                if (line.Length == 0) return;
                if (line.StartsWith("(") && line.EndsWith(")")) {
                    object result = CallLisp(line.Substring(1, line.Length - 2).Trim(), null);
                    Console.Out.Write("\n" + (result == null || false.Equals(result) ? "nil" : true.Equals(result) ? "T" : result.ToString()));
                }
                else if (Commands.TryGetValue(line, out command))
                    command.Invoke(Instance(command), null);
                else
                    Console.Out.Write("\nUnknown command \"" + line + "\".");
            }
            catch (System.Exception e) {
                Report(line, e);
            }
        }

        /// <summary>The value the Lisp function returns, or null where no function has that name.</summary>
        internal static object CallLisp(string name, ResultBuffer args) {
            MethodInfo function;
            if (!LispFunctions.TryGetValue(name, out function)) return null;
            return function.Invoke(Instance(function), new object[] { args });
        }

        /// <summary>One instance per class, kept for the session, for instance methods.</summary>
        static object Instance(MethodInfo method) {
            if (method.IsStatic) return null;
            object instance;
            if (!Instances.TryGetValue(method.DeclaringType, out instance))
                Instances[method.DeclaringType] = instance = Activator.CreateInstance(method.DeclaringType);
            return instance;
        }

        static void Report(string where, System.Exception e) {
            if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            Console.Out.Write("\n" + where + ": " + e.GetType().Name + ": " + e.Message);
        }
    }
}
