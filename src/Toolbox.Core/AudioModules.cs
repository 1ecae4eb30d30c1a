/*
 * Turns WAV loops into advisory text reports and level-matched preview clips. Run picks a module
 * by id and by the number of paths, and it uses synthetic demo loops when no paths are given.
 * Sample Detective measures the whole loop, finds attacks in 20 ms windows and estimates a pulse
 * from the gaps between them. It then attaches an arrangement idea to each of three 4-second
 * excerpts. Mix A/B aligns two bounces by correlating their level envelopes, matches their levels,
 * and reports the half-second windows whose level or brightness differs most. LoopAudio decodes
 * the WAV files, and every range it measures or clips is clamped.
 */
using System.Buffers.Binary;
using System.Globalization;

namespace Toolbox.Core;

/// <summary>Deterministic, advisory local audio calculations — never generative.</summary>
public static class AudioModules
{
    public const string Detective = "sample-detective";
    public const string Compare = "mix-ab";
    /// <summary>
    /// Length in seconds of each window Mix A/B compares, which is 24000 frames at 48 kHz.
    /// </summary>
    private const double Window = .5;

    /// <summary>
    /// Zero paths runs the demo, one path suits Sample Detective and two suit Mix A/B. Any other id
    /// or count, such as one path for Mix A/B, falls through to the exception. The compare demo
    /// uses the plain demo loop as A and the altered one as B.
    /// </summary>
    public static AudioReport Run(string id, string[] paths) =>
      (id, paths.Length) switch
      {
          (Detective, 0 or 1) => Describe(paths.Length == 0 ? Demo(false) : LoopAudio.Read(paths[0])),
          (Compare, 0 or 2) => CompareMix(
              paths.Length == 0 ? Demo(false) : LoopAudio.Read(paths[0]),
              paths.Length == 0 ? Demo(true) : LoopAudio.Read(paths[1])),
          _ => throw new ArgumentException("Choose the required WAV files or load the demo.")
      };

    /// <summary>
    /// Builds the Sample Detective report from whole-loop figures, the attack list, a tempo line
    /// and three idea texts. Measured thresholds choose each idea, and each is paired with one
    /// 4-second excerpt.
    /// </summary>
    private static AudioReport Describe(LoopAudio audio)
    {
        var whole = audio.Measure(0, audio.Frames);
        // A peak under 0.002 (about -54 dBFS) rejects the loop before any ratio below can divide
        // by a near-zero RMS.
        if (whole.Peak < .002) throw new InvalidDataException("The loop is nearly silent. Choose an audible loop.");
        // Attack windows are a fiftieth of a second, so 960 frames at 48 kHz. A trailing partial
        // window is never measured.
        var step = audio.Rate / 50;
        var onsets = new List<int>();
        var previous = 0.0;
        for (var start = 0; start + step <= audio.Frames; start += step)
        {
            var level = audio.Measure(start, step).Rms;
            // A window counts as an attack when three things hold. It is louder than both 0.006
            // and a quarter of the loop's RMS, it is at least 1.9 times the previous window, and
            // it lies at least Rate / 5 frames (200 ms) after the last attack. The previous level
            // is updated on every window, accepted or not, so a slow swell never qualifies.
            if (level > Math.Max(.006, whole.Rms * .25) && level > previous * 1.9 &&
                (onsets.Count == 0 || start - onsets[^1] >= audio.Rate / 5)) onsets.Add(start);
            previous = level;
        }
        var tempo = "No reliable pulse estimate. Tap the beat in your DAW before arranging.";
        // Five attacks give four gaps, the fewest the estimate accepts.
        if (onsets.Count >= 5)
        {
            var gaps = onsets.Zip(onsets.Skip(1)).Select(pair => (pair.Second - pair.First) / (double)audio.Rate).ToArray();
            var sorted = gaps.OrderBy(static gap => gap).ToArray();
            // With an even count this takes the upper of the two middle gaps, not their mean.
            // Example: gaps of 0.6, 0.6, 0.6 and 1.2 s give a middle of 0.6 s, and 60 / 0.6 is 100
            // BPM.
            var middle = sorted[sorted.Length / 2];
            var bpm = 60 / middle;
            // The pulse is reported only between 60 and 190 BPM, and only when at least 72% of the
            // gaps lie within 45 ms of the middle gap. In the example, three of four gaps (75%)
            // do, so it passes.
            if (bpm is >= 60 and <= 190 && gaps.Count(gap => Math.Abs(gap - middle) < .045) >= gaps.Length * .72)
                tempo = string.Create(CultureInfo.InvariantCulture, $"Recurring pulse around {bpm:F0} BPM. Check it against your session grid.");
        }
        // Peak-to-RMS ratio in dB. At 12 dB or more, the loop has distinct loud hits with quieter
        // space between them.
        var crest = Db(whole.Peak / whole.Rms);
        var build = crest >= 12 ? "Use the gaps between its loud hits for a counter-melody. Bring the full loop in at bar 5." :
          "Low-pass the loop for four bars. Open the filter at bar 5 and use a short fill as the transition.";
        // More than 1.25 attacks per second of audio favors thinning the loop in the verse.
        var verse = onsets.Count / audio.Seconds > 1.25 ? "Mute every second bar of the loop in the verse. Answer those gaps with a bass or vocal phrase." :
          "Keep the loop intact through the verse. Add a kick and short hat pattern for the hook.";
        // Bright compares sample-to-sample change with level (see Measure), so a value above 0.23
        // means the loop carries more treble.
        var doubled = whole.Bright > .23 ? "Resample a short passage, roll off the top, and use it as a bridge before restoring the original." :
          "Duplicate a short passage at the octave and automate a high-pass sweep into the last hook.";
        var excerpts = MeasureExcerpts(audio, onsets);
        // The audible check above guarantees Frames is above zero, so there is always at least one
        // excerpt.
        var first = excerpts[0];
        // Takes the excerpt after the first with the most attacks, and ties go to the higher peak
        // rounded to 0.1 dB. A loop of four seconds or less has only the first excerpt, which
        // DefaultIfEmpty then supplies.
        var rhythmic = excerpts.Skip(1).DefaultIfEmpty(first).OrderByDescending(excerpt => excerpt.Attacks).ThenByDescending(excerpt => Math.Round(Db(excerpt.Peak), 1)).First();
        var quietest = excerpts.OrderBy(excerpt => Math.Round(Db(excerpt.Rms), 1)).ToArray();
        // Records compare by value, so this skips excerpts equal to the two already used and any
        // below 0.002 RMS, then takes the quietest of the rest. If none remains, it repeats the
        // overall quietest excerpt.
        var breakdown = quietest.FirstOrDefault(excerpt => excerpt.Rms > .002 && excerpt != first && excerpt != rhythmic) ?? quietest[0];
        var summary =
          string.Create(CultureInfo.InvariantCulture, $"{audio.Seconds:F2} seconds · {audio.Channels} channel(s) · {audio.Rate:N0} Hz\n") +
          string.Create(CultureInfo.InvariantCulture, $"Peak {Db(whole.Peak):F1} dBFS · Crest factor {crest:F1} dB · {onsets.Count} strong attacks\n{tempo}") + "\n\n" +
          Describe("Build-up", first, build) + "\n\n" +
          Describe("Call and response", rhythmic, verse) + "\n\n" +
          Describe("Breakdown and return", breakdown, doubled);
        // The preview is at most the first eight seconds, and the difference list stays empty.
        return new AudioReport(summary, [], audio.Clip(0, Math.Min(audio.Frames, audio.Rate * 8)));

        string Describe(string title, SampleExcerpt excerpt, string idea) =>
          string.Create(CultureInfo.InvariantCulture, $"{title}\nMeasured excerpt: {excerpt.Start / (double)audio.Rate:F3}–{excerpt.End / (double)audio.Rate:F3} s · {excerpt.Attacks} strong attacks · peak {Db(excerpt.Peak):F1} dBFS\n{idea}");
    }

    /// <summary>
    /// Frame range [Start, End) of one 4-second block, with the attacks counted inside it and its
    /// measured level.
    /// </summary>
    private sealed record SampleExcerpt(int Start, int End, int Attacks, double Peak, double Rms);

    /// <summary>
    /// Onsets are in ascending order, so a single cursor walks them across consecutive blocks and
    /// each attack lands in exactly one block. At 48 kHz a block is 192000 frames, and a 10 s loop
    /// yields blocks of 4, 4 and 2 seconds.
    /// </summary>
    private static IReadOnlyList<SampleExcerpt> MeasureExcerpts(LoopAudio audio, IReadOnlyList<int> onsets)
    {
        var length = 4 * audio.Rate;
        var excerpts = new List<SampleExcerpt>();
        var next = 0;
        for (var start = 0; start < audio.Frames; start += length)
        {
            var end = Math.Min(start + length, audio.Frames);
            var attacks = 0;
            while (next < onsets.Count && onsets[next] < end) { attacks++; next++; }
            var measurement = audio.Measure(start, end - start);
            excerpts.Add(new SampleExcerpt(start, end, attacks, measurement.Peak, measurement.Rms));
        }
        return excerpts;
    }

    /// <summary>
    /// Rejects mismatched sample rates and bounces shorter than two seconds. After that, A and B
    /// are compared only over their aligned overlap.
    /// </summary>
    private static AudioReport CompareMix(LoopAudio a, LoopAudio b)
    {
        if (a.Rate != b.Rate) throw new ArgumentException("Export both bounces at the same sample rate to compare them.");
        if (Math.Min(a.Seconds, b.Seconds) < 2) throw new ArgumentException("Choose two WAV files at least two seconds long.");
        var coarse = a.Rate / 20;
        // Offset is in frames and is positive when B's material starts later than A's. The overlap
        // starts that many frames into whichever file is late.
        var offset = Align(a, b, coarse);
        var startA = Math.Max(0, -offset);
        var startB = Math.Max(0, offset);
        var shared = Math.Min(a.Frames - startA, b.Frames - startB);
        var sharedA = a.Measure(startA, shared);
        var sharedB = b.Measure(startB, shared);
        if (Math.Max(sharedA.Rms, sharedB.Rms) < .001) throw new InvalidDataException("Both bounces are nearly silent.");
        // The gains only turn the louder bounce down to the quieter one's RMS and never boost
        // either. Example: A at 0.2 and B at 0.1 RMS give gainA 0.5 and gainB 1. If either side is
        // below 0.001, both gains stay at 1.
        var gainA = sharedA.Rms > .001 && sharedB.Rms > .001 ? Math.Min(1, sharedB.Rms / sharedA.Rms) : 1;
        var gainB = sharedA.Rms > .001 && sharedB.Rms > .001 ? Math.Min(1, sharedA.Rms / sharedB.Rms) : 1;
        var stepFrames = (int)(a.Rate * Window);
        var differences = new List<AudioDifference>();
        // The loop runs only while more than half a window of overlap remains. The last measured
        // window can therefore be short, and a tail under half a window is dropped.
        for (var position = 0; position + stepFrames / 2 < shared; position += stepFrames)
        {
            var len = Math.Min(stepFrames, shared - position);
            var ma = a.Measure(startA + position, len);
            var mb = b.Measure(startB + position, len);
            if (Math.Max(ma.Rms, mb.Rms) < .004) continue;
            // Level and tone are B over A in dB, with level taken after gain matching. The 0.0001
            // floors keep a silent side from producing an infinite ratio.
            var level = Db(Math.Max(mb.Rms * gainB, .0001) / Math.Max(ma.Rms * gainA, .0001));
            var tone = Db(Math.Max(mb.Bright, .0001) / Math.Max(ma.Bright, .0001));
            // A window is reported only if it differs by at least 2 dB in level or 1.8 dB in
            // brightness.
            if (Math.Abs(level) < 2 && Math.Abs(tone) < 1.8) continue;
            var region = new AudioDifference((startA + position) / (double)a.Rate, (startA + position + len) / (double)a.Rate, level, tone);
            // Back-to-back windows merge into one region spanning both, which keeps the figures of
            // the stronger window. Both times come from the same integer arithmetic, so End equals
            // Start exactly for adjacent windows.
            if (differences.Count > 0 && differences[^1].End == region.Start)
            {
                var previous = differences[^1];
                var stronger = Strength(region) > Strength(previous) ? region : previous;
                differences[^1] = stronger with { Start = previous.Start, End = region.End };
            }
            else differences.Add(region);
        }
        // At most the five strongest regions are shown, strongest first, and each gets its own
        // preview pair.
        var shown = differences.OrderByDescending(Strength).Take(5).ToArray();
        var previews = shown.Select(region => Preview(region)).ToArray();
        // With no regions, the preview falls back to the start of the overlap.
        var first = previews.FirstOrDefault() ?? PreviewFrom(startA);
        // The offset is written in milliseconds with an explicit sign, and the B RMS figure is the
        // raw ratio before gain matching.
        return new AudioReport(
          string.Create(CultureInfo.InvariantCulture, $"B offset {offset * 1000.0 / a.Rate:+0;-0;0} ms · B RMS {Db(Math.Max(sharedB.Rms, .0001) / Math.Max(sharedA.Rms, .0001)):+0.0;-0.0;0.0} dB relative to A\nOverlap {shared / (double)a.Rate:F2} s · A {a.Seconds:F2} s / B {b.Seconds:F2} s") +
          (shown.Length == 0 ? "\nNo strong level or brightness changes in the overlap.\n" + first.Location : "\nLevel-matched clips begin just before the selected change when possible."),
          shown, first.A, first.B, previews, offset / (double)a.Rate);

        // Example: a region with a +3 dB level change and a -1 dB tone change scores 4.
        static double Strength(AudioDifference region) => Math.Abs(region.LevelChange) + Math.Abs(region.ToneChange);

        AudioPreview Preview(AudioDifference region) => PreviewFrom((int)Math.Round(region.Start * a.Rate));

        // A preview starts a quarter second before the focus but not before the overlap. It lasts
        // up to two seconds and stops at the end of the overlap. B's clip starts at the same point
        // shifted by the offset, and both clips carry the matching gains.
        AudioPreview PreviewFrom(int focus)
        {
            var start = Math.Max(startA, focus - a.Rate / 4);
            var length = Math.Min(2 * a.Rate, startA + shared - start);
            return new AudioPreview(start / (double)a.Rate, (start + offset) / (double)a.Rate, length / (double)a.Rate,
              a.Clip(start, length, gainA), b.Clip(start + offset, length, gainB));
        }
    }

    /// <summary>
    /// Estimates B's delay against A by correlating the block-to-block changes of their 50 ms RMS
    /// envelopes, so attacks line up regardless of overall level. At most 1200 blocks are read. The
    /// shift is searched up to 30 blocks either way (1.5 s), and never more than a fifth of the
    /// blocks.
    /// </summary>
    private static int Align(LoopAudio a, LoopAudio b, int step)
    {
        var frames = Math.Min(Math.Min(a.Frames, b.Frames) / step, 1200);
        var limit = Math.Min(30, frames / 5);
        var first = Enumerable.Range(0, frames).Select(i => a.Measure(i * step, step).Rms).ToArray();
        var second = Enumerable.Range(0, frames).Select(i => b.Measure(i * step, step).Rms).ToArray();
        var best = double.NegativeInfinity;
        var bestOffset = 0;
        for (var offset = -limit; offset <= limit; offset++)
        {
            double dot = 0, firstPower = 0, secondPower = 0;
            // Starting at limit + 1 and stopping limit blocks short of the end keeps index +
            // offset - 1 and index + offset inside both arrays for every offset searched.
            for (var index = limit + 1; index < frames - limit; index++)
            {
                var firstChange = first[index] - first[index - 1];
                var secondChange = second[index + offset] - second[index + offset - 1];
                dot += firstChange * secondChange;
                firstPower += firstChange * firstChange;
                secondPower += secondChange * secondChange;
            }
            // Normalized correlation minus 0.002 per block of shift, so a near tie goes to the
            // smaller offset. The 1e-12 floor avoids dividing by zero on flat envelopes.
            var score = dot / Math.Sqrt(Math.Max(firstPower * secondPower, 1e-12)) - Math.Abs(offset) * .002;
            if (score > best) { best = score; bestOffset = offset; }
        }
        // A best score below 0.2 means no usable match, so the method returns zero. Otherwise the
        // block shift is converted to frames.
        return best >= .2 ? bestOffset * step : 0;
    }

    /// <summary>
    /// Converts an amplitude ratio to decibels, floored at 1e-6 so that zero reads -120 dB instead
    /// of negative infinity.
    /// </summary>
    private static double Db(double value) => 20 * Math.Log10(Math.Max(value, 1e-6));

    /// <summary>
    /// Synthesizes 19.2 s of mono audio at 24 kHz, with a kick and a decaying bass every 0.6 s (100
    /// BPM) and the bass pitch switching every four beats. The alternate version starts 4800 frames
    /// (0.2 s) late. It also drops beats 5 to 7 to 0.45 level and lifts beats 16 to 23 to 1.28 with
    /// an added hat.
    /// </summary>
    private static LoopAudio Demo(bool alternate)
    {
        var extra = alternate ? 4800 : 0;
        var data = new float[460800 + extra];
        for (var i = extra; i < data.Length; i++)
        {
            var time = (i - extra) / 24000.0;
            var beat = (int)(time / .6);
            var local = time % .6;
            var note = beat % 8 < 4 ? 130.81 : 110.00;
            var kick = 0.37 * Math.Sin(Math.PI * 2 * (49 * local + 3 * (1 - Math.Exp(-20 * local)))) * Math.Exp(-24 * local);
            var bass = 0.11 * Math.Sin(Math.PI * 2 * note * local) * Math.Exp(-8 * local);
            var hat = alternate && beat >= 16 && beat < 24 ? 0.17 * Math.Sin(Math.PI * 2 * 1900 * local) * Math.Exp(-9 * local) : 0;
            var level = alternate && beat >= 5 && beat < 8 ? .45 : alternate && beat >= 16 && beat < 24 ? 1.28 : 1.0;
            data[i] = (float)((bass + kick + hat) * level);
        }
        return new LoopAudio(24000, 1, data);
    }
}

/// <summary>
/// Checks that each audio module's package verifies, installs and reproduces its demo result. It
/// then checks that uninstalling one module leaves the other installed.
/// </summary>
public static class AudioModulesSmoke
{
    public static void Verify(ModuleCatalog catalog, string root)
    {
        foreach (var id in new[] { AudioModules.Detective, AudioModules.Compare })
        {
            var package = ModuleCatalog.ReadPackage(Path.Combine(root, id + ".toolboxmodule"));
            var manifest = catalog.Verify(package);
            catalog.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
            var report = AudioModules.Run(id, []);
            // The detective demo must report its 100 BPM pulse and a breakdown, and the compare
            // demo must flag a region starting between 8 and 15 s, where B's hat section lies. A
            // preview longer than the 44-byte header means the clip holds samples.
            var ok = id == AudioModules.Detective
              ? report.Summary.Contains("100 BPM", StringComparison.Ordinal) && report.Summary.Contains("Breakdown and return", StringComparison.Ordinal)
              : report.Differences.Any(region => region.Start is >= 8 and <= 15) && report.PreviewB is { Length: > 44 };
            if (catalog.Installed(id) is null || !ok || report.PreviewA is not { Length: > 44 })
                throw new InvalidDataException("The installed audio module did not produce its demo result.");
        }
        catalog.Uninstall(AudioModules.Detective);
        if (catalog.Installed(AudioModules.Detective) is not null || catalog.Installed(AudioModules.Compare) is null)
            throw new InvalidDataException("Removing Sample Detective affected Mix A/B.");
        catalog.Uninstall(AudioModules.Compare);
        if (catalog.Installed(AudioModules.Compare) is not null)
            throw new InvalidDataException("Mix A/B is still installed.");
    }
}

/// <summary>Interleaved floating-point samples of one loop or bounce, as read from a PCM WAV file.</summary>
public sealed class LoopAudio(int rate, int channels, float[] samples)
{
    public int Rate { get; } = rate;
    public int Channels { get; } = channels;
    /// <summary>
    /// Only whole frames count, so a leftover sample in stereo data is ignored.
    /// </summary>
    public int Frames => samples.Length / Channels;
    public double Seconds => Frames / (double)Rate;

    /// <summary>
    /// Walks the RIFF chunks after the 12-byte header, takes the format from the fmt chunk and
    /// decodes the first data chunk that follows it. A data chunk that comes before any format
    /// chunk is skipped.
    /// </summary>
    public static LoopAudio Read(string wavPath)
    {
        if (!File.Exists(wavPath)) throw new FileNotFoundException("Choose a WAV file that exists.");
        var bytes = File.ReadAllBytes(wavPath);
        if (bytes.Length < 12 || !bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !bytes.AsSpan(8, 4).SequenceEqual("WAVE"u8))
            throw new InvalidDataException("Choose a PCM WAV file.");
        int format = 0, channels = 0, rate = 0, bits = 0;
        for (var at = 12; at + 8 <= bytes.Length;)
        {
            // A declared size larger than the file is clamped to the bytes that remain, so a
            // truncated file decodes what it has.
            var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at + 4)), (uint)(bytes.Length - at - 8));
            var body = bytes.AsSpan(at + 8, size);
            if (bytes.AsSpan(at, 4).SequenceEqual("fmt "u8) && size >= 16)
            {
                format = BinaryPrimitives.ReadUInt16LittleEndian(body);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
                rate = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(body[14..]);
                // For WAVE_FORMAT_EXTENSIBLE, the real format code is the first two bytes of the
                // sub-format field at body offset 24.
                if (format == 0xFFFE && size >= 26) format = BinaryPrimitives.ReadUInt16LittleEndian(body[24..]);
            }
            else if (bytes.AsSpan(at, 4).SequenceEqual("data"u8) && format != 0)
            {
                if (channels is not (1 or 2) || rate <= 0) throw new InvalidDataException("Choose a mono or stereo WAV file.");
                var width = (format, bits) switch
                {
                    (1, 16) => 2,
                    (1, 24) => 3,
                    (3, 32) => 4,
                    _ => throw new InvalidDataException("Choose a 16-bit or 24-bit PCM or a 32-bit float WAV file.")
                };
                // The sample count is rounded down to whole frames. 16-bit and 24-bit integers are
                // scaled into [-1, 1), and 32-bit floats pass through unchanged.
                var data = new float[size / (width * channels) * channels];
                for (var i = 0; i < data.Length; i++)
                {
                    var sample = body.Slice(i * width, width);
                    // The 24-bit case assembles three little-endian bytes, then shifts left and
                    // arithmetically right by 8 to extend the sign. For example, bytes 00 00 80
                    // decode to -8388608, which is -1.0.
                    data[i] = width switch
                    {
                        2 => BinaryPrimitives.ReadInt16LittleEndian(sample) / 32768f,
                        3 => ((sample[0] | sample[1] << 8 | sample[2] << 16) << 8 >> 8) / 8388608f,
                        _ => BinaryPrimitives.ReadSingleLittleEndian(sample)
                    };
                }
                return new LoopAudio(rate, channels, data);
            }
            // Chunks are padded to an even length, so an odd size skips one extra byte.
            at += 8 + size + (size & 1);
        }
        throw new InvalidDataException("Choose a PCM WAV file.");
    }

    /// <summary>
    /// Returns the peak, RMS and a brightness figure over a clamped frame range. Brightness is the
    /// RMS of each sample's change from the same channel in the previous frame, divided by the RMS,
    /// halved and capped at 1. A full-scale signal flipping between +1 and -1 changes by 2 per
    /// frame and scores 1, while a slow sine scores near 0.
    /// </summary>
    public AudioLevel Measure(int start, int frames)
    {
        var (first, end) = Range(start, frames);
        double peak = 0, power = 0, change = 0;
        for (var i = first * Channels; i < end * Channels; i++)
        {
            peak = Math.Max(peak, Math.Abs(samples[i]));
            power += samples[i] * (double)samples[i];
            // The first frame of the range has no predecessor and adds no change, which is why the
            // divisor below is count - Channels.
            var step = i >= (first + 1) * Channels ? samples[i] - (double)samples[i - Channels] : 0;
            change += step * step;
        }
        var count = (end - first) * Channels;
        var rms = count == 0 ? 0 : Math.Sqrt(power / count);
        var changeRms = count <= Channels ? 0 : Math.Sqrt(change / (count - Channels));
        return new AudioLevel(peak, rms, rms == 0 ? 0 : Math.Min(1, changeRms / rms / 2));
    }

    /// <summary>
    /// Writes the clamped range as a 16-bit PCM WAV with a 44-byte header. Gain scales each sample
    /// before it is clamped to [-1, 1] and multiplied by 32767.
    /// </summary>
    public byte[] Clip(int start, int frames, double gain = 1)
    {
        var (first, end) = Range(start, frames);
        var count = (end - first) * Channels;
        var wav = new byte[44 + count * 2];
        var header = wav.AsSpan();
        "RIFF"u8.CopyTo(header);
        // The RIFF size counts everything after the first 8 bytes, which is 36 header bytes plus
        // the data.
        BinaryPrimitives.WriteInt32LittleEndian(header[4..], 36 + count * 2);
        "WAVEfmt "u8.CopyTo(header[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(header[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(header[20..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(header[22..], (short)Channels);
        BinaryPrimitives.WriteInt32LittleEndian(header[24..], Rate);
        // Byte rate and block align both assume 2 bytes per sample.
        BinaryPrimitives.WriteInt32LittleEndian(header[28..], Rate * Channels * 2);
        BinaryPrimitives.WriteInt16LittleEndian(header[32..], (short)(Channels * 2));
        BinaryPrimitives.WriteInt16LittleEndian(header[34..], 16);
        "data"u8.CopyTo(header[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(header[40..], count * 2);
        for (var i = 0; i < count; i++)
            BinaryPrimitives.WriteInt16LittleEndian(header[(44 + i * 2)..], (short)Math.Round(Math.Clamp(samples[first * Channels + i] * gain, -1, 1) * 32767));
        return wav;
    }

    /// <summary>
    /// Clamps start into [0, Frames] and the end into [first, Frames], adding in long so a huge
    /// frame count cannot overflow. A negative count yields an empty range.
    /// </summary>
    private (int First, int End) Range(int start, int frames)
    {
        var first = Math.Clamp(start, 0, Frames);
        return (first, (int)Math.Clamp((long)start + frames, first, Frames));
    }
}

public readonly record struct AudioLevel(double Peak, double Rms, double Bright);
