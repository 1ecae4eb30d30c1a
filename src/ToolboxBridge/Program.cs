/*
 * Reads one JSON request from standard input, runs the operation named by its Command, and writes
 * one JSON envelope to standard output. The two arguments are a data directory (args[0]) and a
 * starter directory (args[1]). The module catalog, file journal and rewind sessions are built from
 * them before dispatch, and local functions inside Main capture the request, catalog and
 * arguments. Many commands first require a named module to be installed. A successful run writes
 * ok=true with the result and exits 0, and any exception writes ok=false with its message and
 * exits 1.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Toolbox.Core;

internal static class Program {
    /// <summary>
    /// Returns the process exit code, which is 0 only when the whole request succeeded.
    /// </summary>
    static async Task<int> Main(string[] args) {
        try {
            // The list pattern matches exactly two non-null arguments, so one, three or a null
            // entry is rejected.
            if (args is not [not null, not null]) throw new ArgumentException("Toolbox bridge requires a data and starter directory.");
            // All of standard input is read before any work starts, and a literal JSON null
            // deserializes to null and is rejected here.
            BridgeRequest request = JsonSerializer.Deserialize<BridgeRequest>(Console.In.ReadToEnd(), LocalJson.Options) ?? throw new InvalidDataException("Bridge request was empty.");
            ModuleCatalog catalog = ModuleCatalog.FromStarterCatalog(Path.Combine(args[0], "modules"), args[1]);
            FileJobs files = new(Path.Combine(args[0], "file-journal"));
            RewindSessions rewindSessions = new(args[0]);
            // These defaults let most commands pass non-null strings onward, but Subtitles still
            // inspects request.Value itself because value can no longer show whether a limit was
            // sent.
            string[] paths = request.Paths ?? [];
            string pattern = request.Pattern ?? "Prefix";
            string value = request.Value ?? "";
            string replacement = request.Replacement ?? "";
            // Each arm runs its operation as the switch is evaluated, and awaited arms finish
            // before the result is serialized. The catalog arm verifies every starter package,
            // orders them by title with ordinal comparison, and adds the installed version (null
            // when absent) and a rollback flag. The troubleshooting summary treats value "on" as
            // the flag. studio-decision picks the conflict whose "FirstLine-SecondLine" key equals
            // request.Id and passes whether value is "first". studio-brand needs exactly two
            // integer strings in Paths.
            object result = request.Command switch {
                "catalog" => Directory.EnumerateFiles(args[1], "*.toolboxmodule").Select(ModuleCatalog.ReadPackage).Select(catalog.Verify).OrderBy(manifest => manifest.Title, StringComparer.Ordinal)
                    .Select(manifest => new { manifest, installed = catalog.Installed(manifest.Id)?.Version, rollback = catalog.CanRollback(manifest.Id) }).ToArray(),
                "troubleshooting-summary" => TroubleshootingSummary.Create(
                    RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? ToolboxPlatform.Arm64 : ToolboxPlatform.X64,
                    value == "on", catalog),
                "install" => Install(request.Id),
                "import" => Install(request.Id, request.Path),
                "rollback" => Run(request.Id, catalog.Rollback),
                "uninstall" => Run(request.Id, catalog.Uninstall),
                "recover" => files.Recover(),
                "preview-rename" => files.Preview(FileSuggestions.Rename(paths, pattern, value, replacement)),
                "rename-presets" => WithModule("batch-renamer", () => new RenamePresets(args[0]).List()),
                "rename-preset-save" => WithModule("batch-renamer", () => new RenamePresets(args[0]).Save(request.Text ?? "", pattern, value, replacement, request.ReplacePreset)),
                "rename-preset-delete" => WithModule("batch-renamer", () => new RenamePresets(args[0]).Delete(value)),
                "folder-snapshot-save" => await WithModule("folder-snapshot", () => FolderSnapshot.SaveAsync(request.Path ?? "", value)),
                "folder-snapshot-open" => WithModule("folder-snapshot", () => FolderSnapshot.Load(request.Path ?? "").Entries.Count),
                "folder-snapshot-compare" => await WithModule("folder-snapshot", async () => { FolderComparison comparison = await FolderSnapshot.CompareAsync(request.Path ?? "", value); return new { summary = comparison.Summary, rows = comparison.Changes.Select(change => new { kind = change.Kind, path = change.Path }), report = comparison.Report() }; }),
                "preview-sort" => files.Preview(FileSuggestions.Sort(paths, "")),
                "preview-recipe" => files.Preview(FileSuggestions.Recipe(paths, new SavedRecipe(request.RenameFirst, pattern, value, replacement))),
                "apply" => files.Apply(request.Rows ?? [], cancellation: CancellationToken.None),
                "undo" => files.Undo(request.Id ?? ""),
                "rewind" => Rewind(),
                "rewind-sessions" => WithModule("rewind", rewindSessions.List),
                "rewind-session-open" => WithModule("rewind", () => rewindSessions.Open(value)),
                "rewind-session-save" => WithModule("rewind", () => rewindSessions.Save(value, request.Text ?? "", request.ReplaceSession)),
                "rewind-session-delete" => WithModule("rewind", () => rewindSessions.Delete(value)),
                "check-public-release" => await PublicReleases.Check(RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "osx-arm64" : "osx-x64"),
                "idea-collisions" => Collisions(),
                "memory-check" => Memory(),
                "subtitle-safe-area" => Subtitles(),
                "asset-attribution-pack" => WithModule("asset-attribution-pack", () => AssetAttribution.Review(request.Text ?? "")),
                "soundfont-program-audit" => WithModule("soundfont-program-audit", () => SoundFontAudit.Compare(request.Text ?? "", value)),
                "soundfont-program-list" => WithModule("soundfont-program-audit", () => SoundFontAudit.ReadList(request.Path ?? "")),
                "reading-plan-reflow" => WithModule("reading-plan-reflow", () => ReadingPlan.Build(request.Pattern ?? "", value, request.Text ?? "")),
                "audio-report" => Audio(),
                "studio-conflicts" => WithModule("spec-shredder", () => StudioText.Conflicts(request.Text ?? "")),
                "studio-decision" => WithModule("spec-shredder", () => StudioText.Decision(StudioText.Conflicts(request.Text ?? "").FirstOrDefault(item => $"{item.FirstLine}-{item.SecondLine}" == request.Id) ?? throw new ArgumentException("Choose a current conflict."), value == "first")),
                "studio-ledger" => WithModule("source-ledger", () => { var result = StudioText.MatchClaims(request.Text ?? "", value); return new { summary = result.Summary, rows = result.Rows, report = StudioText.LedgerMarkdown(result) }; }),
                "text-compare" => WithModule("text-compare", () => { var comparison = TextCompare.Run(request.Text ?? "", value); return new { summary = comparison.Summary, changes = comparison.Changes, report = comparison.Report() }; }),
                "studio-redline" => WithModule("screenshot-redline", () => StudioVisual.Inspect(request.Text ?? "", value == "sample" ? StudioVisual.RedlineSample : request.Regions ?? [])),
                "studio-demo" => WithModule("demo-builder", () => StudioVisual.Script(request.Text ?? "", paths)),
                "studio-brand" => WithModule("brand-stress-test", () => paths.Length == 2 && int.TryParse(paths[0], out int left) && int.TryParse(paths[1], out int right) ? StudioVisual.Stress(left, right, request.Text ?? "", value) : throw new ArgumentException("Choose a readable logo image.")),
                "voice-model" => await DownloadVoice(),
                "voice-transcribe" => await Transcribe(),
                "verify-voice" => await VerifyVoice(),
                "voice-draft" => VoiceNotes.Draft(Voice(), request.Text ?? ""),
                "actions" => TextTools.ExtractActions(request.Text ?? ""),
                "clean" => TextTools.Clean(request.Text ?? ""),
                "search" => Search(request.Text ?? "", request.Images ?? []),
                "duplicates" => Duplicates(paths),
                "describe-package" => catalog.Verify(ModuleCatalog.ReadPackage(request.Path ?? "")),
                _ => throw new ArgumentException("Bridge command is unsupported.")
            };
            // The action runs only after the installed check passes. For async lambdas T is a
            // Task, which the switch arm then awaits.
            T WithModule<T>(string id, Func<T> action) => catalog.Installed(id) == null ? throw new InvalidOperationException("Install this module before using its workflow.") : action();
            // Only these two module ids count as voice modules, and each must be installed. The
            // returned id selects the draft kind in VoiceNotes.Draft.
            string Voice() {
                if ((request.Id != "margin-notes" && request.Id != "bug-interview") || catalog.Installed(request.Id) == null) throw new InvalidOperationException("Install this voice module before using it.");
                return request.Id;
            }
            async Task<bool> DownloadVoice() {
                // Called only for its check, and its return value is ignored.
                Voice();
                await LocalSpeech.DownloadAsync(args[0], CancellationToken.None);
                return true;
            }
            async Task<string> Transcribe() {
                Voice();
                // The model is read from its location under the data directory.
                return await LocalSpeech.TranscribeAsync(LocalSpeech.ModelPath(args[0]), request.Path ?? "");
            }
            async Task<bool> VerifyVoice() {
                // Unlike the other voice commands, this makes no id check and hands the catalog
                // and starter directory to the verification.
                await VoiceSmoke.VerifyAsync(catalog, args[1], request.Path ?? "");
                return true;
            }
            object Audio() {
                // The same two-id gate as Voice, applied to the audio modules.
                if ((request.Id != "sample-detective" && request.Id != "mix-ab") || catalog.Installed(request.Id) == null) throw new InvalidOperationException("Install the audio module before opening audio.");
                AudioReport report = AudioModules.Run(request.Id, paths);
                // The report is flattened into plain fields, and ReportText is produced now so the
                // text is included in the JSON.
                return new { summary = report.Summary, differences = report.Differences, offsetSeconds = report.OffsetSeconds, regionPreviews = report.RegionPreviews, previewA = report.PreviewA, previewB = report.PreviewB, report = report.ReportText() };
            }

            CollisionReport Collisions() => catalog.Installed("idea-collisions") == null ? throw new InvalidOperationException("Install Idea Collisions before comparing passages.") : IdeaCollisions.Run(request.Text ?? "");
            MemoryReport Memory() => catalog.Installed("memory-check") == null ? throw new InvalidOperationException("Install Memory Check before checking a recall.") : MemoryCheck.Run(request.Text ?? "");
            SafeAreaReport Subtitles() {
                if (catalog.Installed("subtitle-safe-area") == null) throw new InvalidOperationException("Install Subtitle Safe Area before checking subtitles.");
                // A missing Value uses the default bottom edge. Otherwise NumberStyles.None
                // rejects signs, separators and inner spaces, so only the outer spaces are trimmed
                // first. For example, " 960 " gives 960, while "-5" or "9,60" raise the error.
                return request.Value == null ? SubtitleSafeArea.Run(request.Text ?? "", SubtitleSafeArea.DefaultBottomEdge) : int.TryParse(value.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int limit) ? SubtitleSafeArea.Run(request.Text ?? "", limit) : throw new ArgumentException("Enter the caption bottom edge as a whole number of pixels.");
            }
            // Fully qualified because this local function named Rewind hides the Core type.
            RewindRecap Rewind() => catalog.Installed("rewind") == null ? throw new InvalidOperationException("Install Rewind before building a recap.") : Toolbox.Core.Rewind.Run(request.Text ?? "");
            object Install(string? id, string? importedPath = null) {
                // An import uses its path as given. Otherwise the id may hold only ASCII letters,
                // digits and hyphens, so it cannot contain a path separator or dot and the file
                // name stays in the starter directory.
                string path = importedPath ?? ((id ?? throw new ArgumentException("Choose a valid module.")).All(character => char.IsAsciiLetterOrDigit(character) || character == '-')
                    ? Path.Combine(args[1], id + ".toolboxmodule") : throw new ArgumentException("Choose a valid module."));
                SignedPackage package = ModuleCatalog.ReadPackage(path);
                ModuleManifest verified = catalog.Verify(package);
                // The verified manifest id must equal the requested id. For example, a file
                // requested as "clip-tool" whose manifest names another id is rejected before
                // anything is installed.
                if (verified.Id != id) throw new InvalidDataException("Module identity does not match the reviewed package.");
                // A missing approval list becomes an empty set, and the entries are matched with
                // ordinal comparison.
                catalog.Install(package, new HashSet<string>(request.Approved ?? [], StringComparer.Ordinal));
                return verified;
            }
            Console.Write(JsonSerializer.Serialize(new { ok = true, result }, LocalJson.Options));
            return 0;
        } catch (Exception error) {
            // Only the exception message is reported, and no stack trace or type is included.
            Console.Write(JsonSerializer.Serialize(new { ok = false, error = error.Message }, LocalJson.Options));
            return 1;
        }
    }

    /// <summary>
    /// A null id is rejected before the change runs. Returning true gives rollback and uninstall a
    /// result to serialize.
    /// </summary>
    internal static bool Run(string? id, Action<string> change) { change(id ?? throw new ArgumentException("Choose a valid module.")); return true; }

    /// <summary>
    /// The score uses the query, the file name without its extension and the image's text. The
    /// snippet is capped at 280 characters. Items scoring zero or less are dropped and at most 40
    /// are kept, highest first, with ties in input order.
    /// </summary>
    internal static object Search(string query, IReadOnlyList<ImageEntry> images) => images
        .Select(item => new { path = item.Path, score = ScreenshotSearch.Score(query, Path.GetFileNameWithoutExtension(item.Path), item.Text), snippet = ScreenshotSearch.Snippet(query, item.Text, 280) })
        .Where(item => item.score > 0).OrderByDescending(item => item.score).Take(40).ToArray();

    /// <summary>
    /// Missing files and reparse points are skipped. Files are grouped by length first, so only
    /// those sharing a size are hashed. For example, with sizes 10, 10 and 20 bytes, only the two
    /// 10-byte files are read. Each output group lists two or more paths sorted ordinally.
    /// </summary>
    internal static object Duplicates(string[] paths) => paths
        .Select(path => new FileInfo(path)).Where(file => file.Exists && (file.Attributes & FileAttributes.ReparsePoint) == 0)
        .GroupBy(file => file.Length).Where(group => group.Count() > 1)
        .SelectMany(group => group.Select(file => {
            // The read-only share lets other readers keep the file open. A file that cannot be
            // opened or read gets a null hash and is dropped from the groups.
            try { using FileStream stream = new(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read); return (File: file.FullName, Hash: Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream))); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { return (File: file.FullName, Hash: (string?)null); }
        }).Where(item => item.Hash != null).GroupBy(item => item.Hash).Where(matches => matches.Count() > 1).Select(matches => matches.Select(item => item.File).Order().ToArray())).ToArray();
}

/// <summary>
/// The request shape deserialized from standard input. Flags absent from the JSON stay false, and
/// optional strings and arrays stay null until Main supplies its defaults.
/// </summary>
internal sealed record BridgeRequest(string Command, string? Id, string? Path, string? Text, string? Pattern, string? Value, string? Replacement,
    string[]? Paths, MoveProposal[]? Rows, string[]? Approved, VisualRegion[]? Regions, ImageEntry[]? Images,
    bool RenameFirst, bool ReplacePreset, bool ReplaceSession);
