using System.Security.Cryptography;

namespace AEGIS.Services;

/// <summary>
/// Scratch folders for decrypted runtime copies of scripts, under the temp folder's AEGIS\&lt;name&gt;.
/// </summary>
public static class ProtectedScratchDirectory
{
    public static string CreateRandomSubdirectory(string name)
    {
        string directory = Path.Combine(Path.GetTempPath(), "AEGIS", name, Path.GetRandomFileName());
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Overwrites the file's bytes with random data before deleting it.
    /// </summary>
    public static void SecureDeleteFile(string path)
    {
        File.SetAttributes(path, FileAttributes.Normal);
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Write))
        {
            stream.Write(RandomNumberGenerator.GetBytes((int)stream.Length));
            stream.Flush(flushToDisk: true);
        }

        File.Delete(path);
    }
}
