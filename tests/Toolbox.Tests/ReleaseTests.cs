/*
 * Tests the public release check and remote catalog verification. Serve runs a loopback HTTP
 * server that answers each path from a dictionary of feed bodies, and hands the test a callback
 * that points TOOLBOX_RELEASE_FEED at a served path or any other address. The release tests send
 * the check command through a BridgeHost and compare its JSON or error text. The catalog test
 * calls RemoteCatalog directly with indexes and packages signed by the catalog's own publisher or
 * by a second publisher.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Toolbox.Core;

namespace Toolbox.Tests;

/// <summary>Tests that set environment variables (bridges inherit them) run alone.</summary>
[CollectionDefinition("environment", DisableParallelization = true)]
public sealed class EnvironmentCollection;

/// <summary>
/// Setting TOOLBOX_RELEASE_FEED changes the whole process, so these tests join the non-parallel
/// collection.
/// </summary>
[Collection("environment")]
public sealed class ReleaseTests {
    static readonly object Check = new { command = "check-public-release" };

    /// <summary>Serves feeds on 127.0.0.1; <c>feed</c> sets TOOLBOX_RELEASE_FEED (a path: on this server).</summary>
    static void Serve(Dictionary<string, string> feeds, Action<Action<string>> run) {
        // Binding port 0 lets the system pick a free port, which is read and released so
        // HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var server = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        using var listener = new HttpListener { Prefixes = { server + "/" } };
        listener.Start();
        _ = Task.Run(async () => {
            while (true) {
                var context = await listener.GetContextAsync();
                // Unlisted paths get 404 with an empty body, which the /missing case below uses as
                // an unreachable feed.
                context.Response.StatusCode = feeds.TryGetValue(context.Request.Url!.AbsolutePath, out var feed) ? 200 : 404;
                context.Response.OutputStream.Write(System.Text.Encoding.UTF8.GetBytes(feed ?? ""));
                context.Response.Close();
            }
        });
        // Paths starting with a slash are resolved against this server; other addresses, including
        // an empty one, are stored as given. The finally clears the variable so later bridges do
        // not inherit it.
        try { run(address => Environment.SetEnvironmentVariable("TOOLBOX_RELEASE_FEED", address.StartsWith('/') ? server + address : address)); }
        finally { Environment.SetEnvironmentVariable("TOOLBOX_RELEASE_FEED", null); }
    }

    [Fact]
    public void CheckPublicReleaseComparesTheFeedWithThisVersion() {
        var stub = JsonNode.Parse(File.ReadAllText(Path.Combine(BridgeHost.Root, "stubs", "release-feed.json")))!;
        // The expected download follows the process architecture: Arm64 picks osx-arm64, and any
        // other architecture picks osx-x64.
        var download = (string)stub["downloads"]![RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "osx-arm64" : "osx-x64"]!;
        // Serialized before the version is overwritten, so /newer serves the stub's own version
        // (1.1.0, as the expected JSON shows) and /same serves 1.0.0, the current version.
        var newer = stub.ToJsonString();
        stub["version"] = "1.0.0";
        using var bridge = new BridgeHost();
        Serve(new() { ["/newer"] = newer, ["/same"] = stub.ToJsonString() }, feed => {
            feed("/newer");
            Assert.Equal($$"""{"current":"1.0.0","latest":"1.1.0","updateAvailable":true,"download":"{{download}}"}""", bridge.Ok(Check).ToString());
            feed("/same");
            Assert.False(bridge.Ok(Check).GetProperty("updateAvailable").GetBoolean());
        });
    }

    [Fact]
    public void CheckPublicReleaseRefusesMissingInsecureOrInvalidFeeds() {
        // The raw string uses three dollar signs, so single braces stay literal JSON and triple
        // braces interpolate.
        static string Feed(string version, string scheme) => $$$"""{"version":"{{{version}}}","downloads":{"osx-arm64":"{{{scheme}}}://example.com/a","osx-x64":"{{{scheme}}}://example.com/x"}}""";
        using var bridge = new BridgeHost();
        // Four bad feeds: truncated JSON, a non-numeric version, an empty downloads object, and
        // http download links.
        Serve(new() { ["/1"] = """{"version":""", ["/2"] = Feed("latest", "https"), ["/3"] = """{"version":"1.1.0","downloads":{}}""", ["/4"] = Feed("1.1.0", "http") }, feed => {
            feed("");
            Assert.Equal("Set TOOLBOX_RELEASE_FEED to the release feed address before checking for updates.", bridge.Error(Check));
            feed("http://releases.example.com/feed");
            Assert.Equal("Use an https address.", bridge.Error(Check));
            feed("/missing");
            Assert.Equal("The release feed could not be reached. Try again later.", bridge.Error(Check));
            foreach (var path in new[] { "/1", "/2", "/3", "/4" }) {
                feed(path);
                Assert.Equal("The release feed is invalid.", bridge.Error(Check));
            }
        });
    }

    [Fact]
    public void RemoteCatalogAcceptsOnlyPublisherSignedIndexesAndPackages() {
        using TestPublisher publisher = new(), stranger = new();
        var remote = new RemoteCatalog(ModuleCatalog.FromStarterCatalog(Path.Combine(publisher.Starter, "modules"), publisher.Starter), new("https://example.com/index", ["packages.example.com"]));
        static byte[] Package(TestPublisher key) => JsonSerializer.SerializeToUtf8Bytes(key.Sign(new ModuleManifest("text-cleaner", "Text Cleaner", "1.1.0", [], [])), LocalJson.Options);
        static CatalogEntry Entry(byte[] data, string host = "packages.example.com") => new("text-cleaner", "1.1.0", $"https://{host}/p", data.Length, Convert.ToHexString(SHA256.HashData(data)));
        static string Refused(Action action) => Assert.Throws<InvalidDataException>(action).Message;
        var forged = "The package signature does not match the trusted publisher.";
        var data = Package(publisher);
        var entry = Entry(data);
        Assert.Equal(entry, remote.VerifyIndex(publisher.Sign(new CatalogIndex(2, [entry])), 2).Entries.Single());
        Assert.Equal(JsonSerializer.Deserialize<SignedPackage>(data, LocalJson.Options), remote.VerifyPackage(entry, data));
        Assert.Equal(forged, Refused(() => remote.VerifyIndex(stranger.Sign(new CatalogIndex(2, [entry])), 2)));
        // An entry pointing at a host outside the listed package host makes the whole signed index
        // invalid.
        Assert.Equal("The signed catalog contains an invalid package entry.", Refused(() => remote.VerifyIndex(publisher.Sign(new CatalogIndex(2, [Entry(data, "example.net")])), 2)));
        // Flipping one bit keeps the length unchanged, so only the SHA-256 comparison can catch
        // it.
        data[^2] ^= 1;
        Assert.Equal("A catalog package did not match its signed hash.", Refused(() => remote.VerifyPackage(entry, data)));
        var foreign = Package(stranger);
        // The stranger's package has an entry with its own matching hash and length, so this
        // refusal comes from the signature alone.
        Assert.Equal(forged, Refused(() => remote.VerifyPackage(Entry(foreign), foreign)));
    }
}
