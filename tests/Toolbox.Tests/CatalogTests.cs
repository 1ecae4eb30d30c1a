/*
 * Exercises the module catalog through the bridge: the starter listing, installation with
 * dependencies, the troubleshooting summary with and without module lines, and uninstall order. It
 * then covers importing a second version and rolling back, and the refusal of tampered,
 * foreign-key, unapproved, unmet and badly named packages. The last two tests use TestPublisher so
 * the bridge trusts a key the test controls.
 */
using Toolbox.Core;

namespace Toolbox.Tests;

public class CatalogTests {
    [Fact]
    public void StarterCatalogInstallsListsSummarisesAndUninstalls() {
        using var bridge = new BridgeHost();
        var catalog = bridge.Ok(new { command = "catalog" });
        // The starter folder offers 20 packages, all at version 1.0.0.
        Assert.Equal(20, catalog.GetArrayLength());
        Assert.All(catalog.EnumerateArray(), entry => Assert.Equal("1.0.0", entry.GetProperty("manifest").GetProperty("version").GetString()));
        // text-cleaner is installed first because rewind requires it, as the uninstall error below
        // shows.
        bridge.Install("text-cleaner", "rewind");
        var rewind = bridge.Ok(new { command = "catalog" }).EnumerateArray().Single(entry => entry.GetProperty("manifest").GetProperty("id").GetString() == "rewind");
        Assert.Equal("1.0.0", rewind.GetProperty("installed").GetString());
        // A first install leaves no previous package to roll back to.
        Assert.False(rewind.GetProperty("rollback").GetBoolean());
        Assert.Contains("- Rewind (rewind) 1.0.0\n", bridge.Ok(new { command = "troubleshooting-summary", value = "on" }).GetString());
        var off = bridge.Ok(new { command = "troubleshooting-summary", value = "off" }).GetString();
        Assert.StartsWith($"Toolbox {HostVersion.Current}\n", off);
        Assert.DoesNotContain("rewind", off);
        Assert.Equal("Uninstall Rewind first. It requires this module.", bridge.Error(new { command = "uninstall", id = "text-cleaner" }));
        bridge.Ok(new { command = "uninstall", id = "rewind" });
        bridge.Ok(new { command = "uninstall", id = "text-cleaner" });
        // With no module installed, the rename-presets workflow is refused.
        Assert.Equal("Install this module before using its workflow.", bridge.Error(new { command = "rename-presets" }));
    }

    [Fact]
    public void ImportingAnotherVersionKeepsTheOldOneForRollback() {
        using var publisher = new TestPublisher();
        using var bridge = new BridgeHost { Starter = publisher.Starter };
        var update = Path.Combine(bridge.Data, "notes-2.toolboxmodule");
        // The 2.0.0 package is moved out of the starter folder before a 1.0.0 package is written
        // under the same name, so installing notes from the starter gets 1.0.0.
        File.Move(publisher.Write("notes", "2.0.0"), update);
        publisher.Write("notes", "1.0.0");
        bridge.Ok(new { command = "install", id = "notes", approved = new[] { "read-text" } });
        // Import refuses when the requested id differs from the package's manifest id.
        Assert.Equal("Module identity does not match the reviewed package.", bridge.Error(new { command = "import", id = "other", path = update }));
        Assert.Equal("2.0.0", bridge.Ok(new { command = "import", id = "notes", path = update, approved = new[] { "read-text" } }).GetProperty("version").GetString());
        // Importing a different version kept 1.0.0 as previous.
        Assert.True(bridge.Ok(new { command = "catalog" })[0].GetProperty("rollback").GetBoolean());
        bridge.Ok(new { command = "rollback", id = "notes" });
        var entry = bridge.Ok(new { command = "catalog" })[0];
        Assert.Equal("1.0.0", entry.GetProperty("installed").GetString());
        // Rollback overwrote current with previous, so nothing is left to roll back to.
        Assert.Equal("This module has no earlier version to roll back to.", bridge.Error(new { command = "rollback", id = "notes" }));
    }

    [Fact]
    public void UntrustedUnapprovedOrUnmetPackagesAreRefused() {
        using var publisher = new TestPublisher();
        using var stranger = new TestPublisher();
        using var bridge = new BridgeHost { Starter = publisher.Starter };
        var path = publisher.Write("base", "1.0.0");
        publisher.Write("addon", "1.0.0", "base");
        // Pairs a signature made over a different manifest with base's real payload; each half is
        // well formed, but they do not belong together.
        var tampered = publisher.Sign(new ModuleManifest("base", "Base", "1.0.0", [], [])) with { Payload = LocalJson.Read<SignedPackage>(path)!.Payload };
        LocalJson.Write(Path.Combine(bridge.Data, "tampered.toolboxmodule"), tampered, overwrite: true);
        const string untrusted = "The package signature does not match the trusted publisher.";
        Assert.Equal(untrusted, bridge.Error(new { command = "describe-package", path = Path.Combine(bridge.Data, "tampered.toolboxmodule") }));
        // The same manifest signed with another key.
        Assert.Equal(untrusted, bridge.Error(new { command = "describe-package", path = stranger.Write("base", "1.0.0") }));
        // No approved list is sent at all.
        Assert.Equal("Approve every capability this module uses before installing it.", bridge.Error(new { command = "install", id = "base" }));
        Assert.Equal("Install base before this module.", bridge.Error(new { command = "install", id = "addon", approved = new[] { "read-text" } }));
        // An id containing path characters fails ValidId before any file is touched.
        Assert.Equal("Choose a valid module.", bridge.Error(new { command = "install", id = "../base" }));
    }
}
