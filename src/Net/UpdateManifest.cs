using System.Security.Cryptography;
using System.Text.Json;

namespace TelreDex.Core.Net;

public sealed class UpdateFile
{
    public string Path { get; set; } = "";   // relative, always with '/' as separator
    public long Size { get; set; }            // file size in bytes
    public string Sha256 { get; set; } = "";  // lowercase hex
}

/// <summary>
/// File manifest for the app's auto-update. A published folder is turned into a manifest of
/// relative paths + size + SHA-256, signed with a private key (ECDSA P-256); the updater holds the
/// public key and only applies what's signed.
///
/// Files that protect the player's data are never shipped: everything under `config/`,
/// `telemetry/`, `screenshots/` and the staging folder, the installed manifest file,
/// `data/.publicado.txt`, and anything ending in .bak, .tmp or .log.
/// </summary>
public sealed class UpdateManifest
{
    public const string InstalledFile = "versao.json";
    public const string StagingDir = "_atualizacao";

    public long Version { get; set; }
    public string Label { get; set; } = "";
    public DateTime Created { get; set; }
    public List<UpdateFile> Files { get; set; } = new();

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
    };

    /// <summary>True for files that are never part of an update (player data, staging, backups, temp files and logs).</summary>
    public static bool IsExcluded(string rel)
    {
        rel = Norm(rel);
        string low = rel.ToLowerInvariant();
        // Comparison is done on the lower-cased path, so "Config/" is excluded just like
        // "config/".
        string[] excludedDirs = { "config/", "telemetry/", "screenshots/", StagingDir + "/" };
        foreach (var d in excludedDirs)
            if (low.StartsWith(d)) return true;
        // The installed manifest is matched only at the root; a versao.json deeper in the tree is
        // still shipped.
        return low == InstalledFile
            || low == "data/.publicado.txt" || low.EndsWith(".bak") || low.EndsWith(".tmp") || low.EndsWith(".log");
    }

    /// <summary>True for paths under the data folder.</summary>
    public static bool IsUserData(string rel) => Norm(rel).StartsWith("data/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Leading slashes are stripped so that "/config/x" can't slip past the prefix checks.
    /// </summary>
    public static string Norm(string rel) => rel.Replace('\\', '/').TrimStart('/');

    /// <summary>Builds the manifest for a published folder (sorted and deterministic).</summary>
    public static UpdateManifest Build(string dir, long version, string label)
    {
        var m = new UpdateManifest { Version = version, Label = label, Created = DateTime.UtcNow };
        string root = Path.GetFullPath(dir);
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            string rel = Norm(Path.GetRelativePath(root, file));
            if (IsExcluded(rel)) continue;
            m.Files.Add(new UpdateFile { Path = rel, Size = new FileInfo(file).Length, Sha256 = Sha256Of(file) });
        }
        // Ordinal sorting gives the same byte order on every machine, so the same folder always
        // produces the same JSON and signature.
        m.Files.Sort((a, b) => string.CompareOrdinal(a.Path, b.Path));
        return m;
    }

    public byte[] ToJsonBytes() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

    public static UpdateManifest? FromJson(ReadOnlySpan<byte> json)
    {
        // Malformed JSON returns null rather than throwing; callers must handle null.
        try { return JsonSerializer.Deserialize<UpdateManifest>(json, Json); }
        catch { return null; }
    }

    public static UpdateManifest? Load(string file)
    {
        try { return File.Exists(file) ? FromJson(File.ReadAllBytes(file)) : null; }
        catch { return null; }
    }

    public static string Sha256Of(string file)
    {
        using var fs = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    public static string Sha256Of(ReadOnlySpan<byte> data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Local path for a manifest relative path — null if it escapes the installation dir (path
    /// traversal): "..", empty or "." segments, drive letters ("C:\") and NTFS alternate streams
    /// ("file.dll:evil"). GetFullPath normalizes; StartsWith(root) alone does not catch a
    /// ":stream" suffix inside the installation dir.
    /// </summary>
    public static string? SafeLocalPath(string installDir, string rel)
    {
        rel = Norm(rel);
        // This rejects empty, ".", ".." and empty segments (which covers "//") as well as any
        // colon, which catches both drive letters and alternate streams.
        if (rel.Length == 0 || rel.Contains(':') || rel.Split('/').Any(p => p is "" or "." or "..")) return null;
        string root = Path.GetFullPath(installDir);
        string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling directory such as "app2" from matching the root
        // "app".
        string rootStr = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        return full.StartsWith(rootStr, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    // ---- Signature -------------------------------------------------------------------------

    public static byte[] Sign(byte[] data, string privateKeyPem)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem);
        return ecdsa.SignData(data, HashAlgorithmName.SHA256);
    }

    public static bool Verify(byte[] data, byte[] signature, string publicKeySpkiBase64)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _);
            // The signature covers the exact bytes given, so the manifest must be checked as
            // received, not after re-serializing.
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    public static (string PrivatePem, string PublicBase64) NewKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ecdsa.ExportPkcs8PrivateKeyPem(), Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()));
    }

    public static string PublicKeyOf(string privateKeyPem)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem);
        return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
    }
}
