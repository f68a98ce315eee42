// Stand-in for the AutoCAD application: loads the plug-in as NETLOAD would, opens a drawing and runs the commands typed on standard input.
using System;
using System.IO;
using System.Reflection;
using AutoCADStandIn;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: AutoCADHost <PlusPlusPlugin.dll> <drawing.json>");
            return 2;
        }
        string pluginFolder = Path.GetDirectoryName(Path.GetFullPath(args[0]));
        AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
        {
            string candidate = Path.Combine(pluginFolder, new AssemblyName(e.Name).Name + ".dll");
            return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
        };
        var commands = new CommandTable(Assembly.LoadFrom(args[0]));
        EngineStandIn.DrawingFile.Load(args[1]);
        Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.Open(args[1]);
        Host.Run(commands);
        return 0;
    }
}
