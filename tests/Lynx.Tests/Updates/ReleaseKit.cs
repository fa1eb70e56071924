using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Lynx.Tests.Updates;

/// <summary>
/// An install root in a temporary folder with an RSA key, and the signed envelope and zip built
/// the way the update cores verify them.
/// </summary>
sealed class ReleaseKit : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("lynx-updates-").FullName;
    readonly RSA key = RSA.Create(2048);

    public void WriteConfig(string file, string fields)
    {
        RSAParameters p = key.ExportParameters(false);
        File.WriteAllText(Path.Combine(Root, file), "{" + fields + ",\"Modulus\":\"" + Convert.ToBase64String(p.Modulus) +
            "\",\"Exponent\":\"" + Convert.ToBase64String(p.Exponent) + "\",\"InitialSequence\":0}");
    }

    /// <summary>Writes update-cache/id.zip with the given files, release.json and an optional extra entry.</summary>
    public (string Path, long Size, string Sha256, long Unpacked) Zip(string id, string[] files, string releaseJson, string extraEntry = null)
    {
        string path = System.IO.Path.Combine(Root, "update-cache", id + ".zip");
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        long unpacked = 0;
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var (name, text) in files.Select(f => (f, "content of " + f)).Append(("release.json", releaseJson))
                         .Concat(extraEntry == null ? [] : [(extraEntry, "x")]))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                using (Stream entry = zip.CreateEntry(name).Open()) entry.Write(bytes);
                unpacked += bytes.Length;
            }
        return (path, new FileInfo(path).Length, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant(), unpacked);
    }

    /// <summary>Base64 payload and RSA SHA-256 PKCS#1 signature over its bytes; corrupt flips one signature byte.</summary>
    public (string Payload, string Signature) Sign(byte[] payload, bool corrupt = false)
    {
        byte[] signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (corrupt) signature[7] ^= 0x55;
        return (Convert.ToBase64String(payload), Convert.ToBase64String(signature));
    }

    public static string Expires(int days) => DateTime.UtcNow.AddDays(days).ToString("yyyy-MM-ddTHH:mm:ssZ");

    public void Dispose()
    {
        key.Dispose();
        Directory.Delete(Root, true);
    }
}
