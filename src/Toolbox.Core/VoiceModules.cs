/*
 * Turns a spoken WAV recording into draft text and checks the voice modules end to end.
 * LocalSpeech downloads the Whisper model to a fixed path in the data folder and transcribes
 * offline from that file. VoiceNotes splits a transcript into sentences and formats them as bullet
 * notes or as a three-section bug report sorted by keywords. VoiceSmoke installs both voice
 * modules from the starter folder, transcribes the demo recording, checks both drafts, then
 * uninstalls them. DownloadAsync must have run before TranscribeAsync, which refuses a missing
 * model file.
 */
using System.Text.RegularExpressions;
using Whisper.net;
using Whisper.net.Wave;

namespace Toolbox.Core;

/// <summary>The local Whisper speech model: downloaded once into the data folder, then used offline.</summary>
public static class LocalSpeech {
    /// <summary>
    /// Overrides the default model address; the value must still pass SecureUri.
    /// </summary>
    public const string ModelSetting = "TOOLBOX_SPEECH_MODEL_URL";
    const string ModelName = "ggml-base.en.bin";
    const string DefaultModel = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/" + ModelName;

    public static string ModelPath(string dataRoot) => Path.Combine(dataRoot, "speech", ModelName);

    /// <summary>
    /// Streams into a uniquely named temporary file beside the model and moves it into place only
    /// after the whole body has arrived, so an interrupted download leaves any earlier model file
    /// in place.
    /// </summary>
    public static async Task DownloadAsync(string dataRoot, CancellationToken token) {
        var address = UpdateVerifier.SecureUri(Environment.GetEnvironmentVariable(ModelSetting) is { Length: > 0 } setting ? setting : DefaultModel);
        var path = ModelPath(dataRoot);
        var folder = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(folder);
        var temporary = Path.Combine(folder, $".{Guid.NewGuid():N}.download");
        try {
            using var client = new HttpClient();
            // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory
            // first.
            using var response = await client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            await using (var file = File.Create(temporary)) await response.Content.CopyToAsync(file, token);
            File.Move(temporary, path, overwrite: true);
        } catch (Exception error) when (error is HttpRequestException or IOException || error is TaskCanceledException && !token.IsCancellationRequested) {
            throw new InvalidOperationException("The speech model could not be downloaded. Check the connection and try again.");
        } finally {
            // After a successful move the temporary name no longer exists, and File.Delete does
            // nothing for a missing file.
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// Each segment is trimmed and collected in order; segments that are only a bracketed tag are
    /// then dropped and the rest joined with single spaces.
    /// </summary>
    public static async Task<string> TranscribeAsync(string modelPath, string wavPath) {
        if (!File.Exists(modelPath)) throw new InvalidOperationException("Download the speech model before transcribing.");
        if (!File.Exists(wavPath)) throw new ArgumentException("Choose a WAV recording to transcribe.");
        var texts = new List<string>();
        try {
            using var factory = WhisperFactory.FromPath(modelPath);
            await using var processor = factory.CreateBuilder().WithLanguage("en").Build();
            await using var audio = File.OpenRead(wavPath);
            await foreach (var segment in processor.ProcessAsync(audio)) texts.Add(segment.Text.Trim());
        } catch (WhisperModelLoadException) {
            throw new InvalidDataException("The speech model could not be loaded. Download it again.");
        } catch (Exception error) when (error is CorruptedWaveException or NotSupportedWaveException) {
            // Both wave-format exceptions lead the user to a 16 kHz WAV recording.
            throw new InvalidDataException("Choose a 16 kHz WAV recording.");
        }
        // Whisper marks stretches without speech with bracketed tags such as [BLANK_AUDIO].
        var transcript = string.Join(" ", texts.Where(text => text.Length > 0 && !(text.StartsWith('[') && text.EndsWith(']'))));
        // A result that ends up empty, for example a recording that produced only a [BLANK_AUDIO]
        // segment, is an error rather than an empty transcript.
        return transcript.Length > 0 ? transcript : throw new InvalidDataException("No speech was heard. Record again and speak clearly.");
    }
}

/// <summary>Drafts from a transcript: margin notes, or a bug report sorted by what was said.</summary>
public static partial class VoiceNotes {
    public const string MarginNotes = "margin-notes";
    public const string BugInterview = "bug-interview";
    public const string ExpectedHeading = "Expected behaviour";
    public const string ActualHeading = "Actual behaviour";

    /// <summary>
    /// Splits after a period, exclamation mark or question mark followed by whitespace, or at any
    /// line break, then collapses inner whitespace and drops empty pieces. For example, "Open the
    /// settings. It should save. Instead it crashed." gives three sentences: the first goes to
    /// steps, the second matches Expected, and the third matches Actual.
    /// </summary>
    public static string Draft(string voice, string transcript) {
        var sentences = SentenceEnd().Split(transcript).Select(sentence => Space().Replace(sentence, " ").Trim()).Where(sentence => sentence.Length > 0).ToArray();
        if (sentences.Length == 0) throw new ArgumentException("Record or enter what you said before drafting.");
        return voice switch {
            MarginNotes => string.Join("\n", sentences.Select(sentence => "- " + sentence)),
            BugInterview => $"Steps to reproduce\n{Section(sentences.Where(sentence => !Expected().IsMatch(sentence) && !Actual().IsMatch(sentence)).Select((sentence, index) => $"{index + 1}. {sentence}"))}\n\n" +
                $"{ExpectedHeading}\n{Section(sentences.Where(sentence => Expected().IsMatch(sentence)))}\n\n" +
                $"{ActualHeading}\n{Section(sentences.Where(sentence => !Expected().IsMatch(sentence) && Actual().IsMatch(sentence)))}",
            _ => throw new ArgumentException("Choose a voice module.")
        };

        // An empty section reads "Not described.", so all three headings always appear.
        static string Section(IEnumerable<string> lines) => lines.Any() ? string.Join("\n", lines) : "Not described.";
    }

    [GeneratedRegex(@"(?<=[.!?])\s+|[\r\n]+")]
    private static partial Regex SentenceEnd();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Space();

    /// <summary>
    /// Matches at word starts, so expected and expectation count as well.
    /// </summary>
    [GeneratedRegex(@"\b(?:expect|should)", RegexOptions.IgnoreCase)]
    private static partial Regex Expected();

    /// <summary>
    /// instead, but and actually must be whole words, while crash and error also match longer words
    /// such as crashed and errors.
    /// </summary>
    [GeneratedRegex(@"\b(?:instead|but|actually)\b|\b(?:crash|error)", RegexOptions.IgnoreCase)]
    private static partial Regex Actual();
}

public static class VoiceSmoke {
    public const string DemoRecording = "voice-demo.wav";

    public static async Task VerifyAsync(ModuleCatalog catalog, string starterRoot, string modelPath) {
        foreach (var id in new[] { VoiceNotes.MarginNotes, VoiceNotes.BugInterview }) {
            var package = ModuleCatalog.ReadPackage(Path.Combine(starterRoot, id + ".toolboxmodule"));
            // Approves exactly the capabilities each package declares, compared ordinally.
            catalog.Install(package, catalog.Verify(package).Capabilities.ToHashSet(StringComparer.Ordinal));
            if (catalog.Installed(id) is null) throw new InvalidOperationException("The voice module did not install.");
        }
        // The demo says: "Open the settings. It should save. Instead it crashed."
        var transcript = await LocalSpeech.TranscribeAsync(modelPath, Path.Combine(starterRoot, DemoRecording));
        // Case-insensitive check that the model heard the three key words before the drafts are
        // judged.
        if (!new[] { "settings", "save", "crash" }.All(word => transcript.Contains(word, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("The speech model did not recognise the demo recording.");
        var notes = VoiceNotes.Draft(VoiceNotes.MarginNotes, transcript).Split('\n');
        var report = VoiceNotes.Draft(VoiceNotes.BugInterview, transcript);
        int At(string text) => report.IndexOf(text, StringComparison.OrdinalIgnoreCase);
        // Notes must put settings and crash on different bullet lines. IndexOf finds first
        // occurrences, so the report must show settings before the Expected heading, save between
        // the two headings, and crash after the Actual heading.
        if (notes.Length < 2 || Array.FindIndex(notes, note => note.Contains("settings", StringComparison.OrdinalIgnoreCase)) == Array.FindIndex(notes, note => note.Contains("crash", StringComparison.OrdinalIgnoreCase)) ||
            !(At("settings") < At(VoiceNotes.ExpectedHeading) && At(VoiceNotes.ExpectedHeading) < At("save") && At("save") < At(VoiceNotes.ActualHeading) && At(VoiceNotes.ActualHeading) < At("crash")))
            throw new InvalidDataException("The installed voice modules did not draft the demo recording.");
        // Removing one voice module must leave the other installed.
        catalog.Uninstall(VoiceNotes.MarginNotes);
        if (catalog.Installed(VoiceNotes.MarginNotes) is not null || catalog.Installed(VoiceNotes.BugInterview) is null)
            throw new InvalidDataException("Removing Margin Notes affected Bug Interview.");
        catalog.Uninstall(VoiceNotes.BugInterview);
        if (catalog.Installed(VoiceNotes.BugInterview) is not null)
            throw new InvalidDataException("Bug Interview is still installed.");
    }
}
