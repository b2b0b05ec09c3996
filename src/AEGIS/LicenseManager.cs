using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AEGIS;

// In namespace AEGIS rather than AEGIS.Services: the view model imports both AEGIS.Services and
// System.ComponentModel, which has a LicenseManager of its own.

/// <summary>
/// A license is a JSON file (LicenseId, Licensee, ExpiresAt, Signature) whose RSA signature over
/// "LicenseId|Licensee|ExpiresAt" must verify against the maker's public key. Without a valid
/// license the program runs as a free evaluation that deploys the Tier0 items only.
/// </summary>
public static class LicenseManager
{
    /// <summary>
    /// The maker's public key is not part of this source; until it is set here, every license is
    /// refused.
    /// </summary>
    private const string PublicKeyPem = "REPLACE_WITH_LICENSE_PUBLIC_KEY";

    private static readonly string InstalledLicensePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AEGIS",
        "license.json");

    private static LicenseFile? _current;

    public static bool IsLicensed => _current is not null;

    public static string? CurrentLicenseId => _current?.LicenseId;

    public static string LicenseStatusText => _current is null
        ? "Free evaluation: only Tier0 items can be deployed. Import a license to deploy every item."
        : $"Licensed to {_current.Licensee} ({_current.LicenseId}), valid until {_current.ExpiresAt:yyyy-MM-dd}.";

    public static bool TryLoadInstalledLicense()
    {
        _current = File.Exists(InstalledLicensePath) ? ReadVerifiedLicense(InstalledLicensePath) : null;
        return IsLicensed;
    }

    /// <summary>
    /// A license that verifies is copied to the program's data folder and becomes current; any
    /// other file leaves the state as it was.
    /// </summary>
    public static bool TryImportLicenseFile(string path)
    {
        LicenseFile? license = ReadVerifiedLicense(path);
        if (license is null)
        {
            return false;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(InstalledLicensePath)!);
        File.Copy(path, InstalledLicensePath, overwrite: true);
        _current = license;
        return true;
    }

    public static bool IsDeploymentItemAllowedInFreeEvaluation(string text)
    {
        return !string.IsNullOrEmpty(text) && text.Contains("Tier0", StringComparison.OrdinalIgnoreCase);
    }

    private static LicenseFile? ReadVerifiedLicense(string path)
    {
        try
        {
            LicenseFile? license = JsonSerializer.Deserialize<LicenseFile>(
                File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (license is null || license.ExpiresAt < DateTimeOffset.UtcNow)
            {
                return null;
            }

            using RSA rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem);
            byte[] payload = Encoding.UTF8.GetBytes($"{license.LicenseId}|{license.Licensee}|{license.ExpiresAt:O}");
            return rsa.VerifyData(payload, Convert.FromBase64String(license.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                ? license
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or FormatException or ArgumentException or CryptographicException)
        {
            return null;
        }
    }

    private sealed class LicenseFile
    {
        public string LicenseId { get; set; } = string.Empty;
        public string Licensee { get; set; } = string.Empty;
        public DateTimeOffset ExpiresAt { get; set; }
        public string Signature { get; set; } = string.Empty;
    }
}
