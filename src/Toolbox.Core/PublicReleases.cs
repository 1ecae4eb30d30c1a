/*
 * Checks a release feed, whose address comes from an environment variable, against the running
 * host's version. The feed address must pass UpdateVerifier.SecureUri, and the feed is read with
 * the shared web JSON options. The download entry for the requested runtime must be an absolute
 * https address. Network failures, timeouts and a malformed feed each become a single user-facing
 * message.
 */
using System.Text.Json;

namespace Toolbox.Core;

public static class UpdateVerifier {
    /// <summary>Accepts absolute https addresses, and http only on a loopback host (a local stand-in).</summary>
    public static Uri SecureUri(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)
            ? uri : throw new InvalidDataException("Use an https address.");
}

public sealed record PublicRelease(string Current, string Latest, bool UpdateAvailable, string Download);

public static class PublicReleases {
    public const string FeedSetting = "TOOLBOX_RELEASE_FEED";

    /// <summary>
    /// Both fields are nullable, so a feed missing either one still deserialises and is then
    /// rejected by the checks below instead of throwing.
    /// </summary>
    sealed record ReleaseFeed(string? Version, Dictionary<string, string>? Downloads);

    public static async Task<PublicRelease> Check(string runtime) {
        var feedAddress = UpdateVerifier.SecureUri(Environment.GetEnvironmentVariable(FeedSetting) is { Length: > 0 } setting ? setting
            : throw new InvalidOperationException($"Set {FeedSetting} to the release feed address before checking for updates."));
        // Passing the 30 second timeout raises TaskCanceledException, which is caught below along
        // with request failures.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        byte[] body;
        try { body = await client.GetByteArrayAsync(feedAddress); }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException) { throw new InvalidOperationException("The release feed could not be reached. Try again later."); }
        ReleaseFeed? feed;
        try { feed = JsonSerializer.Deserialize<ReleaseFeed>(body, LocalJson.Options); }
        catch (JsonException) { feed = null; }
        // Checks every feed rule in one condition: the version parses, the runtime key exists in
        // Downloads, and its address is absolute https. Loopback http is not accepted for the
        // download, unlike for the feed itself.
        if (feed is null || !Version.TryParse(feed.Version, out var latest) || feed.Downloads?.GetValueOrDefault(runtime) is not { } download
            || !Uri.TryCreate(download, UriKind.Absolute, out var downloadUri) || downloadUri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("The release feed is invalid.");
        // UpdateAvailable compares System.Version values, so 1.10.0 counts as newer than 1.9.0,
        // which plain string ordering would get wrong.
        return new(HostVersion.Current.ToString(), latest.ToString(), latest > HostVersion.Current, downloadUri.AbsoluteUri);
    }
}
