/*
 * Checks that license import turns away both a JSON file that is not a license and a license whose
 * signature comes from a key made in the test, and that neither attempt leaves the app licensed.
 * Running inside a Workflow gives the test its own temp root and home folder.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AEGIS.ViewModels;
using Xunit;

namespace AEGIS.Tests;

public sealed class LicenseTests
{
    [Fact]
    public void NeitherAForeignFileNorALicenseSignedWithAnotherKeyIsAccepted()
    {
        using var workflow = new Workflow();
        string notALicense = Path.Combine(workflow.Root, "notes.json");
        File.WriteAllText(notALicense, "{ \"Notes\": \"not a license\" }");

        using RSA otherKey = RSA.Create(2048);
        // The expiry is one year ahead in round-trip ("O") format, so an expired date cannot be
        // why the license is refused.
        string expiresAt = DateTimeOffset.UtcNow.AddYears(1).ToString("O");
        // The signed text is the three field values joined by '|', so the signature is valid for
        // the key that made it.
        byte[] payload = Encoding.UTF8.GetBytes($"TEST-0001|Test Licensee|{expiresAt}");
        string signedWithOtherKey = Path.Combine(workflow.Root, "license.json");
        File.WriteAllText(signedWithOtherKey, JsonSerializer.Serialize(new
        {
            LicenseId = "TEST-0001",
            Licensee = "Test Licensee",
            ExpiresAt = expiresAt,
            Signature = Convert.ToBase64String(otherKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        }));

        Assert.False(LicenseManager.TryImportLicenseFile(notALicense));
        Assert.False(LicenseManager.TryImportLicenseFile(signedWithOtherKey));

        // A newly built view model shows whether either refused import left a license behind.
        var restarted = new MainPageViewModel();
        Assert.False(restarted.IsLicensed);
        Assert.Null(LicenseManager.CurrentLicenseId);
        Assert.StartsWith("Free evaluation: only Tier0 items", restarted.LicenseStatusText);
    }
}
