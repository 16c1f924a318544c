/*
 * Tests the MCP server in two ways: through its Grasshopper start component on a real loopback
 * port, and by passing JSON-RPC text straight to McpServer.Handle. On the component, input 0
 * switches it on or off and input 1 sets the port. Output 0 shows its state and output 1 its
 * endpoint URL. Switch writes input 0, expires the component and solves the document, so each
 * state check reads a fresh solution. Every test that starts a server switches it off again, which
 * frees the port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Cordyceps.Components;
using Cordyceps.Core;
using Cordyceps.Server;
using Cordyceps.Tools;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cordyceps.Tests;

public class ServerTests
{
    static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port. The listener is stopped at once so the
        // server under test can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static ServerComponent Place(GH_Document doc, int port)
    {
        // The port is stored as persistent data on input 1, so it is there before the first
        // solution runs.
        var c = new ServerComponent();
        ((Param_Integer)c.Params.Input[1]).SetPersistentData(port);
        doc.AddObject(c, false);
        return c;
    }

    static void Switch(GH_Document doc, ServerComponent c, bool on)
    {
        ((Param_Boolean)c.Params.Input[0]).SetPersistentData(on);
        // Expiring the component before NewSolution makes the solve run it again with the new
        // switch value.
        c.ExpireSolution(false);
        doc.NewSolution(false);
    }

    /// <summary>
    /// Returns null when the output holds no data.
    /// </summary>
    static string Output(ServerComponent c, int i) => c.Params.Output[i].VolatileData.AllData(true).FirstOrDefault()?.ToString();

    [Fact]
    public async Task ServesInitializeToolsAndCallsOverHttp()
    {
        var doc = TestCanvas.Open();
        var start = Place(doc, FreePort());
        Switch(doc, start, true);
        using var http = new HttpClient();
        async Task<(HttpStatusCode, string)> Post(string body)
        {
            // Output 1 holds the endpoint URL, so requests go to whatever port Place was given.
            var r = await http.PostAsync(Output(start, 1), new StringContent(body, Encoding.UTF8, "application/json"));
            return (r.StatusCode, await r.Content.ReadAsStringAsync());
        }
        try
        {
            var (_, init) = await Post("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{}}");
            // Each call checks one step of the MCP handshake: initialize returns instructions,
            // tools/list returns schemas, and tools/call runs gh_batch on this canvas.
            Assert.StartsWith("Hyperceps 1.0.0", (string)JObject.Parse(init)["result"]["instructions"]);

            var (_, list) = await Post("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}");
            var batch = JObject.Parse(list)["result"]["tools"].First(t => (string)t["name"] == "gh_batch");
            Assert.Equal("string", (string)batch["inputSchema"]["properties"]["components"]["type"]);

            var (_, call) = await Post("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"gh_batch\"," +
                "\"arguments\":{\"components\":\"[{\\\"ref\\\": \\\"a\\\", \\\"type\\\": \\\"Addition\\\"}]\"}}}");
            var result = JObject.Parse(call)["result"];
            Assert.False((bool)result["isError"]);
            Assert.NotNull(JObject.Parse((string)result["content"][0]["text"])["created"]["a"]);
            Assert.Contains(doc.Objects, o => o.Name == "Addition");

            // A notification has no id, so the server answers 202 Accepted with an empty body.
            var (status, body) = await Post("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
            Assert.Equal(HttpStatusCode.Accepted, status);
            Assert.Equal("", body);
        }
        finally { Switch(doc, start, false); }
        Assert.Equal("Stopped", Output(start, 0));
    }

    sealed class GoneUiThread : SynchronizationContext
    {
        public override void Send(SendOrPostCallback d, object state) => throw new InvalidOperationException("the UI thread is gone");
    }

    [Fact]
    public void AnswersErrorsAsJsonRpcAndToolErrors()
    {
        TestCanvas.Open();
        var server = new McpServer(FreePort(), TestCanvas.Context());
        // These are the standard JSON-RPC codes: -32601 for an unknown method and -32700 for text
        // that does not parse.
        Assert.Equal(-32601, (int)JObject.Parse(server.Handle("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"nope\"}"))["error"]["code"]);
        Assert.Equal(-32700, (int)JObject.Parse(server.Handle("{not json"))["error"]["code"]);

        var before = SynchronizationContext.Current;
        // GrasshopperContext is built while GoneUiThread is current, and the test expects that
        // context to keep it. The previous context is restored in finally so later tests are not
        // affected.
        SynchronizationContext.SetSynchronizationContext(new GoneUiThread());
        GrasshopperContext gone;
        try { gone = new GrasshopperContext(); }
        finally { SynchronizationContext.SetSynchronizationContext(before); }
        // A tool that throws is reported inside result with isError and the exception message, not
        // as a JSON-RPC error.
        var result = JObject.Parse(new McpServer(FreePort(), gone).Handle(
            "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/call\",\"params\":{\"name\":\"gh_batch\",\"arguments\":{\"delete\":\"[\\\"x\\\"]\"}}}"))["result"];
        Assert.True((bool)result["isError"]);
        Assert.Equal("the UI thread is gone", (string)JObject.Parse((string)result["content"][0]["text"])["error"]);
    }

    [Fact]
    public void StartComponentFollowsTheStateRules()
    {
        var doc = TestCanvas.Open();
        int port = FreePort();
        var first = Place(doc, port);
        var second = Place(doc, port);
        Switch(doc, first, true);
        Assert.Equal(ServerState.Running, first.State);
        Assert.Equal($"http://127.0.0.1:{port}/mcp", Output(first, 1));

        // The second component wants a port that is already taken, so it fails and raises an error
        // message.
        Switch(doc, second, true);
        Assert.Equal(ServerState.Failed, second.State);
        Assert.Equal(GH_RuntimeMessageLevel.Error, second.RuntimeMessageLevel);
        // Switching a failed component off leaves it Failed rather than Stopped.
        Switch(doc, second, false);
        Assert.Equal(ServerState.Failed, second.State);

        Switch(doc, first, false);
        Assert.Equal(ServerState.Stopped, first.State);
        // Once the first server stops and frees the port, the second can start.
        Switch(doc, second, true);
        Assert.Equal(ServerState.Running, second.State);
        // A running start component counts as Cordyceps infrastructure for the document.
        Assert.Contains(second.InstanceGuid, ToolHelpers.GetCordycepsInfrastructureIds(doc));
        Switch(doc, second, false);
    }
}
