/*
 * Tests for GhInspectTool.GhInspect, run on canvases that the real GhBatchTool builds from JSON.
 * The outline reply is checked for its controls, groups, ungrouped, networks, unconnected and
 * summary lines, and for the view around one object. The tree action is checked for the branch
 * shape of an output's solved data. Other tests cover the error text for bad group names, bad
 * depth and unknown actions, the input schema's match with the method's parameters, and how a
 * Lichen Thallus shows its description and properties.
 */
using Cordyceps.Core;
using Cordyceps.Tools.Batch;
using Cordyceps.Tools.Unified;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cordyceps.Tests;

/// <summary>gh_inspect on a canvas the real gh_batch tool builds.</summary>
public class GhInspectToolTests
{
    /// <summary>
    /// A new tool is made for each call, and every argument is a string, depth and maxRuns
    /// included, so a bad number comes back as an error in the reply and is not thrown.
    /// </summary>
    static JObject Inspect(string action = null, string group = null, string id = null, string depth = null, string maxRuns = null) =>
        JObject.Parse(new GhInspectTool(TestCanvas.Context()).GhInspect(action, group, id, depth, maxRuns));

    /// <summary>
    /// The batch's success is asserted, so a later failure in a test cannot come from setup; the
    /// document is returned so tests can add objects by hand.
    /// </summary>
    static GH_Document Build(string components, string wires = null, string groups = null)
    {
        var doc = TestCanvas.Open();
        var report = JObject.Parse(new GhBatchTool(TestCanvas.Context()).GhBatch(components: components, wires: wires, groups: groups));
        Assert.True((bool)report["success"], report.ToString());
        return doc;
    }

    // Count → Series (output grafted) → Addition → panel Out; groups Inputs and Maths.
    static GH_Document Example() => Build(
        "[{\"ref\":\"n\",\"slider\":{\"min\":1,\"max\":9,\"value\":3},\"nickname\":\"Count\"},{\"ref\":\"s\",\"type\":\"Series\",\"outputModifiers\":{\"S\":\"graft\"}}," +
        "{\"ref\":\"a\",\"type\":\"Addition\"},{\"ref\":\"p\",\"panel\":\"x\",\"nickname\":\"Out\"}]",
        "[[\"n\",\"s.C\"],[\"s.S\",\"a.A\"],[\"a.0\",\"p\"]]",
        "[{\"name\":\"Inputs\",\"members\":[\"n\"]},{\"name\":\"Maths\",\"members\":[\"s\",\"a\"]}]");

    /// <summary>
    /// A failed inspect reply carries one error string, not a list as gh_batch returns.
    /// </summary>
    static string Error(JObject reply)
    {
        Assert.False((bool)reply["success"]);
        return (string)reply["error"];
    }

    [Fact]
    public void OutlineShowsTheCanvasAGroupAndThePictureAroundAnObject()
    {
        Example();
        var overview = Inspect();
        // Each control line gives the nickname, the value, the range and the group.
        Assert.StartsWith("Count = 3 (1..9) [Inputs]", (string)overview["controls"][0]);
        Assert.StartsWith("Inputs · ", (string)overview["groups"][0]);
        // The Maths line names the input it takes from the slider Count in the Inputs group.
        Assert.Contains("in ← Count", (string)overview["groups"][1]);
        // The panel Out is the only ungrouped object, and the 3 matches the item count that the
        // tree action reports for Out below.
        Assert.Equal("1 object · ends: Out (3)", (string)overview["ungrouped"]);

        // The lowercase "maths" finds the group Maths.
        var maths = Inspect("outline", group: "maths")["groups"].Single();
        Assert.Equal("Maths", (string)maths["group"]);
        Assert.Equal(2, maths["objects"].Count());
        // A JSON list of names returns the groups in the order asked for.
        Assert.Equal(new[] { "Maths", "Inputs" }, Inspect(group: "[\"Maths\",\"Inputs\"]")["groups"].Select(g => (string)g["group"]));

        // At depth 1 around Count, the reply holds Count, marked with "* ", and Series; Addition
        // lies one step further and is named under feeds.
        var around = Inspect(id: "Count", depth: "1");
        Assert.Equal("Count", (string)around["around"]);
        Assert.Equal(2, around["objects"].Count());
        Assert.StartsWith("* ", (string)around["objects"][0]);
        Assert.Contains("(Addition) [Maths]", (string)around["feeds"]);

        // A misspelt name gets the closest group suggested.
        Assert.Equal("no group named 'Mahts'. Did you mean 'Maths'?", Error(Inspect(group: "Mahts")));
        Assert.StartsWith("depth: must be a whole number", Error(Inspect(id: "Count", depth: "two")));
        Assert.StartsWith("unknown action 'look'", Error(Inspect("look")));
    }

    [Fact]
    public void TreeDescribesAnOutputsSolvedData()
    {
        Example();
        // The Series output is grafted, so its 3 items sit in 3 branches, {0;0} to {0;2}, with one
        // item each.
        var tree = Inspect("tree", id: "s.S");
        Assert.True((bool)tree["success"]);
        Assert.StartsWith("S of ", (string)tree["output"]);
        Assert.Equal(3, (int)tree["branches"]);
        Assert.Equal(1, (int)tree["perBranch"]);
        Assert.Equal("{0;0}..{0;2}: 1 each", (string)tree["paths"].Single());
        Assert.Contains("one item per branch (grafted shape)", tree["notes"].Values<string>());
        Assert.Equal(3, (int)Inspect("tree", id: "Out")["items"]);   // a parameter is its own output

        // The error lists the outputs by index and name, here 0 S.
        Assert.Contains("is a component; name the output", Error(Inspect("tree", id: "s")));
        Assert.Contains("Outputs: 0 S", Error(Inspect("tree", id: "s")));
        Assert.StartsWith("action 'tree' needs id", Error(Inspect("tree")));
    }

    [Fact]
    public void TheSchemaNamesEveryParameter()
    {
        var method = typeof(GhInspectTool).GetMethod(nameof(GhInspectTool.GhInspect))!;
        var resource = method.GetCustomAttributes(typeof(McpInputSchemaAttribute), false).Cast<McpInputSchemaAttribute>().Single().ResourceName;
        var schema = McpInputSchema.Load(typeof(GhInspectTool).Assembly, resource);
        // Assert.Equal compares the two sequences in order, so the schema must name every
        // parameter in the same order as the method.
        Assert.Equal(method.GetParameters().Select(p => p.Name), schema.GetProperty("properties").EnumerateObject().Select(p => p.Name));
    }

    [Fact]
    public void GroupsComeUpstreamFirstWhateverTheirPosition()
    {
        // n is placed to the right of s, and Late is listed first, yet Early comes first because n
        // feeds s.
        Build("[{\"ref\":\"n\",\"slider\":{\"min\":0,\"max\":9},\"x\":600,\"y\":0},{\"ref\":\"s\",\"type\":\"Series\",\"x\":0,\"y\":0}]",
            "[[\"n\",\"s.C\"]]", "[{\"name\":\"Late\",\"members\":[\"s\"]},{\"name\":\"Early\",\"members\":[\"n\"]}]");
        var lines = Inspect()["groups"].Values<string>().ToList();
        Assert.StartsWith("Early · ", lines[0]);
        Assert.StartsWith("Late · ", lines[1]);
    }

    [Fact]
    public void AnUngroupedCanvasReadsAsNetworks()
    {
        // The wiring makes two networks, a → s → b and t → c, and leaves the panel Note
        // unconnected.
        Build("[{\"ref\":\"a\",\"slider\":{\"min\":0,\"max\":9}},{\"ref\":\"s\",\"type\":\"Series\"},{\"ref\":\"t\",\"type\":\"Series\"}," +
            "{\"ref\":\"b\",\"type\":\"Addition\"},{\"ref\":\"c\",\"type\":\"Addition\"},{\"ref\":\"p\",\"panel\":\"alone\",\"nickname\":\"Note\"}]",
            "[[\"a\",\"s.C\"],[\"s.S\",\"b.A\"],[\"t.S\",\"c.A\"]]");
        var overview = Inspect();
        Assert.Null(overview["groups"]);
        var networks = overview["networks"].Values<string>().ToList();
        Assert.Equal(2, networks.Count);
        Assert.StartsWith("network 1 · 3 objects", networks[0]);
        Assert.StartsWith("network 2 · 2 objects", networks[1]);
        Assert.Equal("1 object: Note", (string)overview["unconnected"]);
        Assert.Contains("id='NAME'", (string)overview["next"]);
    }

    [Fact]
    public void LongListsAreCappedWithTheirCounts()
    {
        // There are 22 sliders and no wires, so all of them count as unconnected.
        Build("[" + string.Join(",", Enumerable.Range(0, 22).Select(i => $"{{\"ref\":\"n{i}\",\"slider\":{{\"min\":0,\"max\":9}},\"nickname\":\"N{i}\"}}")) + "]");
        var overview = Inspect();
        // The list holds 20 controls plus the "… 2 more" line; the unconnected line names 8
        // sliders and adds +14 for the other 14.
        Assert.Equal(21, overview["controls"].Count());
        Assert.Equal("… 2 more", (string)overview["controls"].Last());
        Assert.StartsWith("22 objects: ", (string)overview["unconnected"]);
        Assert.EndsWith(", +14 more", (string)overview["unconnected"]);
    }

    [Fact]
    public void GroupNamesAreNeverGuessed()
    {
        var doc = TestCanvas.Open();
        Assert.Equal("no group named 'Frame'. This canvas has no groups; use id= on an object instead", Error(Inspect(group: "Frame")));
        // Two groups share the name Frame, so an exact match can still be ambiguous.
        foreach (var name in new[] { "Frame", "Frame", "Front" }) doc.AddObject(new GH_Group { NickName = name }, false);

        Assert.StartsWith("'Frame' matches 2 groups: Frame (id ", Error(Inspect(group: "Frame")));
        // "fr" matches Frame, Frame and Front as a prefix, whatever the case.
        Assert.StartsWith("'fr' matches 3 groups", Error(Inspect(group: "fr")));
        Assert.Equal("no group named 'Zebra'. Groups: Frame, Frame, Front", Error(Inspect(group: "Zebra")));
        // A blank entry fails the whole list, even next to a valid name.
        Assert.Equal("an empty group name", Error(Inspect(group: "[\"Front\", \" \"]")));
        Assert.StartsWith("group: a name or a JSON list", Error(Inspect(group: "[\"Front\"")));
    }

    [Fact]
    public void AThallusShowsItsAuthorsDescriptionAndProperties()
    {
        var doc = Build("[{\"ref\":\"n\",\"slider\":{\"min\":0,\"max\":9},\"nickname\":\"Span\"}]");
        var thallus = new Lichen.Thallus { NickName = "Frame", Description = "Holds the roof" };
        thallus.Properties.Add(new("Load", "2 kN"));
        thallus.AddObject(doc.Objects.OfType<GH_NumberSlider>().Single().InstanceGuid);
        doc.AddObject(thallus, false);

        var overview = Inspect();
        Assert.Contains("1 group (1 Thallus)", (string)overview["summary"]);
        Assert.StartsWith("THALLUS Frame · ", (string)overview["groups"][0]);
        Assert.Contains("author's description: \"Holds the roof\"", (string)overview["groups"][0]);
        var detail = Inspect(group: "Frame")["groups"][0];
        Assert.Equal("Holds the roof", (string)detail["authorDescription"]);
        Assert.Equal("Load = 2 kN", (string)detail["authorProperties"]);
        // An object id that no Thallus holds gives no metadata.
        Assert.False(LichenThallus.TryReadMetadata(LichenThallus.Owner(doc.Objects, Guid.NewGuid()), out _, out _));
    }
}
