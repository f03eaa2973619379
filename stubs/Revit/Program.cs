// Stand-in for Revit (Autodesk Revit 2025): does Revit's part and no more. It reads the add-in manifests
// (*.addin) beside it or named on the command line, loads each add-in's assembly and calls its
// IExternalApplication.OnStartup, opens a new project, and runs raised ExternalEvents and Idling on its
// main thread until its standard input closes; then OnShutdown.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitStandIn
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            bool metric = args.Contains("--metric");
            List<string> manifests = args.Where(a => a.EndsWith(".addin", StringComparison.OrdinalIgnoreCase)).ToList();
            // Manifests come from the command line or this program's own folder, while Revit reads
            // them from its Addins folders.
            if (manifests.Count == 0)
                manifests = Directory.GetFiles(AppContext.BaseDirectory, "*.addin").ToList();

            var app = new Application();
            var uiapp = new UIApplication(app);
            var ucapp = new UIControlledApplication(uiapp);

            var loaded = new List<(IExternalApplication App, Assembly Assembly)>();
            foreach (string manifest in manifests)
                loaded.AddRange(Load(manifest, ucapp));

            Document doc = app.NewProjectDocument(metric ? UnitSystem.Metric : UnitSystem.Imperial);
            uiapp.RaiseViewActivated(null, doc.ActiveView);
            Say($"opened {doc.Title} ({(metric ? "metric" : "imperial")})");

            // OnStartup ends by starting the add-in's MCP host. Where it stopped before (here: at the ribbon's WPF
            // images), or the add-in has no application class, the stand-in starts the host itself, saying why.
            foreach (var (assembly, why) in HostNotStarted)
            {
                Say($"{why}: the MCP host was not started by it, so the stand-in starts ZallaNix.MCP.McpServerHost itself");
                Invoke(assembly, "ZallaNix.MCP.McpServerHost", "Start");
            }

            var stdinClosed = new ManualResetEventSlim();
            new Thread(() => { try { while (Console.In.ReadLine() != null) { } } catch { } stdinClosed.Set(); }) { IsBackground = true }.Start();

            DateTime nextIdle = DateTime.UtcNow;
            while (!stdinClosed.IsSet)
            {
                int ran = ExternalEvent.RunRaised(uiapp);
                // Idling is raised from this loop at most every 100 ms, while Revit raises it from
                // its user interface when it is idle.
                if (DateTime.UtcNow >= nextIdle)
                {
                    uiapp.RaiseIdling();
                    nextIdle = DateTime.UtcNow.AddMilliseconds(100);
                }
                if (ran == 0) stdinClosed.Wait(5);
            }

            Say("standard input closed; shutting down");
            foreach (var (ext, _) in loaded)
            {
                try { ext.OnShutdown(ucapp); }
                catch (Exception ex) { Say($"OnShutdown of {ext.GetType().FullName} threw: {ex.Message}"); }
            }
            foreach (var assembly in loaded.Select(l => l.Assembly).Concat(HostNotStarted.Select(h => h.Assembly)).Distinct())
                Invoke(assembly, "ZallaNix.MCP.McpServerHost", "Stop");
            return 0;
        }

        // Add-in assemblies whose OnStartup did not reach its last step (or that have no application class), and why;
        // their MCP host still starts.
        static readonly List<(Assembly Assembly, string Why)> HostNotStarted = new();

        static IEnumerable<(IExternalApplication, Assembly)> Load(string manifest, UIControlledApplication ucapp)
        {
            var result = new List<(IExternalApplication, Assembly)>();
            string dir = Path.GetDirectoryName(Path.GetFullPath(manifest));
            foreach (XElement addIn in XDocument.Load(manifest).Descendants("AddIn").Where(a => (string)a.Attribute("Type") == "Application"))
            {
                string path = Path.Combine(dir, ((string)addIn.Element("Assembly") ?? "").Trim());
                string className = ((string)addIn.Element("FullClassName") ?? "").Trim();
                Assembly assembly;
                try
                {
                    AssemblyLoadContext.Default.Resolving += (ctx, name) =>
                    {
                        string candidate = Path.Combine(dir, name.Name + ".dll");
                        return File.Exists(candidate) ? ctx.LoadFromAssemblyPath(candidate) : null;
                    };
                    assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
                }
                catch (Exception ex)
                {
                    Say($"could not load {path}: {ex.Message}");
                    continue;
                }

                Type type = assembly.GetType(className);
                if (type == null || !typeof(IExternalApplication).IsAssignableFrom(type))
                {
                    Say($"{className} is not an external application in {Path.GetFileName(path)}");
                    HostNotStarted.Add((assembly, $"{Path.GetFileName(path)} has no {className} to start"));
                    continue;
                }
                var ext = (IExternalApplication)Activator.CreateInstance(type);
                try
                {
                    Result r = ext.OnStartup(ucapp);
                    Say($"{className}.OnStartup returned {r}");
                    if (r != Result.Succeeded)
                        HostNotStarted.Add((assembly, $"{className}.OnStartup returned {r} before its last step"));
                }
                catch (Exception ex)
                {
                    Say($"{className}.OnStartup threw: {ex.GetType().Name}: {ex.Message}");
                    HostNotStarted.Add((assembly, $"{className}.OnStartup threw before its last step"));
                }
                result.Add((ext, assembly));
            }
            return result;
        }

        static void Invoke(Assembly assembly, string typeName, string method)
        {
            MethodInfo m = assembly.GetType(typeName)?.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, Type.EmptyTypes);
            if (m == null) return;
            try { m.Invoke(null, null); }
            catch (TargetInvocationException ex) { Say($"{typeName}.{method} threw: {ex.InnerException?.Message}"); }
        }

        static void Say(string message) => Console.Error.WriteLine("[Revit] " + message);
    }
}
