/*
 * Drives the audio modules through the bridge using WAV files generated in a temporary folder for
 * each test. Write builds the header and samples by hand, so each test sets the rate, channel
 * count, bit depth and content exactly, and Loop gives a rhythmic signal whose alignment is known.
 * The tests check tempo and peak reporting, alignment and loudness comparison of two bounces, and
 * the errors for a missing module, non-audio, silence, mismatched rates and too few files.
 */
using Toolbox.Core;

namespace Toolbox.Tests;

public sealed class AudioTests : IDisposable {
    /// <summary>
    /// xunit creates a new instance for each test, so every test gets its own folder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("toolbox-audio-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public void AudioSmokePassesOnStarterFolder() {
        using var bridge = new BridgeHost();
        AudioModulesSmoke.Verify(ModuleCatalog.FromStarterCatalog(Path.Combine(bridge.Data, "modules"), bridge.Starter), bridge.Starter);
    }

    [Fact]
    public void SampleDetectiveFindsThePulseOfTheDemoAndOfAWav() {
        using var bridge = new BridgeHost();
        bridge.Install("sample-detective");
        var demo = bridge.Ok(new { command = "audio-report", id = "sample-detective" });
        Assert.Contains("100 BPM", demo.GetProperty("summary").GetString());
        // 24-bit stereo, a ±0.5 square burst every half second: 120 BPM, peak exactly -6.0 dBFS when negatives decode right.
        var wav = Write("beat.wav", 48000, 2, 24, 10, time => time % .5 < .1 ? (time * 400 % 2 < 1 ? .5f : -.5f) : 0);
        var summary = bridge.Ok(new { command = "audio-report", id = "sample-detective", paths = new[] { wav } }).GetProperty("summary").GetString();
        // 10 s at 48000 Hz stereo gives the first line; a peak of ±0.5 is 20·log10(0.5) ≈ -6.02
        // dBFS, shown as -6.0.
        Assert.StartsWith("10.00 seconds · 2 channel(s) · 48,000 Hz\nPeak -6.0 dBFS", summary);
        Assert.Contains("Recurring pulse around 120 BPM", summary);
    }

    [Fact]
    public void MixAbAlignsTwoBouncesAndFindsTheLouderPassage() {
        using var bridge = new BridgeHost();
        bridge.Install("mix-ab");
        // B is a 32-bit float bounce of A's 16-bit loop, 100 ms late and 6 dB louder from 6 to 7.5 s of A.
        var a = Write("a.wav", 24000, 1, 16, 12, Loop);
        // Shifting the argument by 0.1 delays B by 100 ms; because the gain window tests time -
        // .1, B is louder from 6.1 to 7.6 s on its own timeline.
        var b = Write("b.wav", 24000, 1, 32, 12.1, time => time < .1 ? 0 : Loop(time - .1) * (time - .1 is >= 6 and < 7.5 ? 2 : 1));
        var result = bridge.Ok(new { command = "audio-report", id = "mix-ab", paths = new[] { a, b } });
        Assert.StartsWith("B offset +100 ms", result.GetProperty("summary").GetString());
        var strongest = result.GetProperty("differences")[0];
        // The start must fall within half a second of 6 s, where the louder passage begins in A's
        // time.
        Assert.Equal(6, strongest.GetProperty("start").GetDouble(), .5);
        // Doubling the amplitude is about +6 dB, so more than 3 is a loose lower bound.
        Assert.True(strongest.GetProperty("levelChange").GetDouble() > 3);
        Assert.Equal(result.GetProperty("differences").GetArrayLength(), result.GetProperty("regionPreviews").GetArrayLength());
        // A WAV header alone is 44 bytes, so a longer decoded preview also carries samples.
        Assert.True(Convert.FromBase64String(result.GetProperty("previewB").GetString()!).Length > 44);
    }

    [Fact]
    public void AudioReportRefusesWhatItCannotMeasure() {
        using var bridge = new BridgeHost();
        var loop = Write("loop.wav", 24000, 1, 16, 3, Loop);
        // Audio reports are refused until an audio module is installed.
        Assert.Equal("Install the audio module before opening audio.", bridge.Error(new { command = "audio-report", id = "sample-detective" }));
        bridge.Install("sample-detective", "mix-ab");
        var text = Path.Combine(folder, "notes.wav");
        File.WriteAllText(text, "not audio");
        Assert.Equal("Choose a PCM WAV file.", bridge.Error(new { command = "audio-report", id = "sample-detective", paths = new[] { text } }));
        var silent = Write("silent.wav", 24000, 1, 16, 3, _ => 0);
        Assert.Equal("The loop is nearly silent. Choose an audible loop.", bridge.Error(new { command = "audio-report", id = "sample-detective", paths = new[] { silent } }));
        var other = Write("other.wav", 22050, 1, 16, 3, Loop);
        // 24000 Hz against 22050 Hz triggers the rate check.
        Assert.Equal("Export both bounces at the same sample rate to compare them.", bridge.Error(new { command = "audio-report", id = "mix-ab", paths = new[] { loop, other } }));
        Assert.Equal("Choose the required WAV files or load the demo.", bridge.Error(new { command = "audio-report", id = "mix-ab", paths = new[] { loop } }));
    }

    // Decaying 180 Hz hits every 0.4 s whose loudness follows a five-beat pattern, so the envelope has one clear alignment.
    static float Loop(double time) => (float)((.1 + .06 * ((int)(time / .4) % 5)) * Math.Sin(Math.PI * 2 * 180 * time) * Math.Exp(-10 * (time % .4)));

    /// <summary>
    /// Writes a 44-byte header: the RIFF size is 36 plus the data bytes, the format code is 3 for
    /// 32-bit float and 1 for integer PCM, and the byte rate is rate × channels × width. For
    /// example, 24000 Hz mono 16-bit for 3 s gives 72000 samples and 144000 data bytes.
    /// </summary>
    string Write(string name, int rate, int channels, int bits, double seconds, Func<double, float> wave) {
        var path = Path.Combine(folder, name);
        int samples = (int)(rate * seconds) * channels, width = bits / 8;
        using var wav = new BinaryWriter(File.Create(path));
        wav.Write("RIFF"u8); wav.Write(36 + samples * width); wav.Write("WAVEfmt "u8); wav.Write(16); wav.Write((short)(bits == 32 ? 3 : 1));
        wav.Write((short)channels); wav.Write(rate); wav.Write(rate * channels * width); wav.Write((short)(channels * width)); wav.Write((short)bits);
        wav.Write("data"u8); wav.Write(samples * width);
        for (var i = 0; i < samples; i++) {
            // Integer division by channels gives every channel of a frame the same time, so stereo
            // channels carry identical samples.
            var value = wave(i / channels / (double)rate);
            if (bits == 32) wav.Write(value);
            else if (bits == 16) wav.Write((short)Math.Round(value * 32767));
            else { var sample = (int)Math.Round(value * 8388608); wav.Write((byte)sample); wav.Write((short)(sample >> 8)); }
        }
        return path;
    }
}
