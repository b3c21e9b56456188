using System.Buffers.Text;
using System.Security.Cryptography;

namespace Ablage.Core;

/// <summary>
/// Premium codes, checked offline: a code is "payload.signature" (base64url), signed by the vendor
/// with ECDSA P-256 over the payload. Only the public key is here; codes are made by the vendor.
/// </summary>
public sealed class Premium
{
    const string VendorKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEi0y23yDsOvkXibqTtmQ4oYwMo2wbGK2mmrBWUCBv/kvgQ1XOhZ99qMERhKrqgsOyitkdd0VEZDupMpRh11QTMQ==";
    static string CodeFile => Path.Combine(AppPaths.Data, "premium.txt");

    /// <summary>The stored code is checked again each time, so a copied file without a valid code does nothing.</summary>
    public bool IsPremium => File.Exists(CodeFile) && Valid(File.ReadAllText(CodeFile));

    public bool Activate(string code)
    {
        if (!Valid(code)) return false;
        File.WriteAllText(CodeFile, code.Trim());
        return true;
    }

    static bool Valid(string code)
    {
        var parts = code.Trim().Split('.');
        if (parts.Length != 2) return false;
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(VendorKey), out _);
            return ec.VerifyData(Base64Url.DecodeFromChars(parts[0]), Base64Url.DecodeFromChars(parts[1]), HashAlgorithmName.SHA256);
        }
        catch (FormatException) { return false; }
    }
}
