/*
 * Checks the bridge's text commands end to end: action extraction with owner and deadline fields,
 * whitespace cleaning, screenshot search ranked by file name before recognised text, and grouping
 * of files with identical content. It also checks the error answers for an unknown command and for
 * text that is not JSON. One test calls TextTools directly to show that action evidence must
 * appear in the source.
 */
using Toolbox.Core;

namespace Toolbox.Tests;

public class BridgeTests {
    [Fact]
    public void ActionsAndCleanAnswerThroughTheBridge() {
        using var bridge = new BridgeHost();
        var actions = bridge.Ok(new { command = "actions", text = "Notes\n- [ ] Send the draft owner=Ana due=2026-12-20\nTODO: call the printer" });
        Assert.Equal(2, actions.GetArrayLength());
        Assert.Equal("Ana", actions[0].GetProperty("owner").GetString());
        Assert.Equal("2026-12-20", actions[0].GetProperty("deadline").GetString());
        // Whitespace runs collapse to one space, each line's ends are trimmed, and CRLF becomes
        // LF.
        Assert.Equal("a b\nc", bridge.Ok(new { command = "clean", text = "  a \t b  \r\nc" }).GetString());
    }

    [Fact]
    public void SearchRanksScreenshotsByNameThenRecognisedText() {
        using var bridge = new BridgeHost();
        var hits = bridge.Ok(new { command = "search", text = "invoice", images = new[] {
            new ImageEntry("shots/receipt.png", "Invoice 42 total"), new ImageEntry("shots/invoice-march.png", ""), new ImageEntry("shots/cat.png", "a cat") } });
        // A file-name hit ranks above a hit found only in recognised text, which scores 80; the
        // cat screenshot matches neither and is left out.
        Assert.Equal(["shots/invoice-march.png", "shots/receipt.png"], hits.EnumerateArray().Select(hit => hit.GetProperty("path").GetString()));
        Assert.Equal(80, hits[1].GetProperty("score").GetInt32());
    }

    [Fact]
    public void DuplicatesGroupsIdenticalFilesOnly() {
        using var bridge = new BridgeHost();
        string[] paths = ["a.txt", "b.txt", "c.txt", "d.txt"];
        paths = paths.Select(name => Path.Combine(bridge.Data, name)).ToArray();
        File.WriteAllText(paths[0], "same");
        File.WriteAllText(paths[1], "same");
        File.WriteAllText(paths[2], "diff");
        var groups = bridge.Ok(new { command = "duplicates", paths });
        // c.txt has unique content and d.txt was never created, so only one group of two is
        // returned.
        Assert.Equal([paths[0], paths[1]], groups.EnumerateArray().Single().EnumerateArray().Select(path => path.GetString()));
    }

    [Fact]
    public void ActionEvidenceMustStandInTheSource() {
        var source = "Meeting\naction: book the room";
        var item = TextTools.ExtractActions(source).Single();
        Assert.True(TextTools.HasSupportedEvidence(source, item));
        // Evidence changed by a single word, or reduced to whitespace, is not supported by the
        // source.
        Assert.False(TextTools.HasSupportedEvidence(source, item with { Evidence = "action: book the hall" }));
        Assert.False(TextTools.HasSupportedEvidence(source, item with { Evidence = " " }));
    }

    [Fact]
    public void UnknownCommandsAndBrokenRequestsAnswerAnError() {
        using var bridge = new BridgeHost();
        Assert.Equal("Bridge command is unsupported.", bridge.Error(new { command = "format-disk" }));
        // Only a non-empty message is required for text that is not JSON.
        Assert.NotEmpty(bridge.Error("not json"));
    }
}
