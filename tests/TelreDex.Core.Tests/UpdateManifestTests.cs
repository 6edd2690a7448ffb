/*
 * Checks UpdateManifest. Build lists an installation folder's files with their sizes and SHA-256
 * hashes, and the manifest round-trips through JSON. Keys are generated, and the JSON bytes are
 * signed and verified. Manifest paths are mapped to local ones inside the root. The temporary
 * folder also holds files that Build must skip, such as config, telemetry, screenshots, the update
 * staging folder, the root versao.json, and .bak, .log and .tmp files.
 */
using System.Security.Cryptography;
using System.Text;
using TelreDex.Core.Net;

namespace TelreDex.Core.Tests;

public class UpdateManifestTests
{
    [Fact]
    public void ManifestIsBuiltSignedAndVerified()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            void Put(string rel, string text)
            {
                string full = Path.Combine(dir.FullName, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                File.WriteAllText(full, text);
            }
            Put("b.dll", "bbb");
            Put("A.exe", "a");
            Put("data/pistas/x.json", "{}");
            Put("sub/versao.json", "kept");
            foreach (var skipped in new[] { "Config/k.json", "telemetry/l.csv", "screenshots/s.png", "_atualizacao/b.dll",
                         "versao.json", "data/.publicado.txt", "old.bak", "run.log", "x.tmp" })
                Put(skipped, "no");

            var m = UpdateManifest.Build(dir.FullName, 42, "v42");
            // Paths are relative and use forward slashes. A versao.json in a subfolder is kept,
            // unlike the one at the root.
            Assert.Equal(new[] { "A.exe", "b.dll", "data/pistas/x.json", "sub/versao.json" }, m.Files.Select(f => f.Path));
            Assert.Equal(3, m.Files[1].Size);
            // The hash is lowercase hex of the file's bytes.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("bbb"))).ToLowerInvariant(), m.Files[1].Sha256);

            byte[] json = m.ToJsonBytes();
            string file = Path.Combine(dir.FullName, UpdateManifest.InstalledFile);
            File.WriteAllBytes(file, json);
            var back = UpdateManifest.Load(file)!;
            Assert.Equal((42L, "v42", m.Created), (back.Version, back.Label, back.Created));
            // A loaded manifest serializes back to exactly the bytes that were signed.
            Assert.Equal(json, back.ToJsonBytes());
            Assert.Null(UpdateManifest.FromJson("{not json"u8));
            Assert.Null(UpdateManifest.Load(Path.Combine(dir.FullName, "none.json")));

            var (priv, pub) = UpdateManifest.NewKeyPair();
            Assert.Equal(pub, UpdateManifest.PublicKeyOf(priv));
            byte[] sig = UpdateManifest.Sign(json, priv);
            Assert.True(UpdateManifest.Verify(json, sig, pub));
            var changed = (byte[])json.Clone();
            // Flipping one bit near the end of the JSON must break the signature.
            changed[^2] ^= 1;
            Assert.False(UpdateManifest.Verify(changed, sig, pub));
            Assert.False(UpdateManifest.Verify(json, sig, UpdateManifest.NewKeyPair().PublicBase64));
            // A different key or a malformed key yields false rather than an exception.
            Assert.False(UpdateManifest.Verify(json, sig, "not a key"));
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void LocalPathsStayInsideTheInstallation()
    {
        string root = Path.Combine(Path.GetTempPath(), "app");
        // Backslashes and a leading slash are normalized to paths under the root.
        Assert.Equal(Path.Combine(root, "data", "x.json"), UpdateManifest.SafeLocalPath(root, "data\\x.json"));
        Assert.Equal(Path.Combine(root, "a.dll"), UpdateManifest.SafeLocalPath(root, "/a.dll"));
        // Rejected are an empty path, any ".." or "." segment, an empty segment, and any colon,
        // whether in a drive letter or a stream name.
        foreach (var bad in new[] { "", "../x", "a/../../x", "a//b", "./a", "C:/x", "a.dll:evil" })
            Assert.Null(UpdateManifest.SafeLocalPath(root, bad));

        // IsExcluded accepts backslashes and ignores case, but "configs" is a different folder
        // from "config".
        Assert.True(UpdateManifest.IsExcluded("\\config\\a.json"));
        Assert.False(UpdateManifest.IsExcluded("configs/a.json"));
    }
}
