/*
 * Tests for GhBatchTool.GhBatch, which takes JSON text for components, set, insert, wires,
 * disconnect, delete, groups and options, and returns a JSON report that each test parses and
 * checks against the live Grasshopper document. Snapshot turns the canvas into text so a test can
 * show that a failed, dry-run or timed-out batch, or an undo, leaves the canvas exactly as it was.
 * Several tests run two batches in a row, and the second uses refs made by the first.
 */
using Cordyceps.Tools.Batch;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cordyceps.Tests;

public class GhBatchTests
{
    /// <summary>
    /// xUnit builds a new instance of this class for each test, so every test starts with its own
    /// document; the tests read results back from _doc, so they assume the tool built from
    /// TestCanvas.Context() edits this document.
    /// </summary>
    readonly GH_Document _doc = TestCanvas.Open();
    readonly GhBatchTool _tool = new(TestCanvas.Context());

    /// <summary>
    /// Each argument is passed through as raw JSON text in GhBatch's parameter order, and the reply
    /// is parsed so tests can index fields such as success, errors, created and counts.
    /// </summary>
    JObject Batch(string components = null, string set = null, string insert = null, string wires = null,
        string disconnect = null, string delete = null, string groups = null, string options = null)
        => JObject.Parse(_tool.GhBatch(components, set, insert, wires, disconnect, delete, groups, options));

    /// <summary>
    /// Single throws unless exactly one component has the name, so a test may call this only while
    /// one Addition or Division is on the canvas.
    /// </summary>
    IGH_Component Component(string name) => _doc.Objects.OfType<IGH_Component>().Single(o => o.Name == name);

    /// <summary>
    /// AllData(true) skips null items and Single demands exactly one, so this unwraps a parameter
    /// holding a single solved value, such as the double 5.5.
    /// </summary>
    static object Solved(IGH_Param p) => p.VolatileData.AllData(true).Single().ScriptVariable();

    // The whole canvas as text: objects, nicknames, wires and settings, to compare before and after.
    string Snapshot() => string.Join("\n", _doc.Objects.Select(o => o.Name + "|" + o.NickName + "|" +
        string.Join(",", BatchItem.LiveInputs(o).Select(p => p.NickName + "<" + string.Join("+", p.Sources.Select(s => s.InstanceGuid)))) +
        (o is GH_NumberSlider s ? "|" + s.CurrentValue : "") + (o is GH_Group g ? "|" + string.Join(",", g.ObjectIDs) : "")));

    [Fact]
    public void BuildsSetsWiresAndSolvesABlockAsOneUndoStep()
    {
        // The slider x sends 4 into a.A and a.B is set to 1.5, so the solved sum is 4 + 1.5 = 5.5;
        // the group holds x and a, which gives the 2 members checked below.
        var r = Batch(components: "[{\"ref\":\"x\",\"slider\":{\"min\":0,\"max\":10,\"value\":4}},{\"ref\":\"a\",\"type\":\"Addition\"}," +
            "{\"ref\":\"p\",\"panel\":\"\"}]", set: "[{\"target\":\"a.B\",\"value\":1.5}]", wires: "[[\"x\",\"a.A\"],[\"a.R\",\"p\"]]",
            groups: "[{\"name\":\"Sum\",\"color\":\"#FF8800\",\"members\":[\"x\",\"a\"]}]");
        Assert.True((bool)r["success"], r.ToString());
        Assert.Equal(8, ((string)r["created"]["a"]).Length);
        Assert.Equal(5.5, Solved(Component("Addition").Params.Output[0]));
        Assert.Equal(2, _doc.Objects.OfType<GH_Group>().Single().ObjectIDs.Count);

        // One Undo empties the canvas, so every object, value, wire and group from the batch was
        // recorded as a single undo step.
        _doc.UndoServer.Undo();
        Assert.Empty(_doc.Objects);

        // A new object left in error after the solve says so.
        var bad = Batch(components: "[{\"ref\":\"t\",\"panel\":\"abc\"},{\"ref\":\"n\",\"param\":\"Number\"}]", wires: "[[\"t\",\"n\"]]");
        // Only n is reported, because the text "abc" from panel t cannot convert to a number.
        Assert.Equal("n Error Data conversion failed from Text to Number", string.Join("|", bad["runtime"]!.Select(n => $"{n["ref"]} {n["level"]} {n["message"]}")));
    }

    [Fact]
    public void AnyErrorChangesNothing()
    {
        Batch(components: "[{\"ref\":\"x\",\"slider\":{\"min\":0,\"max\":10,\"value\":4}},{\"ref\":\"d\",\"type\":\"Division\"}]", wires: "[[\"x\",\"d.A\"]]");
        string before = Snapshot();
        // The value 20 lies above the slider's max of 10 and "nothing" names no object, yet the
        // valid Addition and its wire are not applied either.
        var r = Batch(components: "[{\"ref\":\"n\",\"type\":\"Addition\"}]", set: "[{\"target\":\"x\",\"value\":20}]",
            wires: "[[\"n.R\",\"d.B\"]]", delete: "[\"nothing\"]");
        Assert.False((bool)r["success"]);
        Assert.Equal(2, r["errors"].Count());
        Assert.Equal(before, Snapshot());

        // dryRun reports how the type path resolved but creates nothing.
        var dry = Batch(components: "[{\"ref\":\"n\",\"type\":\"Vector/Point/Construct Point\"}]", options: "{\"dryRun\":true}");
        Assert.Equal("Vector/Point/Construct Point", (string)dry["resolved"]["n"]);
        Assert.Equal(before, Snapshot());
    }

    [Fact]
    public void ATimedOutBatchIsRolledBackWhole()
    {
        Batch(components: "[{\"ref\":\"x\",\"slider\":{}},{\"ref\":\"d\",\"type\":\"Division\"}]", wires: "[[\"x\",\"d.A\"]]");
        string before = Snapshot();
        // The one-microsecond timeout forces a rollback, and the batch also renames x and removes
        // a wire, so the rollback has to restore those edits as well as removing the new object.
        var r = Batch(components: "[{\"ref\":\"n\",\"type\":\"Addition\"}]", set: "[{\"target\":\"x\",\"nickname\":\"X\"}]",
            wires: "[[\"n.R\",\"d.B\"]]", disconnect: "[[\"x\",\"d.A\"]]", options: "{\"timeoutSeconds\":0.000001}");
        Assert.True((bool)r["rolledBack"], r.ToString());
        Assert.Equal(before, Snapshot());
    }

    [Fact]
    public void RefsResolveInLaterBatchesAndInsertSplitsAWire()
    {
        Batch(components: "[{\"ref\":\"x\",\"slider\":{\"min\":0,\"max\":10,\"value\":3}},{\"ref\":\"a\",\"type\":\"Addition\"}]", wires: "[[\"x\",\"a.A\"]]");
        // Inserting d on the x → a.A wire puts Division between them: 3 / 2 = 1.5 reaches a.A, and
        // the sum comes out as 1.5.
        var r = Batch(components: "[{\"ref\":\"d\",\"type\":\"Division\"}]", set: "[{\"target\":\"d.B\",\"value\":2}]",
            insert: "[{\"ref\":\"d\",\"on\":[\"x\",\"a.A\"]}]");
        Assert.True((bool)r["success"], r.ToString());
        var add = Component("Addition");
        Assert.Same(Component("Division").Params.Output[0], add.Params.Input[0].Sources.Single());
        Assert.Equal(1.5, Solved(add.Params.Output[0]));
        // The ref a made in the first batch is still held, so making it again is refused.
        Assert.Contains("already names", (string)Batch(components: "[{\"ref\":\"a\",\"type\":\"Addition\"}]")["errors"][0]);
    }

    [Fact]
    public void DeleteDropsTheWiresAndUndoPutsThemBack()
    {
        Batch(components: "[{\"ref\":\"x\",\"slider\":{}},{\"ref\":\"a\",\"type\":\"Addition\"},{\"ref\":\"b\",\"type\":\"Addition\"}]",
            wires: "[[\"x\",\"a.A\"],[\"a.R\",\"b.A\"],[\"a.R\",\"b.B\"]]");
        string before = Snapshot();
        // Deleting a removes all three of its wires: the slider loses its only recipient and b
        // loses both of its sources.
        var r = Batch(delete: "[\"a\"]");
        Assert.Equal(1, (int)r["counts"]["deleted"]);
        Assert.Empty(_doc.Objects.OfType<GH_NumberSlider>().Single().Recipients);
        Assert.All(Component("Addition").Params.Input, p => Assert.Empty(p.Sources));
        // The ref a is remembered after deletion and gives its own message.
        Assert.Contains("no longer exists", (string)Batch(set: "[{\"target\":\"a.B\",\"value\":1}]")["errors"][0]);

        _doc.UndoServer.Undo();
        Assert.Equal(before, Snapshot());
    }

    [Fact]
    public void AThallusAndItsEndpointAreRefused()
    {
        Batch(components: "[{\"ref\":\"x\",\"slider\":{}}]");
        // The endpoint is a member of a Thallus named Shell, and is referred to below by the first
        // 13 characters of its GUID in "D" format, which are the first two dash-separated blocks.
        var endpoint = new Lichen.ThallusEndpoint();
        var thallus = new Lichen.Thallus { NickName = "Shell" };
        thallus.AddObject(endpoint.InstanceGuid);
        _doc.AddObject(endpoint, false);
        _doc.AddObject(thallus, false);
        string prefix = endpoint.InstanceGuid.ToString("D").Substring(0, 13);

        // All three refusals come back in one reply, and each error is prefixed with its section
        // and index path.
        var r = Batch(delete: $"[\"{prefix}\"]", groups: $"[{{\"extend\":\"Shell\",\"members\":[\"x\"]}},{{\"name\":\"G\",\"members\":[\"{prefix}\"]}}]");
        var errors = r["errors"].Select(e => (string)e).ToList();
        Assert.Contains(errors, e => e.StartsWith("delete[0]") && e.Contains("hidden T output"));
        Assert.Contains(errors, e => e.StartsWith("groups[0].extend") && e.Contains("is a Lichen Thallus"));
        Assert.Contains(errors, e => e.StartsWith("groups[1].members[0]") && e.Contains("hidden T output"));
    }
}
