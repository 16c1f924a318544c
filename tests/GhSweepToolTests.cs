/*
 * Tests gh_sweep, which sets one control to each of a list of values in turn and reports one row
 * per value, on canvases that gh_batch builds from JSON. Each test builds a small canvas, parses
 * the sweep's JSON reply and reads its rows. The text before the first " · " in a row gives the
 * value and the watched outputs, and the rest counts errors and warnings. The tests also check the
 * control's state once the sweep is done.
 */
using Cordyceps.Tools.Batch;
using Cordyceps.Tools.Unified;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cordyceps.Tests;

/// <summary>gh_sweep on a canvas built with gh_batch, as the program joins the two.</summary>
public class GhSweepToolTests
{
    /// <summary>A slider s (-1..1, at 1) feeding Division d's B; A is 6 unless left out.</summary>
    private static GH_Document Canvas(bool setA = true)
    {
        // Open makes this document the active one, so the batch below builds into it.
        var doc = TestCanvas.Open();
        var built = JObject.Parse(new GhBatchTool(TestCanvas.Context()).GhBatch(
            components: "[{\"ref\":\"s\",\"slider\":{\"min\":-1,\"max\":1,\"value\":1,\"decimals\":0}},{\"ref\":\"d\",\"type\":\"Division\"}]",
            set: setA ? "[{\"target\":\"d.A\",\"value\":6}]" : null,
            wires: "[[\"s\",\"d.B\"]]"));
        // The reply is passed as the failure message, so a failed build shows its error.
        Assert.True((bool)built["success"], built.ToString());
        return doc;
    }

    /// <summary>
    /// Left-out values and watch reach GhSweep as null; the value-list test shows that a null
    /// values list steps through the control's whole set.
    /// </summary>
    private static JObject Sweep(string control, string values = null, string watch = null) =>
        JObject.Parse(new GhSweepTool(TestCanvas.Context()).GhSweep(control, values, watch));

    private static string[] Rows(JObject reply) => reply["rows"]!.Select(r => (string)r!).ToArray();

    [Fact]
    public void SweepsASliderThroughZeroAndPutsItBack()
    {
        var doc = Canvas();
        // Division gives A/B = 6/s, so -1 gives -6, 0 divides by zero and 1 gives 6.
        var reply = Sweep("s", "[-1, 0, 1]", "[\"d.R\"]");

        Assert.True((bool)reply["success"], reply.ToString());
        Assert.StartsWith("Slider (slider -1..1), was 1", (string)reply["control"]);
        var rows = Rows(reply);
        Assert.StartsWith("-1 → d.R 1 [-6] · 0 errors, 0 warnings · ", rows[0]);
        // At 0 the watched output counts one item but shows no bracketed value, and the division
        // warning is marked as new.
        Assert.StartsWith("0 → d.R 1 · 0 errors, 1 warning (new: A/B warning: Division by zero) · ", rows[1]);
        Assert.StartsWith("1 → d.R 1 [6] · 0 errors, 0 warnings · ", rows[2]);

        // Back where it started, and solved there.
        var slider = doc.Objects.OfType<GH_NumberSlider>().Single();
        var division = doc.Objects.OfType<IGH_Component>().Single();
        // The sweep leaves the slider back at 1 and the canvas solved there, so R is 6 again.
        Assert.Equal(1m, slider.CurrentValue);
        Assert.Equal(6.0, division.Params.Output[0].VolatileData.AllData(true).Single().ScriptVariable());

        // 2 is past the slider's max of 1, so the sweep fails and names the index in values; the
        // slider still reads 1 afterwards.
        var outside = Sweep("s", "[0, 2]");
        Assert.False((bool)outside["success"]);
        Assert.Equal("values[1]: 2 is outside Slider's range -1..1", (string)outside["error"]);
        Assert.Equal(1m, slider.CurrentValue);
    }

    [Fact]
    public void AProblemIsNewOnlyTheFirstTime()
    {
        Canvas();
        // The warning at 0 appears twice, but only the first row that has it marks it new.
        var rows = Rows(Sweep("s", "[0, 1, 0]"));
        Assert.Contains("(new: A/B warning: Division by zero)", rows[0]);
        Assert.DoesNotContain("new:", rows[1]);
        Assert.Contains("1 warning", rows[2]);
        Assert.DoesNotContain("new:", rows[2]);
    }

    [Fact]
    public void AWatchThatWasNotSolvedSaysSo()
    {
        Canvas(setA: false);
        // watch may be a bare ref rather than a JSON array.
        var rows = Rows(Sweep("s", "[1]", "d.R"));
        // With A unset, Division is not solved, so R holds nothing and the row says so next to A's
        // warning.
        Assert.StartsWith("1 → d.R 0 (not solved) · 0 errors, 1 warning (new: A/B warning: Input parameter A failed to collect data)", rows[0]);
    }

    [Fact]
    public void AValueListAndAToggleStepThroughTheirWholeSet()
    {
        TestCanvas.Open();
        var built = JObject.Parse(new GhBatchTool(TestCanvas.Context()).GhBatch(
            components: "[{\"ref\":\"v\",\"valueList\":{\"items\":[{\"name\":\"Box\",\"value\":1},{\"name\":\"Ball\",\"value\":2},{\"name\":\"Box\",\"value\":3}],\"selected\":1}},{\"ref\":\"t\",\"toggle\":true}]"));
        Assert.True((bool)built["success"], built.ToString());

        var list = Sweep("v", watch: "v");
        Assert.Equal(new[] { "Box → v 1 [1]", "Ball → v 1 [2]", "Box → v 1 [3]" }, Rows(list).Select(r => r.Split(" · ")[0]));
        var toggle = Sweep("t", watch: "[\"t\"]");
        Assert.Equal(new[] { "false → t 1 [false]", "true → t 1 [true]" }, Rows(toggle).Select(r => r.Split(" · ")[0]));
        // The control line reports the value the control had before the sweep.
        Assert.EndsWith("was true", (string)toggle["control"]);
        // With selected at 1, the list starts on Ball, and a sweep with no watch still reports it.
        Assert.EndsWith("was Ball", (string)Sweep("v")["control"]);
    }
}
