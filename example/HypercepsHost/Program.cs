/*
 * Plays Grasshopper's part, and no more: loads the plug-in into the stand-in's component server,
 * opens an empty document on the active canvas, places the start component with its input on and
 * the port from the command line, solves, and serves until Ctrl+C or the end of standard input.
 * Typing "off" or "on" flips the component's input, as a person would click its toggle; "undo" is Ctrl+Z.
 */
using Cordyceps;
using Cordyceps.Components;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;

int port = args.Length > 0 ? int.Parse(args[0]) : ServerComponent.DefaultPort;

Instances.ComponentServer.LoadAssembly(typeof(CordycepsInfo).Assembly);
var doc = new GH_Document { DisplayName = "example" };
Instances.DocumentServer.AddDocument(doc);
Instances.ActiveCanvas = new GH_Canvas { Document = doc };

var start = (ServerComponent)Instances.ComponentServer.EmitObject(new ServerComponent().ComponentGuid);
((Param_Integer)start.Params.Input[1]).SetPersistentData(port);
doc.AddObject(start, false);
Switch(true);

var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        if (line.Trim() is "on" or "off") Switch(line.Trim() == "on");
        if (line.Trim() == "undo") doc.UndoServer.Undo();
    }
    done.Set();
}) { IsBackground = true }.Start();
done.Wait();
Switch(false);

void Switch(bool on)
{
    ((Param_Boolean)start.Params.Input[0]).SetPersistentData(on);
    start.ExpireSolution(false);
    doc.NewSolution(false);
    string address = start.Params.Output[1].VolatileData.AllData(true).FirstOrDefault()?.ToString();
    Console.WriteLine($"Hyperceps server: {start.State}" + (string.IsNullOrEmpty(address) ? "" : " at " + address));
}
