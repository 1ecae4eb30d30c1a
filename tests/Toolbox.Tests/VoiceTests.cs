/*
 * Covers the voice modules: drafting margin notes and bug reports from spoken text, downloading
 * the speech model, and the errors given when a module, the model or the text is missing. The
 * download test runs a loopback HttpListener, points LocalSpeech.ModelSetting first at a missing
 * path and then at a served one, and checks the saved file.
 */
using System.Net;
using System.Net.Sockets;
using Toolbox.Core;

namespace Toolbox.Tests;

public sealed class VoiceTests {
    [Fact]
    public void VoiceDraftWritesNotesAndSortsABugReport() {
        using var bridge = new BridgeHost();
        bridge.Install("margin-notes", "bug-interview");
        // Extra whitespace is collapsed, and each sentence becomes one bullet with its own ending
        // punctuation, whether or not a line break separated it.
        Assert.Equal("- Open the settings.\n- Type a name and press save!\n- Did it keep the name?",
            bridge.Ok(new { command = "voice-draft", id = "margin-notes", text = " Open the   settings. Type a name and press save!\nDid it keep the name?" }).GetString());
        // Expectation and outcome sentences leave the numbered steps, which keep their order. The
        // follow-up Then sentence stays under Actual behaviour.
        Assert.Equal("Steps to reproduce\n1. Open the settings.\n2. Type a name and press save.\n\nExpected behaviour\nI expected the name to stay.\n\n" +
            "Actual behaviour\nIt actually vanished.\nThen the window crashed.",
            bridge.Ok(new { command = "voice-draft", id = "bug-interview", text = "Open the settings. I expected the name to stay. Type a name and press save. It actually vanished. Then the window crashed." }).GetString());
        // Empty sections read Not described.
        Assert.Equal("Steps to reproduce\n1. Open the settings.\n\nExpected behaviour\nNot described.\n\nActual behaviour\nNot described.",
            bridge.Ok(new { command = "voice-draft", id = "bug-interview", text = "Open the settings." }).GetString());
    }

    [Fact]
    public async Task VoiceModelDownloadsFromTheSettingIntoTheDataFolder() {
        using var bridge = new BridgeHost();
        bridge.Install("margin-notes");
        byte[] model = "not a ggml model"u8.ToArray();
        // Port 0 yields a free port, which is released again before the HttpListener takes it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        var serving = Task.Run(async () => {
            // Exactly two requests are served, one for each download attempt below. Awaiting
            // serving later makes sure both responses were closed.
            for (var served = 0; served < 2; served++) {
                var context = await server.GetContextAsync();
                if (context.Request.Url!.AbsolutePath == "/missing") context.Response.StatusCode = 404;
                else context.Response.OutputStream.Write(model);
                context.Response.Close();
            }
        });
        // The error is kept and asserted only after the finally has cleared the setting.
        string? failed;
        try {
            Environment.SetEnvironmentVariable(LocalSpeech.ModelSetting, $"http://127.0.0.1:{port}/missing");
            failed = bridge.Error(new { command = "voice-model", id = "margin-notes" });
            Environment.SetEnvironmentVariable(LocalSpeech.ModelSetting, $"http://127.0.0.1:{port}/ggml-base.en.bin");
            Assert.True(bridge.Ok(new { command = "voice-model", id = "margin-notes" }).GetBoolean());
        } finally {
            Environment.SetEnvironmentVariable(LocalSpeech.ModelSetting, null);
        }
        await serving;
        Assert.Equal("The speech model could not be downloaded. Check the connection and try again.", failed);
        var path = LocalSpeech.ModelPath(bridge.Data);
        Assert.Equal(model, File.ReadAllBytes(path));
        // The model file is the only file in its folder, so the download leaves nothing else
        // beside it.
        Assert.Equal([path], Directory.GetFiles(Path.GetDirectoryName(path)!));
        // Whisper's native runtime loads and refuses a file that is not a ggml model.
        Assert.Equal("The speech model could not be loaded. Download it again.",
            bridge.Error(new { command = "voice-transcribe", id = "margin-notes", path = Path.Combine(bridge.Starter, VoiceSmoke.DemoRecording) }));
    }

    [Fact]
    public void VoiceCommandsSayWhatIsMissing() {
        using var bridge = new BridgeHost();
        bridge.Install("text-cleaner", "bug-interview");
        const string install = "Install this voice module before using it.";
        // An uninstalled voice module and an installed module that is not a voice module get the
        // same refusal.
        Assert.Equal(install, bridge.Error(new { command = "voice-draft", id = "margin-notes", text = "Open the settings." }));
        Assert.Equal(install, bridge.Error(new { command = "voice-draft", id = "text-cleaner", text = "Open the settings." }));
        // bug-interview is installed, but no model was downloaded in this test.
        Assert.Equal("Download the speech model before transcribing.",
            bridge.Error(new { command = "voice-transcribe", id = "bug-interview", path = Path.Combine(bridge.Starter, VoiceSmoke.DemoRecording) }));
        // Whitespace-only text counts as nothing recorded.
        Assert.Equal("Record or enter what you said before drafting.", bridge.Error(new { command = "voice-draft", id = "bug-interview", text = " \n " }));
    }
}
