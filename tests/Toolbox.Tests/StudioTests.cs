/*
 * Exercises the studio text and visual jobs, idea collisions and the memory check. Most tests
 * install the modules a command needs, send anonymous command objects to a BridgeHost, and read
 * back its JSON result or error message. Two tests call StudioText.Conflicts and MemoryCheck.Run
 * directly to pin down their rules without a bridge.
 */
using Toolbox.Core;

namespace Toolbox.Tests;

public sealed class StudioTests {
    [Fact]
    public void StarterSamplesVerifyThroughTheLibrary() {
        using var bridge = new BridgeHost();
        StudioSmoke.Verify(ModuleCatalog.FromStarterCatalog(Path.Combine(bridge.Data, "modules"), bridge.Starter), bridge.Starter);
    }

    [Fact]
    public void TextJobsRunThroughTheBridge() {
        using var bridge = new BridgeHost();
        bridge.Install("spec-shredder", "source-ledger");
        var spec = File.ReadAllText(Path.Combine(bridge.Starter, "spec-shredder-demo.txt"));
        var conflict = Assert.Single(bridge.Ok(new { command = "studio-conflicts", text = spec }).EnumerateArray());
        Assert.Equal((1, 2), (conflict.GetProperty("firstLine").GetInt32(), conflict.GetProperty("secondLine").GetInt32()));
        // The two choices give different messages: one mentions pressing Save, and the other
        // contains the word automatically.
        Assert.Contains("press Save", bridge.Ok(new { command = "studio-decision", text = spec, id = "1-2", value = "second" }).GetString());
        Assert.Contains("automatically", bridge.Ok(new { command = "studio-decision", text = spec, id = "1-2", value = "first" }).GetString());
        Assert.Equal("Choose a current conflict.", bridge.Error(new { command = "studio-decision", text = spec, id = "2-3", value = "first" }));

        var ledger = bridge.Ok(new { command = "studio-ledger", text = "Doors open at 7 a.m.\r\nParking is free.", value = "\r\n# Doors *open* at 7 a.m. daily." });
        Assert.Equal("1 exact · 0 to review · 1 without a source", ledger.GetProperty("summary").GetString());
        Assert.Equal("Line 2 · “# Doors *open* at 7 a.m. daily.”", ledger.GetProperty("rows")[0].GetProperty("evidence").GetString());
        // The unmatched claim is indented four spaces, followed by a blank line and the no-match
        // note. The report ends lines with \n although the input used \r\n.
        Assert.EndsWith("    Parking is free.\n\nNo matching passage.\n", ledger.GetProperty("report").GetString());
    }

    [Fact]
    public void VisualJobsRunThroughTheBridge() {
        using var bridge = new BridgeHost();
        bridge.Install("screenshot-redline", "brand-stress-test", "demo-builder");
        const string task = "Find the delivery date before paying";
        Assert.Equal(2, bridge.Ok(new { command = "studio-redline", text = task, value = "sample" }).GetArrayLength());
        var regions = new[] { new VisualRegion("Delivery date", .1, .6, .2, .03), new VisualRegion("Details", .9, .9, .2, .05) };
        // Of the two regions, only the one labelled Delivery date, which the task sentence names,
        // gets a note.
        var note = Assert.Single(bridge.Ok(new { command = "studio-redline", text = task, regions }).EnumerateArray());
        Assert.Equal("Delivery date", note.GetProperty("region").GetProperty("label").GetString());

        var brand = bridge.Ok(new { command = "studio-brand", paths = new[] { "640", "100" }, text = "#51b59d", value = "#182130" });
        Assert.Contains("96 × 15 px", brand.GetProperty("rows")[0].GetProperty("detail").GetString());
        Assert.Equal("Choose a readable logo image.", bridge.Error(new { command = "studio-brand", paths = new[] { "wide" }, text = "#51b59d", value = "#182130" }));
        Assert.Contains("18–20 s", bridge.Ok(new { command = "studio-demo", text = "Cutroom", paths = StudioVisual.DemoCaptions }).GetString());
    }

    [Fact]
    public void CollisionsAndMemoryRunThroughTheBridge() {
        using var bridge = new BridgeHost();
        bridge.Install("idea-collisions", "memory-check");
        var report = bridge.Ok(new { command = "idea-collisions", text = "Bees map gardens by scent.\n\nGardens planted by scent draw bees.\nScent fades in rain.\nTrains run late." });
        var connection = Assert.Single(report.GetProperty("connections").EnumerateArray());
        Assert.Equal((1, 3), (connection.GetProperty("first").GetProperty("line").GetInt32(), connection.GetProperty("second").GetProperty("line").GetInt32()));
        // Shared terms come back lowercased and in alphabetical order.
        Assert.Equal(["bees", "gardens", "scent"], connection.GetProperty("sharedTerms").EnumerateArray().Select(term => term.GetString()));
        Assert.Equal(2, report.GetProperty("unsupported").GetArrayLength());

        var memory = bridge.Ok(new { command = "memory-check", text = $"The bridge opened in 1932. Its arch spans the harbour.\n{MemoryCheck.Marker}\nThe bridge opened in 1932, I think. It was painted grey." });
        Assert.Equal("The bridge opened in 1932, I think.", Assert.Single(memory.GetProperty("recalled").EnumerateArray()).GetProperty("second").GetProperty("text").GetString());
        Assert.Equal("Its arch spans the harbour.", Assert.Single(memory.GetProperty("missed").EnumerateArray()).GetProperty("text").GetString());
        Assert.Equal(3, Assert.Single(memory.GetProperty("unsupported").EnumerateArray()).GetProperty("line").GetInt32());
        Assert.Equal($"Add {MemoryCheck.Marker} on its own line between the source and what you recall.", bridge.Error(new { command = "memory-check", text = "Only the source." }));
    }

    [Fact]
    public void ConflictsNeedTheSameSubjectAndOppositeTerms() {
        // A conflict needs the same subject and an opposing term. The first pair has can and
        // can't, the second has no negation, and the third changes the subject despite never.
        Assert.Single(StudioText.Conflicts("Guests can edit shared boards.\nGuests can't edit shared boards."));
        Assert.Empty(StudioText.Conflicts("Guests can edit shared boards.\nGuests edit shared boards on tablets."));
        Assert.Empty(StudioText.Conflicts("Guests can edit shared boards.\nAdmins never delete files."));
    }

    /// <summary>
    /// The three inputs (two markers, nothing above the marker, nothing below it) give their
    /// messages in this order. Select is lazy and runs when Assert.Equal enumerates it.
    /// </summary>
    [Fact]
    public void MemoryCheckNeedsOneMarkerBetweenTwoTexts() =>
        Assert.Equal(["Keep exactly one recall marker.", "Add the source text above the recall marker.", "Add what you recall below the recall marker."],
            new[] { $"A.\n{MemoryCheck.Marker}\nB.\n{MemoryCheck.Marker}", $"{MemoryCheck.Marker}\nB.", $"A.\n{MemoryCheck.Marker}" }
                .Select(text => Assert.Throws<ArgumentException>(() => MemoryCheck.Run(text)).Message));
}
