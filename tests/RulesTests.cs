/*
 * These tests pin down rules that run without a live store: text normalising and counting,
 * install-path checks, launcher and game manifest parsing, refund eligibility, poll timing, and
 * unpacking and verifying a game package. Manifests are built as JSON strings by Release and For,
 * parsed by Manifest, and given to the Release and LauncherRelease readers. Each malformed variant
 * must throw InvalidDataException. The unpack test reuses one verified stage folder, changing it
 * step by step, so its later asserts depend on the earlier ones.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace Eltavan.Studio.Tests;

/// <summary>The rules the jobs rest on that need no store.</summary>
public class RulesTests
{
    /// <summary>
    /// Sixty-four lowercase hex characters, the length of a SHA-256 hex digest, so it passes the
    /// format check without matching any real content.
    /// </summary>
    static readonly string Hash = new string('a', 64);

    /// <summary>
    /// The cast assumes a JSON object; an array such as "[1,2]" would make it throw instead of
    /// reaching the reader.
    /// </summary>
    static Dictionary<string, object> Manifest(string json)
    {
        return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
    }

    /// <summary>
    /// With every default the result is a valid manifest whose one-entry file index covers the
    /// executable. Size is inserted without quotes, so "1.5" yields a JSON number with a fraction
    /// rather than a string.
    /// </summary>
    static string Release(string version = "1.2.0", string sha = null, string executable = "Game/Run.exe", string size = "10", string files = null)
    {
        files ??= "{\"Game/Run.exe\":\"" + Hash + "\"}";
        return "{\"version\":\"" + version + "\",\"sha256\":\"" + (sha ?? Hash) + "\",\"executable\":\"" + executable + "\",\"size\":" + size + ",\"files\":" + files + "}";
    }

    [Fact]
    public void ParagraphsNormaliseLineEndsTabsControlsAndBlankRuns()
    {
        // Four line breaks between paragraphs come out as three, so longer blank runs are capped
        // rather than kept.
        Assert.Equal("a\n\n\nb", Store.Paragraphs("a\r\n\r\n\r\n\r\nb"));
        // Tabs become spaces, edges are trimmed, the bell control is dropped, a lone carriage
        // return becomes a line break and trailing blank lines vanish.
        Assert.Equal("x y\nz", Store.Paragraphs("  x\ty  \u0007\rz \n\n"));
        Assert.Equal("", Store.Paragraphs(null));
    }

    [Fact]
    public void CharactersCountCodePoints()
    {
        // The emoji is a surrogate pair, three UTF-16 chars in total, yet it counts as one, giving
        // 2.
        Assert.Equal(2, Store.Characters("a\U0001F600"));
        Assert.Equal(0, Store.Characters(null));
    }

    [Fact]
    public void RelativeRefusesTraversalTrimmedDeviceAndReservedNames()
    {
        // Covers traversal, empty and dot segments, trailing dots and spaces, device names with or
        // without extension or digit suffix, the marker names at top level in any case, and an
        // embedded NUL.
        foreach (var entry in new[] { "a/../b", "./a", "a//b", "dir./x", "x ", "NUL.txt", "com¹", "lpt3", "conout$", ".eltavan-installed", ".ELTAVAN-REMOVING/x", "a\0b" })
            Assert.Throws<InvalidDataException>(() => Installation.Relative(entry));
        // Backslash and slash are both accepted as separators and mapped to the platform's
        // separator.
        Assert.Equal(Path.Combine("Game", "Binaries", "x.exe"), Installation.Relative("Game\\Binaries/x.exe"));
        // The marker name is allowed below the top level, so only a root entry with that name is
        // reserved.
        Assert.Equal(Path.Combine("sub", ".eltavan-installed"), Installation.Relative("sub/.eltavan-installed"));
    }

    [Fact]
    public void LauncherManifestNeedsExactlyVersionHashAndSize()
    {
        LauncherActivation.LauncherRelease Read(string json) => LauncherActivation.LauncherRelease.Read(new MemoryStream(Encoding.UTF8.GetBytes(json)));
        var release = Read("{\"version\":\"1.2.3.4\",\"sha256\":\"" + Hash + "\",\"size\":5}");
        Assert.Equal(new System.Version(1, 2, 3, 4), release.Version);
        Assert.Equal(5, release.Size);
        // Size matches at 5 bytes but the hash does not, so Matches checks content and not just
        // length.
        Assert.False(release.Matches(new MemoryStream(new byte[] { 1, 2, 3, 4, 5 })));
        // Each entry differs from the valid manifest in one way: a three-part version, an extra
        // field, an uppercase hash, size as a string, a zero or oversized size, a non-object, or
        // an extra padded field.
        var bad = new[]
        {
            "{\"version\":\"1.2.3\",\"sha256\":\"" + Hash + "\",\"size\":5}",
            "{\"version\":\"1.2.3.4\",\"sha256\":\"" + Hash + "\",\"size\":5,\"extra\":1}",
            "{\"version\":\"1.2.3.4\",\"sha256\":\"" + Hash.ToUpperInvariant() + "\",\"size\":5}",
            "{\"version\":\"1.2.3.4\",\"sha256\":\"" + Hash + "\",\"size\":\"5\"}",
            "{\"version\":\"1.2.3.4\",\"sha256\":\"" + Hash + "\",\"size\":0}",
            "{\"version\":\"1.2.3.4\",\"sha256\":\"" + Hash + "\",\"size\":134217729}",
            "[1,2]",
            "{\"version\":\"1.2.3.4\",\"sha256\":\"" + Hash + "\",\"size\":5,\"pad\":\"" + new string(' ', 4096) + "\"}",
        };
        foreach (var json in bad) Assert.Throws<InvalidDataException>(() => Read(json));
    }

    [Fact]
    public void LauncherStageRefusesAFileThatDiffersFromTheManifest()
    {
        var bytes = Encoding.UTF8.GetBytes("launcher");
        string sha;
        // Lowercase hex without dashes, the only hash form the launcher reader accepts.
        using (var hash = System.Security.Cryptography.SHA256.Create()) sha = System.BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        var release = LauncherActivation.LauncherRelease.Read(new MemoryStream(Encoding.UTF8.GetBytes("{\"version\":\"2.0.0.0\",\"sha256\":\"" + sha + "\",\"size\":" + bytes.Length + "}")));
        var folder = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N"));
        var target = Path.Combine(folder, "RaldeTix.exe");
        // The folder was never created, so Stage must make it before writing.
        release.Stage(new MemoryStream(bytes), target);
        Assert.Equal(bytes, File.ReadAllBytes(target));
        // Same length, different content: refused on the hash.
        Assert.Throws<InvalidDataException>(() => release.Stage(new MemoryStream(Encoding.UTF8.GetBytes("launcheR")), target));
        Assert.Throws<InvalidDataException>(() => release.Stage(new MemoryStream(Encoding.UTF8.GetBytes("launcher+")), target));
        // After both refusals the earlier file is intact and no temp file remains beside it.
        Assert.Equal(bytes, File.ReadAllBytes(target));
        Assert.Single(Directory.GetFiles(folder));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ReleaseManifestChecksVersionHashSizeExecutableAndIndex()
    {
        // The top-level sha256 may be uppercase here, unlike in the launcher manifest, and Key
        // uses the lowercase form: "1.2.0-" followed by 64 a's.
        var release = new Release(Manifest(Release(sha: Hash.ToUpperInvariant())));
        Assert.Equal("1.2.0-" + Hash, release.Key);
        // SameContents compares the file indexes. One differing file hash gives false even though
        // version and package hash are equal.
        Assert.True(release.SameContents(new Release(Manifest(Release()))));
        Assert.False(release.SameContents(new Release(Manifest(Release(files: "{\"Game/Run.exe\":\"" + new string('b', 64) + "\"}")))));
        // Variants: negative version, short hash, non-.exe executable, zero or fractional size, an
        // empty index, an index lacking the executable, a backslash path, paths equal when case is
        // ignored, an uppercase file hash, and a traversal path.
        var bad = new[]
        {
            Release(version: "-1"),
            Release(sha: "abc"),
            Release(executable: "Game/Run.sh"),
            Release(size: "0"),
            Release(size: "1.5"),
            Release(files: "{}"),
            Release(files: "{\"Other.exe\":\"" + Hash + "\"}"),
            Release(files: "{\"Game\\\\Run.exe\":\"" + Hash + "\"}"),
            Release(files: "{\"Game/Run.exe\":\"" + Hash + "\",\"game/run.exe\":\"" + Hash + "\"}"),
            Release(files: "{\"Game/Run.exe\":\"" + Hash.ToUpperInvariant() + "\"}"),
            Release(files: "{\"Game/Run.exe\":\"" + Hash + "\",\"../x\":\"" + Hash + "\"}"),
        };
        foreach (var json in bad) Assert.Throws<InvalidDataException>(() => new Release(Manifest(json)));
        // A valid manifest still throws when the second argument is "outro".
        Assert.Throws<InvalidDataException>(() => new Release(Manifest(Release()), "outro"));
    }

    [Fact]
    public void RefundEligibilityAndStateFollowTheOrder()
    {
        var paid = new StoreOrder { Id = "cs_1", Product = "hospzu", Status = "paid" };
        // Eligible needs a paid order with a non-empty Id, the product hospzu and no refund
        // status; each later case breaks one of these.
        Assert.True(RefundRequestDialog.Eligible(paid));
        Assert.Null(RefundRequestDialog.StateText(paid));
        Assert.StartsWith("Desistiu da compra", RefundRequestDialog.StateDetail(paid));
        Assert.False(RefundRequestDialog.Eligible(new StoreOrder { Id = "cs_1", Product = "o-vigia", Status = "paid" }));
        Assert.False(RefundRequestDialog.Eligible(new StoreOrder { Id = "", Product = "hospzu", Status = "paid" }));
        var pending = new StoreOrder { Id = "cs_2", Product = "hospzu", Status = "pending" };
        Assert.False(RefundRequestDialog.Eligible(pending));
        Assert.StartsWith("O reembolso pode ser solicitado depois", RefundRequestDialog.StateDetail(pending));
        Assert.Equal("Este pedido não pode receber uma solicitação de reembolso.", RefundRequestDialog.StateDetail(new StoreOrder { Id = "cs_3", Product = "hospzu", Status = "refunded" }));
        // Once any refund status is set, the order is no longer eligible. An unknown status falls
        // back to a generic label.
        var asked = new StoreOrder { Id = "cs_4", Product = "hospzu", Status = "paid", RefundStatus = "pending" };
        Assert.False(RefundRequestDialog.Eligible(asked));
        Assert.Equal("Reembolso em análise", RefundRequestDialog.StateText(asked));
        asked.RefundStatus = "denied";
        Assert.Equal("Reembolso recusado", RefundRequestDialog.StateText(asked));
        asked.RefundStatus = "other_state";
        Assert.Equal("Solicitação de reembolso registrada", RefundRequestDialog.StateText(asked));
        Assert.Equal("Acompanhe a resposta no seu e-mail.", RefundRequestDialog.StateDetail(asked));
        Assert.Equal("", RefundRequestDialog.StateDetail(null));
    }

    [Fact]
    public void PollIntervalFollowsTheLibraryState()
    {
        // Pending polls every 8 s, or 30 s when the second argument is true; Available every 60 s;
        // Missing every 12 s.
        Assert.Equal(8000, Launcher.PollInterval(LibraryState.Pending));
        Assert.Equal(30000, Launcher.PollInterval(LibraryState.Pending, true));
        Assert.Equal(60000, Launcher.PollInterval(LibraryState.Available));
        Assert.Equal(12000, Launcher.PollInterval(LibraryState.Missing));
    }

    static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var buffer = new MemoryStream();
        // leaveOpen is true so the buffer outlives the archive. The archive is disposed before
        // ToArray, which writes the central directory a reader needs.
        using (var zip = new System.IO.Compression.ZipArchive(buffer, System.IO.Compression.ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        return buffer.ToArray();
    }

    static string Sha(byte[] bytes)
    {
        using var hash = System.Security.Cryptography.SHA256.Create();
        // Lowercase hex without dashes, matching the form the manifests require.
        return System.BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// A size below zero means the package's real length. Passing another size makes the manifest
    /// disagree with the bytes while the hash still matches.
    /// </summary>
    static Release For(byte[] package, long size = -1, params (string Name, string Text)[] files)
    {
        var index = string.Join(",", files.Select(file => "\"" + file.Name + "\":\"" + Sha(Encoding.UTF8.GetBytes(file.Text)) + "\""));
        return new Release(Manifest(Release(sha: Sha(package), size: (size < 0 ? package.Length : size).ToString(), files: "{" + index + "}")));
    }

    [Fact]
    public void UnpackAndVerifyFilesRefuseWhatDiffersFromTheManifest()
    {
        var folder = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var game = ("Game/Run.exe", "jogo");
        // Writes the package to a new zip and unpacks it into a new folder, so each call is
        // isolated; the callback does nothing.
        string Unpacked(byte[] package, Release release)
        {
            var file = Path.Combine(folder, System.Guid.NewGuid().ToString("N") + ".zip");
            var target = Path.Combine(folder, System.Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(file, package);
            Installation.Unpack(file, target, release, () => { });
            return target;
        }
        var good = Zip(game, ("Game/data.txt", "dados"));
        var release = For(good, -1, game, ("Game/data.txt", "dados"));
        var stage = Unpacked(good, release);
        // Third argument false: the folder must hold exactly the indexed files with their hashes.
        Installation.VerifyFiles(release, stage, false, null);

        // A size one byte off is reported with the same SHA-256 message as a hash mismatch.
        Assert.Contains("SHA-256", Assert.Throws<InvalidDataException>(() => Unpacked(good, For(good, good.Length + 1, game))).Message);
        var other = Zip(game, ("Game/data.txt", "dadoz"));
        Assert.Contains("SHA-256", Assert.Throws<InvalidDataException>(() => Unpacked(other, new Release(Manifest(Release(sha: Sha(good), size: other.Length.ToString()))))).Message);
        var twice = Zip(game, ("Game/A.txt", "1"), ("game/a.TXT", "2"));
        // Game/A.txt and game/a.TXT collide when case is ignored. The check covers entries absent
        // from the index too.
        Assert.Equal("O pacote repete um caminho.", Assert.Throws<InvalidDataException>(() => Unpacked(twice, For(twice, -1, game))).Message);
        var escaping = Zip(game, ("../fora.txt", "x"));
        Assert.Equal("O pacote contém um caminho inválido.", Assert.Throws<InvalidDataException>(() => Unpacked(escaping, For(escaping, -1, game))).Message);

        // A file outside the index fails verification.
        File.WriteAllText(Path.Combine(stage, "Game", "extra.txt"), "x");
        Assert.Throws<InvalidDataException>(() => Installation.VerifyFiles(release, stage, false, null));
        File.Delete(Path.Combine(stage, "Game", "extra.txt"));
        Directory.CreateDirectory(Path.Combine(stage, "Saved", "Logs"));
        File.WriteAllText(Path.Combine(stage, "Saved", "Logs", "jogo.log"), "x");
        // With true, the file under Saved/Logs is accepted; with false, the same folder is
        // refused.
        Installation.VerifyFiles(release, stage, true, null);
        Assert.Throws<InvalidDataException>(() => Installation.VerifyFiles(release, stage, false, null));
        // A changed indexed file fails even with true, and so does a deleted one.
        File.WriteAllText(Path.Combine(stage, "Game", "data.txt"), "alterado");
        Assert.Throws<InvalidDataException>(() => Installation.VerifyFiles(release, stage, true, null));
        File.Delete(Path.Combine(stage, "Game", "data.txt"));
        Assert.Throws<InvalidDataException>(() => Installation.VerifyFiles(release, stage, true, null));
        Directory.Delete(folder, true);
    }
}
