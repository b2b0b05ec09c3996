/*
 * Tests how ProtectedScriptResolver picks between a plain script under the base's Scripts folder
 * and its ".enc" sibling, and how long a decrypted scratch copy lives. The encrypted files come
 * from ScriptPayloadProtector.Protect. Each test builds its files in its own temp base, which
 * Dispose removes.
 */
using System.Text;
using AEGIS.Services;
using Xunit;

namespace AEGIS.Tests;

public sealed class ResolverTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own base folder.
    /// </summary>
    private readonly string _base = Directory.CreateTempSubdirectory("aegis-resolver-").FullName;

    /// <summary>
    /// The folder is created on every read. CreateDirectory does nothing if the folder already
    /// exists, so every read returns the same path.
    /// </summary>
    private string ScriptsDirectory => Directory.CreateDirectory(Path.Combine(_base, "Scripts")).FullName;

    [Fact]
    public async Task PlaintextScriptWinsOverItsEncryptedSibling()
    {
        File.WriteAllText(Path.Combine(ScriptsDirectory, "A.ps1"), "'plain'");
        File.WriteAllBytes(Path.Combine(ScriptsDirectory, "A.ps1.enc"), ScriptPayloadProtector.Protect(Encoding.UTF8.GetBytes("'secret'")));

        using ResolvedScriptHandle handle = await ProtectedScriptResolver.ResolveAsync(_base, "A.ps1");
        // The handle is disposed early to show that disposing a handle for a plain script leaves
        // the real file in place.
        handle.Dispose();

        Assert.Equal(Path.Combine(ScriptsDirectory, "A.ps1"), handle.ScriptPath);
        Assert.True(File.Exists(handle.ScriptPath));
    }

    [Fact]
    public async Task EncryptedScriptResolvesToAScratchCopyRemovedOnDispose()
    {
        File.WriteAllBytes(Path.Combine(ScriptsDirectory, "B.ps1.enc"), ScriptPayloadProtector.Protect(Encoding.UTF8.GetBytes("'secret'")));

        ResolvedScriptHandle handle = await ProtectedScriptResolver.ResolveAsync(_base, "B.ps1");
        // The decrypted copy goes under the system temp AEGIS/ScriptsRuntime folder, not next to
        // the .enc file.
        Assert.StartsWith(Path.Combine(Path.GetTempPath(), "AEGIS", "ScriptsRuntime"), handle.ScriptPath);
        Assert.Equal("'secret'", File.ReadAllText(handle.ScriptPath));

        handle.Dispose();
        // Dispose removes the whole folder that held the copy, not just the file.
        Assert.False(Directory.Exists(Path.GetDirectoryName(handle.ScriptPath)));
    }

    [Fact]
    public async Task TamperedPayloadFailsAndWritesNothing()
    {
        byte[] payload = ScriptPayloadProtector.Protect(Encoding.UTF8.GetBytes("'secret'"));
        // Flipping every bit of the last byte corrupts the payload.
        payload[^1] ^= 0xFF;
        File.WriteAllBytes(Path.Combine(ScriptsDirectory, "C.ps1.enc"), payload);
        string runtime = Path.Combine(Path.GetTempPath(), "AEGIS", "ScriptsRuntime");
        // The runtime folder is shared across tests and runs, so the test compares folder counts
        // to show that no new scratch folder was left.
        int before = Directory.Exists(runtime) ? Directory.GetDirectories(runtime).Length : 0;

        await Assert.ThrowsAsync<InvalidDataException>(() => ProtectedScriptResolver.ResolveAsync(_base, "C.ps1"));

        Assert.Equal(before, Directory.Exists(runtime) ? Directory.GetDirectories(runtime).Length : 0);
    }

    public void Dispose()
    {
        Directory.Delete(_base, recursive: true);
    }
}
