/*
 * Test helpers that run the bridge the way its host does. BridgeHost starts ToolboxBridge.dll
 * under dotnet, passing a temporary data folder and a starter folder, writes one JSON request to
 * standard input, closes it, and parses the JSON answer from standard output. Ok and Error assert
 * the exit code and ok flag and return the result or the error text; Install uses Ok to describe
 * and then install starter modules. TestPublisher creates a fresh signing key and a starter folder
 * that holds its public key, so tests can write packages signed by a key they control.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Toolbox.Core;

namespace Toolbox.Tests;

/// <summary>Runs the bridge as its host does: a separate process, one JSON request on standard input.</summary>
public sealed class BridgeHost : IDisposable {
    /// <summary>
    /// Computed once by walking up from the test output folder to the folder that contains
    /// Toolbox.sln; Starter defaults to its starter subfolder.
    /// </summary>
    public static readonly string Root = FindRoot();
    public string Data { get; } = Directory.CreateTempSubdirectory("toolbox-data-").FullName;
    /// <summary>
    /// init lets a test point the host at a TestPublisher folder when constructing it.
    /// </summary>
    public string Starter { get; init; } = Path.Combine(Root, "starter");

    public (int Exit, JsonElement Answer) Run(object request) {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "ToolboxBridge.dll"), Data, Starter }) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // A string is sent verbatim, so tests can send text that is not JSON; anything else is
        // serialised with the shared web options, which produce camelCase property names.
        process.StandardInput.Write(request as string ?? JsonSerializer.Serialize(request, LocalJson.Options));
        // Closing input signals end of stream to the child process.
        process.StandardInput.Close();
        // Output is read to the end before WaitForExit, so the child cannot stall on a full pipe.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Clone keeps the element usable independently of the parsed document.
        return (process.ExitCode, JsonDocument.Parse(output).RootElement.Clone());
    }

    public JsonElement Ok(object request) {
        var (exit, answer) = Run(request);
        // The raw answer is the assertion message, so a failing test shows the bridge's reply.
        Assert.True(exit == 0 && answer.GetProperty("ok").GetBoolean(), answer.ToString());
        return answer.GetProperty("result");
    }

    public string Error(object request) {
        var (exit, answer) = Run(request);
        // A refused request must exit with code 1.
        Assert.Equal(1, exit);
        Assert.False(answer.GetProperty("ok").GetBoolean());
        return answer.GetProperty("error").GetString()!;
    }

    /// <summary>Installs starter modules through the bridge, approving every capability each one asks for.</summary>
    public void Install(params string[] ids) {
        foreach (var id in ids) {
            var manifest = Ok(new { command = "describe-package", path = Path.Combine(Starter, id + ".toolboxmodule") });
            Ok(new { command = "install", id, approved = manifest.GetProperty("capabilities").EnumerateArray().Select(item => item.GetString()).ToArray() });
        }
    }

    public void Dispose() => Directory.Delete(Data, recursive: true);

    static string FindRoot() {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "Toolbox.sln"))) folder = folder.Parent!;
        return folder.FullName;
    }
}

/// <summary>A publisher key of the test's own, and a starter folder that trusts it.</summary>
public sealed class TestPublisher : IDisposable {
    /// <summary>
    /// P-256, the curve whose ECDSA signatures the catalog checks with SHA-256.
    /// </summary>
    public ECDsa Key { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public string Starter { get; } = Directory.CreateTempSubdirectory("toolbox-starter-").FullName;

    /// <summary>
    /// Exported as SubjectPublicKeyInfo PEM, which FromStarterCatalog reads with ImportFromPem.
    /// </summary>
    public TestPublisher() => File.WriteAllText(Path.Combine(Starter, ModuleCatalog.PublisherKey), Key.ExportSubjectPublicKeyInfoPem());

    /// <summary>
    /// Signs the exact UTF-8 bytes that are then base64-encoded as the payload, so VerifyPayload
    /// checks the same bytes.
    /// </summary>
    public SignedPackage Sign(object payload) {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, LocalJson.Options);
        return new(Convert.ToBase64String(bytes), Convert.ToBase64String(Key.SignData(bytes, HashAlgorithmName.SHA256)));
    }

    /// <summary>Writes a signed package for a module that asks for the read-text capability.</summary>
    public string Write(string id, string version, params string[] requires) {
        var path = Path.Combine(Starter, id + ".toolboxmodule");
        LocalJson.Write(path, Sign(new ModuleManifest(id, "Module " + id, version, ["read-text"], requires)), overwrite: true);
        return path;
    }

    public void Dispose() => Directory.Delete(Starter, recursive: true);
}
