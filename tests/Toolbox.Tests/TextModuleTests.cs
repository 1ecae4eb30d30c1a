/*
 * Checks the text modules against the starter demo files: rewind recaps and saved sessions,
 * subtitle safe area, soundfont program audit, reading plan reflow, asset attribution and text
 * compare. Most tests send commands through BridgeHost after installing the modules involved.
 * ReadingPlan.Build and AssetAttribution.Review are also called directly for small worked cases.
 */
using Toolbox.Core;

namespace Toolbox.Tests;

public sealed class TextModuleTests {
    static string Demo(BridgeHost bridge, string name) => File.ReadAllText(Path.Combine(bridge.Starter, name));

    [Fact]
    public void SmokesPassOnTheStarterDemos() {
        // Each smoke gets a fresh bridge, disposed at the end of its iteration, so one smoke's
        // data folder does not carry into the next.
        foreach (var smoke in new Action<ModuleCatalog, string>[] { RewindSmoke.Verify, ReadingPlanSmoke.Verify, AssetAttributionSmoke.Verify, SubtitleSafeAreaSmoke.Verify }) {
            using var bridge = new BridgeHost();
            smoke(ModuleCatalog.FromStarterCatalog(Path.Combine(bridge.Data, "modules"), bridge.Starter), bridge.Starter);
        }
    }

    [Fact]
    public void RewindRecapsTheListenedPart() {
        using var bridge = new BridgeHost();
        bridge.Install("text-cleaner", "rewind");
        var recap = bridge.Ok(new { command = "rewind", text = Demo(bridge, Rewind.DemoFile) });
        Assert.Equal("She folded the chart and waited for the lighthouse bell.", recap.GetProperty("latest").GetProperty("text").GetString());
        Assert.Equal(3, recap.GetProperty("context").GetArrayLength());
    }

    [Fact]
    public void RewindSessionsSaveListOpenAndDelete() {
        using var bridge = new BridgeHost();
        bridge.Install("text-cleaner", "rewind");
        var source = Demo(bridge, Rewind.SessionDemoFile);
        Assert.Equal("Bees", bridge.Ok(new { command = "rewind-session-save", value = "Bees", text = source }).GetString());
        // Saving "bees" while "Bees" exists is refused, so session names are compared without
        // regard to case. Opening with "bees" below relies on the same rule.
        Assert.StartsWith("Open the existing session", bridge.Error(new { command = "rewind-session-save", value = "bees", text = source }));
        Assert.Equal(["Bees"], bridge.Ok(new { command = "rewind-sessions" }).EnumerateArray().Select(name => name.GetString()));
        Assert.Equal(source, bridge.Ok(new { command = "rewind-session-open", value = "bees" }).GetProperty("source").GetString());
        // Deleting reports true, and the session list is empty afterwards.
        Assert.True(bridge.Ok(new { command = "rewind-session-delete", value = "Bees" }).GetBoolean());
        Assert.Equal(0, bridge.Ok(new { command = "rewind-sessions" }).GetArrayLength());
    }

    [Fact]
    public void SubtitleSafeAreaFindsCoveredCuesAtTheChosenEdge() {
        using var bridge = new BridgeHost();
        bridge.Install("text-cleaner", "subtitle-safe-area");
        var srt = Demo(bridge, SubtitleSafeArea.DemoFile);
        var standard = bridge.Ok(new { command = "subtitle-safe-area", text = srt });
        // With no value the bottom edge is 1480, and only cue 3 is covered, by one overlay. With
        // an edge of 800 no cue is covered.
        Assert.Equal(1480, standard.GetProperty("bottomEdge").GetInt32());
        var hit = Assert.Single(standard.GetProperty("covered").EnumerateArray());
        Assert.Equal(3, hit.GetProperty("index").GetInt32());
        Assert.Equal("Action buttons", Assert.Single(hit.GetProperty("hits").EnumerateArray()).GetProperty("overlay").GetString());
        var raised = bridge.Ok(new { command = "subtitle-safe-area", text = srt, value = "800" });
        Assert.Equal(800, raised.GetProperty("bottomEdge").GetInt32());
        Assert.Equal(0, raised.GetProperty("covered").GetArrayLength());
    }

    [Fact]
    public void SoundFontAuditReadsAndComparesProgramLists() {
        using var bridge = new BridgeHost();
        bridge.Install("soundfont-program-audit");
        string List(string name) => bridge.Ok(new { command = "soundfont-program-list", path = Path.Combine(bridge.Starter, name) }).GetString()!;
        var original = List(SoundFontAudit.OriginalDemo);
        // Listing the original demo reproduces that demo's own text, so the audit compares two
        // listings in the same format.
        Assert.Equal(Demo(bridge, SoundFontAudit.OriginalDemo), original);
        var audit = bridge.Ok(new { command = "soundfont-program-audit", text = original, value = List(SoundFontAudit.ReplacementDemo) });
        Assert.Equal("1 missing · 1 renamed · 1 added · 2 unchanged", audit.GetProperty("summary").GetString());
    }

    [Fact]
    public void ReadingPlanReflowSpreadsTheRestOfTheBook() {
        using var bridge = new BridgeHost();
        bridge.Install("text-cleaner", "reading-plan-reflow");
        // ReadSample gives three strings, passed as pattern (book length), value (last page read)
        // and text (one day per line with its page count). The refusal test below checks the rules
        // for the same fields.
        var sample = ReadingPlan.ReadSample(bridge.Starter);
        var plan = bridge.Ok(new { command = "reading-plan-reflow", pattern = sample[0], value = sample[1], text = sample[2] });
        Assert.Equal("240 pages scheduled.", plan.GetProperty("summary").GetString());
        // The schedule covers pages 121 to 360, 240 pages in all, split into 70, 30, 70 and 70.
        Assert.Equal(["pages 121–190", "pages 191–220", "pages 221–290", "pages 291–360"],
            plan.GetProperty("days").EnumerateArray().Select(day => day.GetProperty("assignment").GetString()));
    }

    [Fact]
    public void ReadingDaysNameSinglePagesAndRestDays() {
        // A 12-page book with page 9 read leaves pages 10 to 12. The days allow 1, 0 and 1 pages,
        // so pages 10 and 11 are assigned, Tue becomes a rest day and one page is left as the
        // shortfall.
        var plan = ReadingPlan.Build("12", "9", "Mon | 1\nTue | 0\nWed | 1");
        Assert.Equal(["page 10", "rest day", "page 11"], plan.Days.Select(day => day.Assignment));
        Assert.Contains("Tue · 0 / 0 pages · rest day\n", plan.Report);
        Assert.Equal(1, plan.Shortfall);
    }

    [Fact]
    public void AssetAttributionPackListsMissingCredits() {
        using var bridge = new BridgeHost();
        bridge.Install("text-cleaner", "asset-attribution-pack");
        var review = bridge.Ok(new { command = "asset-attribution-pack", text = Demo(bridge, AssetAttribution.DemoFile) });
        Assert.Equal("2 complete · 1 incomplete", review.GetProperty("summary").GetString());
        // Fields are tab-separated. Whitespace-only creator and license fields count as missing
        // and are listed in field order.
        Assert.Equal(["creator", "license"], AssetAttribution.Review("logo.svg\t \t").Credits[0].Missing);
        Assert.Empty(AssetAttribution.Review("logo.svg\tAda\tCC0").Credits[0].Missing);
    }

    [Fact]
    public void TextCompareReportsAddedRemovedAndChangedLines() {
        using var bridge = new BridgeHost();
        bridge.Install("text-compare");
        var comparison = bridge.Ok(new { command = "text-compare", text = Demo(bridge, TextCompare.BeforeDemo), value = Demo(bridge, TextCompare.AfterDemo) });
        Assert.Equal("1 added · 1 removed · 1 changed", comparison.GetProperty("summary").GetString());
        // Changed lines are reported as pairs, each with its before and after line number.
        Assert.Contains("Changed\nBefore 1: Meet at the harbour at nine.\nAfter 1: Meet at the harbour at ten.\n", comparison.GetProperty("report").GetString());
    }

    [Fact]
    public void TextModulesRefuseInputTheyCannotUse() {
        using var bridge = new BridgeHost();
        // Before any install the command is refused outright; after installing, the errors are
        // about the input itself.
        Assert.Equal("Install Rewind before building a recap.", bridge.Error(new { command = "rewind", text = "Hello.\n--- STOP HERE ---" }));
        bridge.Install("text-cleaner", "rewind", "reading-plan-reflow", "subtitle-safe-area");
        Assert.Equal("Add --- STOP HERE --- on its own line at your listening position.", bridge.Error(new { command = "rewind", text = "Hello there." }));
        // Page 101 lies past a 100-page book.
        Assert.StartsWith("Enter a positive book length and a last page read within the book.", bridge.Error(new { command = "reading-plan-reflow", pattern = "100", value = "101", text = "Mon | 10" }));
        // A fractional edge is refused, so only whole pixel numbers are accepted.
        Assert.Equal("Enter the caption bottom edge as a whole number of pixels.", bridge.Error(new { command = "subtitle-safe-area", text = Demo(bridge, SubtitleSafeArea.DemoFile), value = "1400.5" }));
    }
}
