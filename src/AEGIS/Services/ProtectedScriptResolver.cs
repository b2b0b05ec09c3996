/*
 * Finds a named script under the Scripts folder of a base directory and returns a disposable
 * handle to a runnable copy. A plaintext file is used first. Otherwise a sibling .enc payload is
 * decrypted by ScriptPayloadProtector and written into a fresh scratch subdirectory. Disposing the
 * handle removes that copy and its directory unless PreserveForDiagnostics was called first.
 * Payloads use AES-CBC with an HMAC-SHA256 over the header, IV and ciphertext, and both keys come
 * from one SHA-512 digest.
 */
using System.Security.Cryptography;
using System.Text;

namespace AEGIS.Services;

public static class ProtectedScriptResolver
{
    public static async Task<ResolvedScriptHandle> ResolveAsync(
        string baseDirectory,
        string scriptFileName,
        CancellationToken cancellationToken = default)
    {
        string scriptsDirectory = Path.Combine(baseDirectory, "Scripts");
        string plaintextPath = Path.Combine(scriptsDirectory, scriptFileName);
        // A plaintext script is returned as it is. Its handle has no cleanup directory, so
        // disposing it deletes nothing.
        if (File.Exists(plaintextPath))
        {
            return new ResolvedScriptHandle(plaintextPath, cleanupDirectory: null);
        }

        string protectedPath = plaintextPath + ".enc";
        if (!File.Exists(protectedPath))
        {
            // Reached only when neither form exists. The exception names the plaintext path.
            throw new FileNotFoundException(
                $"The AEGIS script '{scriptFileName}' was not found as plaintext or encrypted payload.",
                plaintextPath);
        }

        byte[] encryptedBytes = await File.ReadAllBytesAsync(protectedPath, cancellationToken);
        // Throws InvalidDataException on a payload that is too short, has the wrong header or
        // version, or fails the integrity check, all before any file is written.
        byte[] plaintextBytes = ScriptPayloadProtector.Unprotect(encryptedBytes);

        // Each call gets its own random subdirectory, and the decrypted file keeps the requested
        // file name.
        string runtimeDirectory = ProtectedScratchDirectory.CreateRandomSubdirectory("ScriptsRuntime");
        string runtimeScriptPath = Path.Combine(runtimeDirectory, scriptFileName);
        await File.WriteAllBytesAsync(runtimeScriptPath, plaintextBytes, cancellationToken);
        try
        {
            // If these attributes cannot be set, the failure is ignored and resolution continues.
            File.SetAttributes(runtimeScriptPath, FileAttributes.Hidden | FileAttributes.System);
        }
        catch
        {
        }

        // The caller owns this handle and must dispose it to remove the decrypted copy.
        return new ResolvedScriptHandle(runtimeScriptPath, runtimeDirectory);
    }
}

/// <summary>
/// Points at a resolved script and owns the scratch directory, if there is one, that holds a
/// decrypted copy.
/// </summary>
public sealed class ResolvedScriptHandle : IDisposable
{
    private readonly string? _cleanupDirectory;
    private bool _disposed;
    private bool _preserveForDiagnostics;

    public ResolvedScriptHandle(string scriptPath, string? cleanupDirectory)
    {
        ScriptPath = scriptPath;
        _cleanupDirectory = cleanupDirectory;
    }

    public string ScriptPath { get; }

    /// <summary>
    /// Has effect only before Dispose. Once Dispose has run, the files are already gone.
    /// </summary>
    public void PreserveForDiagnostics()
    {
        _preserveForDiagnostics = true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Marked as disposed before the checks, so a second call does nothing even if cleanup was
        // skipped or failed.
        _disposed = true;
        if (string.IsNullOrWhiteSpace(_cleanupDirectory))
        {
            return;
        }

        if (_preserveForDiagnostics)
        {
            return;
        }

        // The file is wiped through ProtectedScratchDirectory before the directory is removed.
        // Failures in either step are caught, so Dispose does not throw from them.
        try
        {
            if (File.Exists(ScriptPath))
            {
                ProtectedScratchDirectory.SecureDeleteFile(ScriptPath);
            }
        }
        catch
        {
        }

        try
        {
            if (Directory.Exists(_cleanupDirectory))
            {
                Directory.Delete(_cleanupDirectory, recursive: true);
            }
        }
        catch
        {
        }
    }
}

public static class ScriptPayloadProtector
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("AEGISPS1");
    /// <summary>
    /// SHA-512 yields 64 bytes. The first 32 become the AES-256 key and the last 32 the HMAC key.
    /// </summary>
    private static readonly byte[] KeyMaterial = SHA512.HashData(
        Encoding.UTF8.GetBytes("REPLACE_WITH_SCRIPT_PROTECTION_SECRET"));
    private static readonly byte[] EncryptionKey = KeyMaterial[..32];
    private static readonly byte[] MacKey = KeyMaterial[32..64];
    private const byte FormatVersion = 1;
    private const int IvSize = 16;
    private const int HmacSize = 32;

    public static byte[] Protect(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);

        byte[] iv = new byte[IvSize];
        RandomNumberGenerator.Fill(iv);

        byte[] ciphertext;
        using (Aes aes = Aes.Create())
        {
            aes.Key = EncryptionKey;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using ICryptoTransform encryptor = aes.CreateEncryptor();
            ciphertext = encryptor.TransformFinalBlock(plaintext, 0, plaintext.Length);
        }

        // The MAC covers the ciphertext rather than the plaintext, and it also covers the magic
        // bytes and version, so a changed header fails verification.
        byte[] macInput = BuildMacInput(iv, ciphertext);
        byte[] hmac;
        using (HMACSHA256 hmacSha256 = new HMACSHA256(MacKey))
        {
            hmac = hmacSha256.ComputeHash(macInput);
        }

        using MemoryStream output = new MemoryStream();
        // The output is 8 magic bytes, 1 version byte, a 16-byte IV, a 32-byte HMAC, then the
        // ciphertext. The HMAC is stored ahead of the data it covers.
        output.Write(Magic, 0, Magic.Length);
        output.WriteByte(FormatVersion);
        output.Write(iv, 0, iv.Length);
        output.Write(hmac, 0, hmac.Length);
        output.Write(ciphertext, 0, ciphertext.Length);
        return output.ToArray();
    }

    public static byte[] Unprotect(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // The header is 8 + 1 + 16 + 32 = 57 bytes. A payload of exactly 57 bytes passes this
        // check with an empty ciphertext.
        int headerLength = Magic.Length + 1 + IvSize + HmacSize;
        if (payload.Length < headerLength)
        {
            throw new InvalidDataException("Encrypted script payload is too short.");
        }

        for (int i = 0; i < Magic.Length; i++)
        {
            if (payload[i] != Magic[i])
            {
                throw new InvalidDataException("Encrypted script payload header is invalid.");
            }
        }

        if (payload[Magic.Length] != FormatVersion)
        {
            throw new InvalidDataException("Encrypted script payload version is not supported.");
        }

        int offset = Magic.Length + 1;
        byte[] iv = new byte[IvSize];
        Buffer.BlockCopy(payload, offset, iv, 0, IvSize);
        offset += IvSize;

        byte[] expectedHmac = new byte[HmacSize];
        Buffer.BlockCopy(payload, offset, expectedHmac, 0, HmacSize);
        offset += HmacSize;

        int cipherLength = payload.Length - offset;
        if (cipherLength < 0)
        {
            throw new InvalidDataException("Encrypted script payload is malformed.");
        }

        byte[] ciphertext = new byte[cipherLength];
        Buffer.BlockCopy(payload, offset, ciphertext, 0, cipherLength);

        byte[] macInput = BuildMacInput(iv, ciphertext);
        using (HMACSHA256 hmacSha256 = new HMACSHA256(MacKey))
        {
            byte[] actualHmac = hmacSha256.ComputeHash(macInput);
            // The MAC is compared in constant time before any decryption, so altered bytes are
            // rejected before the padding is ever checked.
            if (!CryptographicOperations.FixedTimeEquals(expectedHmac, actualHmac))
            {
                throw new InvalidDataException("Encrypted script payload integrity check failed.");
            }
        }

        using Aes aes = Aes.Create();
        aes.Key = EncryptionKey;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using ICryptoTransform decryptor = aes.CreateDecryptor();
        return decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
    }

    /// <summary>
    /// Protect and Unprotect both build this input the same way. It leaves out the stored HMAC
    /// itself.
    /// </summary>
    private static byte[] BuildMacInput(byte[] iv, byte[] ciphertext)
    {
        using MemoryStream stream = new MemoryStream();
        stream.Write(Magic, 0, Magic.Length);
        stream.WriteByte(FormatVersion);
        stream.Write(iv, 0, iv.Length);
        stream.Write(ciphertext, 0, ciphertext.Length);
        return stream.ToArray();
    }
}
