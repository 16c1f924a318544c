/*
 * The Grasshopper component that starts and stops the plug-in's MCP server: a boolean input turns it
 * on or off, a port input says where, and the outputs give the state and the address. Its instances
 * are the plug-in's own infrastructure, which the tools leave out of every edit and read.
 */
using System.Net;
using Cordyceps.Core;
using Cordyceps.Server;
using Cordyceps.Tools;
using Grasshopper.Kernel;

namespace Cordyceps.Components;

public class ServerComponent : GH_Component
{
    /// <summary>
    /// This is both the Port input's default and the value used when that input gives no data.
    /// </summary>
    public const int DefaultPort = 8765;

    /// <summary>
    /// This is set only after Start binds the port, and cleared by Stop. It is read only while the
    /// state is Running.
    /// </summary>
    private McpServer _server;
    /// <summary>
    /// The message from the last failed start. It is shown as an error on every solve while the
    /// state stays Failed.
    /// </summary>
    private string _failure;

    public ServerComponent()
        : base("Hyperceps Server", "Hyperceps", "Serves this canvas's tools to an MCP client on 127.0.0.1", "Hyperceps", "Server")
    {
    }

    public override Guid ComponentGuid => new("b7a9c3d2-5e41-4f0a-9c1b-7d2e8f3a6b10");

    public ServerState State { get; private set; } = ServerState.Stopped;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBooleanParameter("Enabled", "E", "True runs the server, false stops it", GH_ParamAccess.item, false);
        pManager.AddIntegerParameter("Port", "P", "The port on 127.0.0.1", GH_ParamAccess.item, DefaultPort);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("State", "S", "Stopped, Starting, Running, Stopping or Failed", GH_ParamAccess.item);
        pManager.AddTextParameter("Address", "A", "Where the MCP client connects", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // These defaults apply when GetData fails: the server is off and uses the default port.
        bool enabled = false;
        int port = DefaultPort;
        DA.GetData(0, ref enabled);
        DA.GetData(1, ref port);

        // Only the transition checks decide whether to start or stop. A solve they turn down
        // leaves the server and its port exactly as they are.
        if (enabled && ServerStateTransitions.CanStart(State)) Start(port);
        else if (!enabled && ServerStateTransitions.CanStop(State)) Stop();

        if (State == ServerState.Failed) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _failure);
        DA.SetData(0, State.ToString());
        // The address is read only in Running, so a null `_server` is never touched. Every other
        // state outputs an empty string.
        DA.SetData(1, State == ServerState.Running ? _server.Address : string.Empty);
    }

    private void Start(int port)
    {
        State = ServerState.Starting;
        // The context is created here during the solve, so it captures the synchronization context
        // of the thread running this solve.
        var server = new McpServer(port, new GrasshopperContext());
        try
        {
            server.Start();
        }
        catch (HttpListenerException error)
        {
            // If binding fails, the new server is disposed and `_server` is not replaced, which
            // leaves the state as Failed.
            server.Dispose();
            _failure = $"port {port} can't be used: {error.Message}";
            DebugLog.Error(_failure);
            State = ServerState.Failed;
            return;
        }
        // SolverState follows this component's document, so tools can tell when it is solving.
        SolverState.Shared.Watch(OnPingDocument());
        _server = server;
        State = ServerState.Running;
        DebugLog.Info("MCP server running at " + server.Address);
    }

    private void Stop()
    {
        State = ServerState.Stopping;
        // Disposing stops the listener. The pending accept in the server's loop then throws and
        // ends the loop.
        _server.Dispose();
        _server = null;
        State = ServerState.Stopped;
        DebugLog.Info("MCP server stopped");
    }
}
