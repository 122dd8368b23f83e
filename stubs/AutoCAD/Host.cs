// Stand-in for the AutoCAD host program: loads a plug-in as NETLOAD does, opens plain-text drawings
// and runs the commands that the plug-in queues through accore.dll's ads_queueexpr.
// Usage: AutoCADStub.exe PLUGIN.dll DRAWING...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;

namespace AutoCADStub
{
    public static class Program
    {
        private delegate int QueueSink(string expr);
        private delegate void SetSink(QueueSink sink);

        private static readonly Queue<string> queue = new Queue<string>();
        // Kept in a field so that the delegate handed to native code is never collected.
        private static readonly QueueSink sink = expr =>
        {
            queue.Enqueue(expr);
            return 0;
        };

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string path, int flags);
        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string name);

        public static void Main(string[] args)
        {
            string pluginPath = Path.GetFullPath(args[0]);
            // The same libaccore.so that Mono loads for the plug-in's DllImport of accore.dll.
            IntPtr accore = dlopen(Path.Combine(Path.GetDirectoryName(pluginPath), "libaccore.so"), 2);
            Marshal.GetDelegateForFunctionPointer<SetSink>(dlsym(accore, "acc_setsink"))(sink);

            Application.DocumentManager = new DocumentCollection();
            Application.DocumentManager.Activate(args[1]);
            Assembly plugin = Assembly.LoadFrom(pluginPath);
            Type appType = plugin.GetTypes().First(t => typeof(IExtensionApplication).IsAssignableFrom(t));
            ((IExtensionApplication)Activator.CreateInstance(appType)).Initialize();
            RunQueue(plugin);
            foreach (string drawing in args.Skip(2))
            {
                Application.DocumentManager.Activate(drawing);
                RunQueue(plugin);
            }
            foreach (Document doc in Application.DocumentManager.documents)
            {
                Console.WriteLine(doc.Name + ":");
                foreach (string line in doc.Database.Lines())
                {
                    Console.WriteLine(line);
                }
            }
        }

        // Runs each queued (command"NAME") by its [CommandMethod] method, names matching ignoring case.
        private static void RunQueue(Assembly plugin)
        {
            while (queue.Count > 0)
            {
                string name = queue.Dequeue().Split('"')[1];
                Console.WriteLine("Command: " + name);
                MethodInfo command = plugin.GetTypes().SelectMany(t => t.GetMethods()).First(m =>
                    m.GetCustomAttributes<CommandMethodAttribute>().Any(a => string.Equals(a.GlobalName, name, StringComparison.OrdinalIgnoreCase)));
                command.Invoke(Activator.CreateInstance(command.DeclaringType), null);
            }
        }
    }
}
