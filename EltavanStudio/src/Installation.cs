/*
 * Installs, checks and removes launcher-managed game versions under a per-user
 * LocalApplicationData folder, with each version in its own folder under games\<product>. Install
 * takes a cross-process lock and reuses a version only if its files still hash to the manifest.
 * Otherwise InstallVersion downloads into a private stage folder, where Unpack checks the package
 * and extracts it with path and size limits, and VerifyFiles checks the result. It then writes a
 * marker holding the package SHA-256 and swaps the stage into place, keeping the old copy until
 * the swap succeeds. Marker files tie a folder to a package hash, and RemoveGameFiles renames them
 * before deleting so that an interrupted removal can be found again. CheckPath and the tree walks
 * reject symbolic links and junctions along every path they touch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Eltavan.Studio;

static class Installation
{
    /// <summary>
    /// Every path built here sits below this folder; Games appends "games" and the product name, so
    /// a hospzu version lives in Root\games\hospzu\&lt;key&gt;.
    /// </summary>
    internal static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Eltavan Studio",
        "Launcher");
    /// <summary>
    /// No byte order mark, so a marker written from a 64-character hash is exactly 64 bytes;
    /// throwOnInvalidBytes makes reading a marker with invalid UTF-8 raise rather than substitute
    /// characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Holds the package SHA-256 of a completed install; Removing is the same file renamed during
    /// RemoveGameFiles, and Relative refuses both names as top-level package entries.
    /// </summary>
    private const string Marker = ".eltavan-installed";
    private const string Removing = ".eltavan-removing";

    /// <summary>
    /// Turns off legacy path normalization and the MAX_PATH block in .NET Framework path handling,
    /// so deep game paths longer than 260 characters can be opened.
    /// </summary>
    internal static void EnableLongPaths()
    {
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
    }

    static string Games(string product)
    {
        return Path.Combine(Root, "games", product);
    }

    /// <summary>
    /// Turns a package or manifest path written with either slash into a platform relative path,
    /// throwing for any segment that could leave the target folder or that Windows would silently
    /// change. Example: "Game/Binaries/x.exe" becomes "Game\Binaries\x.exe", while "../x", "a//b",
    /// "/a", "C:/x", "aux.txt" and "name." are all rejected.
    /// </summary>
    internal static string Relative(string entry)
    {
        string[] parts = entry.Replace('\\', '/').Split('/');
        foreach (string part in parts)
        {
            // An empty segment catches leading, trailing or doubled separators; Windows strips
            // trailing dots and spaces, so "a." would alias "a"; the pattern matches reserved
            // device names alone or with any extension, case-insensitively, including
            // superscript-digit forms.
            if (part.Length == 0 || part == "." || part == ".." ||
                part.EndsWith(".") || part.EndsWith(" ") ||
                part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                Regex.IsMatch(part, @"\A(?:con|prn|aux|nul|com[1-9¹²³]|lpt[1-9¹²³]|conin\$|conout\$)(?:\.|\z)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                throw new InvalidDataException("O pacote contém um caminho inválido.");
            }
        }
        // Markers are only read at the top of a version folder, so only the first segment needs
        // this check.
        if (parts[0].Equals(Marker, StringComparison.OrdinalIgnoreCase) ||
            parts[0].Equals(Removing, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Nome de instalação reservado.");
        }
        return String.Join(Path.DirectorySeparatorChar.ToString(), parts);
    }

    /// <summary>
    /// The executable path also goes through Relative, so a manifest cannot point it outside the
    /// version folder.
    /// </summary>
    internal static string Exe(Release release)
    {
        return Path.Combine(Games(release.Product), release.Key, Relative(release.Executable));
    }

    /// <summary>
    /// True when any managed hospzu folder is a completed install (the installed marker, not just
    /// Removing) and holds the fixed shipping executable.
    /// </summary>
    internal static bool PreviousVersionInstalled()
    {
        return ManagedGames().Any(dir =>
        {
            return File.Exists(Path.Combine(dir, Marker)) &&
                File.Exists(Path.Combine(dir, @"PavilhaoCarmim\Binaries\Win64\PavilhaoCarmim-Win64-Shipping.exe"));
        });
    }

    /// <summary>
    /// Walks from the full path up to the drive root, where GetDirectoryName returns null, and
    /// throws IOException when any existing component is a reparse point such as a symbolic link or
    /// junction. Components that do not exist yet are skipped, so it can run before folders are
    /// created.
    /// </summary>
    internal static void CheckPath(string path)
    {
        string full = Path.GetFullPath(path);
        for (string item = full; item != null; item = Path.GetDirectoryName(item))
        {
            FileAttributes attributes;
            try
            {
                attributes = File.GetAttributes(item);
            }
            catch (FileNotFoundException)
            {
                continue;
            }
            catch (DirectoryNotFoundException)
            {
                continue;
            }
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("O caminho da instalação contém um link ou uma junção. Confira a pasta de HOSPZU.");
            }
        }
    }

    /// <summary>
    /// Lists only hospzu version folders named "&lt;prefix&gt;-&lt;64 lowercase hex&gt;" whose
    /// installed or removing marker, tried in that order, is exactly 64 bytes and equals that hex.
    /// Example: "1.4.0-&lt;hash&gt;" with a matching .eltavan-installed counts, but uppercase hex
    /// or a missing marker does not. Dot-prefixed stage and previous folders never match, and a
    /// missing root gives an empty list.
    /// </summary>
    static List<string> ManagedGames()
    {
        string root = Games("hospzu");
        CheckPath(root);
        List<string> result = new List<string>();
        if (!Directory.Exists(root)) return result;
        foreach (string dir in Directory.EnumerateDirectories(root))
        {
            string name = Path.GetFileName(dir);
            Match match = Regex.Match(name, @"\A[0-9A-Za-z][0-9A-Za-z._-]{0,63}-(?<sha>[a-f0-9]{64})\z");
            if (!match.Success) continue;
            CheckPath(dir);
            foreach (string marker in new[] { Marker, Removing })
            {
                string path = Path.Combine(dir, marker);
                CheckPath(path);
                if (!File.Exists(path)) continue;
                FileInfo marked = new FileInfo(path);
                // Checking the length first means a large file is never read.
                if (marked.Length == 64 && String.Equals(File.ReadAllText(path, Utf8), match.Groups["sha"].Value, StringComparison.Ordinal))
                {
                    result.Add(dir);
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Parses the text before the last dash, which ManagedGames guarantees exists:
    /// "1.4.0-&lt;hash&gt;" gives 1.4.0, while "beta-&lt;hash&gt;" or "2-&lt;hash&gt;" (Version
    /// needs two to four parts) give 0.0 and sort lowest.
    /// </summary>
    private static Version GameVersion(string folder)
    {
        string name = Path.GetFileName(folder);
        int split = name.LastIndexOf('-');
        Version version;
        return Version.TryParse(name.Substring(0, split), out version) ?
            version : new Version();
    }

    /// <summary>
    /// Newest version wins, with ties broken by the latest folder write time; returns null when no
    /// managed folder exists.
    /// </summary>
    internal static string FindGameDirectory()
    {
        return ManagedGames()
            .OrderByDescending(GameVersion)
            .ThenByDescending(Directory.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// Throws if a process with either game name runs an executable inside any of the given
    /// folders. Appending the separator keeps "…\1.0-x" from matching "…\1.0-xy", and processes
    /// running from elsewhere are ignored.
    /// </summary>
    static void EnsureGameStopped(List<string> versions)
    {
        foreach (string name in new[] { "PavilhaoCarmim", "PavilhaoCarmim-Win64-Shipping" })
        {
            foreach (Process process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    string image;
                    try
                    {
                        image = process.MainModule.FileName;
                    }
                    catch (InvalidOperationException)
                    {
                        // The process exited while its module was being read.
                        continue;
                    }
                    catch (System.ComponentModel.Win32Exception ex)
                    {
                        // The module path could not be read; a process that is still running
                        // blocks removal because its location is unknown.
                        if (process.HasExited) continue;
                        throw new IOException("Feche o HOSPZU antes de desinstalar.", ex);
                    }
                    if (versions.Any(version => image.StartsWith(version + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new IOException("Feche o HOSPZU antes de desinstalar.");
                    }
                }
            }
        }
    }

    private static bool SaveFolder(string name)
    {
        return String.Equals(name, "Saved", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(name, "SaveGames", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks the tree depth-first and sorts entries into files to delete, directories and saves. A
    /// directory is added after its contents, so deeper ones come first and can be emptied before
    /// their parents. Everything under a Saved or SaveGames folder at any depth, plus any .sav
    /// file, counts as a save, and those folders are never listed. Marker files are left out, and a
    /// reparse point throws, so recursion never follows a link.
    /// </summary>
    private static void CollectGameFiles(
        string dir,
        List<string> files,
        List<string> directories,
        List<string> saves,
        bool insideSave)
    {
        foreach (string path in Directory.EnumerateFileSystemEntries(dir))
        {
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("A instalação contém um link ou uma junção. Confira a pasta de HOSPZU.");
            }
            string name = Path.GetFileName(path);
            if ((attributes & FileAttributes.Directory) != 0)
            {
                bool saved = insideSave || SaveFolder(name);
                CollectGameFiles(path, files, directories, saves, saved);
                if (!saved) directories.Add(path);
            }
            else if (insideSave || String.Equals(Path.GetExtension(path), ".sav", StringComparison.OrdinalIgnoreCase))
            {
                saves.Add(path);
            }
            else if (name != Marker && name != Removing)
            {
                files.Add(path);
            }
        }
    }

    /// <summary>
    /// Allow-list of player data relative to a version folder, with or without a leading
    /// PavilhaoCarmim segment. Example: "PavilhaoCarmim\Saved\SaveGames\slot1.sav" and
    /// "Saved/Logs/run.log" pass, but "Saved/Config/Windows/Engine.ini" does not; &amp;&amp; binds
    /// tighter than ||, so the return is three alternatives.
    /// </summary>
    private static bool PlayerFile(string relative)
    {
        string value = relative.Replace('\\', '/');
        if (value.StartsWith("PavilhaoCarmim/", StringComparison.OrdinalIgnoreCase))
        {
            value = value.Substring("PavilhaoCarmim/".Length);
        }
        return value.StartsWith("Saved/SaveGames/", StringComparison.OrdinalIgnoreCase) &&
                value.EndsWith(".sav", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("Saved/Logs/", StringComparison.OrdinalIgnoreCase) &&
                value.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(value, "Saved/Config/Windows/GameUserSettings.ini", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies player files from the installed folder into the stage before the swap. It returns
    /// true when any save-area file was not carried over, either because it is off the allow-list
    /// (for example "Saved/Crashes/dump.dmp") or because the new release ships that path, which
    /// File.Copy without overwrite would also refuse.
    /// </summary>
    private static bool KeepLocalSaves(string previous, string stage, Release release)
    {
        CheckPath(previous);
        List<string> saves = new List<string>();
        CollectGameFiles(previous, new List<string>(), new List<string>(), saves, false);
        bool skipped = false;
        foreach (string path in saves)
        {
            // previous has no trailing separator here, so +1 drops the separator.
            string relative = path.Substring(previous.Length + 1);
            if (!PlayerFile(relative) || release.Files.ContainsKey(relative))
            {
                skipped = true;
                continue;
            }
            string target = Path.Combine(stage, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(path, target, false);
        }
        return skipped;
    }

    /// <summary>
    /// The order matters: check that the game is stopped, collect everything before changing
    /// anything, rename markers, delete files, remove emptied directories deepest first, then
    /// delete the removing markers and the version folders. After an interruption the folder still
    /// matches ManagedGames through its Removing marker but no longer counts as installed. Saves
    /// are never deleted, so a folder holding them survives with only its saves.
    /// </summary>
    internal static void RemoveGameFiles()
    {
        List<string> versions = ManagedGames();
        EnsureGameStopped(versions);
        List<string> files = new List<string>();
        List<string> directories = new List<string>();
        List<string> preserved = new List<string>();
        foreach (string dir in versions)
        {
            CollectGameFiles(dir, files, directories, preserved, false);
        }
        foreach (string dir in versions)
        {
            string marker = Path.Combine(dir, Marker);
            CheckPath(marker);
            // If an interrupted removal left only the Removing marker, nothing is renamed here and
            // the later delete still handles it.
            if (File.Exists(marker)) File.Move(marker, Path.Combine(dir, Removing));
        }
        foreach (string file in files)
        {
            // Each path is checked again just before deletion, in case a link appeared after
            // collection.
            CheckPath(file);
            File.Delete(file);
        }
        foreach (string dir in directories)
        {
            CheckPath(dir);
            // Directories that still hold files, such as parents of kept saves, stay in place.
            if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
        }
        foreach (string dir in versions)
        {
            string mark = Path.Combine(dir, Removing);
            CheckPath(mark);
            File.Delete(mark);
            if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
        }
    }

    /// <summary>
    /// Quick check with no hashing: the marker exists, is under 128 bytes, equals release.Sha
    /// exactly, and the executable is present.
    /// </summary>
    internal static bool Installed(Release release)
    {
        string markerFile = Path.Combine(Games(release.Product), release.Key, Marker);
        FileInfo marked = new FileInfo(markerFile);
        return marked.Exists && marked.Length < 128 && File.Exists(Exe(release)) &&
            File.ReadAllText(markerFile, Utf8) == release.Sha;
    }

    /// <summary>
    /// Hashes from the stream's current position to its end and returns 64 lowercase hex
    /// characters, the same form used in manifests and markers.
    /// </summary>
    static string Digest(Stream stream)
    {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Compares the tree with release.Files: each manifest path must appear with a matching
    /// SHA-256, none may be missing, and no link is allowed. With installed false (a fresh stage)
    /// any extra file fails; with installed true the marker and PlayerFile entries are allowed.
    /// When verified is given, every hashed file stays open with FileShare.Read until the callback
    /// returns, so other processes cannot write to or delete it in between; the finally closes them
    /// even on failure.
    /// </summary>
    internal static void VerifyFiles(Release release, string directory, bool installed, Action verified)
    {
        CheckPath(directory);
        HashSet<string> expected = new HashSet<string>(release.Files.Keys, StringComparer.OrdinalIgnoreCase);
        Stack<string> folders = new Stack<string>();
        List<FileStream> reservations = new List<FileStream>();
        folders.Push(directory);
        try
        {
            while (folders.Count > 0)
            {
                foreach (string item in Directory.EnumerateFileSystemEntries(folders.Pop()))
                {
                    FileAttributes attributes = File.GetAttributes(item);
                    if ((attributes & FileAttributes.ReparsePoint) != 0) throw IntegrityFailure();
                    if ((attributes & FileAttributes.Directory) != 0)
                    {
                        folders.Push(item);
                        continue;
                    }
                    string relative = item.Substring(directory.Length + 1);
                    // Remove both tests and consumes the manifest entry, so whatever is left after
                    // the walk is missing from disk.
                    if (!expected.Remove(relative))
                    {
                        if (!installed || relative != Marker && !PlayerFile(relative)) throw IntegrityFailure();
                        continue;
                    }
                    FileStream file = new FileStream(item, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
                    if (verified != null) reservations.Add(file);
                    try
                    {
                        if (Digest(file) != release.Files[relative]) throw IntegrityFailure();
                    }
                    finally
                    {
                        if (verified == null) file.Dispose();
                    }
                }
            }
            // Manifest entries never found on disk.
            if (expected.Count > 0) throw IntegrityFailure();
            if (verified != null) verified();
        }
        finally
        {
            foreach (FileStream reservation in reservations) reservation.Dispose();
        }
    }

    static InvalidDataException IntegrityFailure()
    {
        return new InvalidDataException("Os arquivos instalados diferem do manifesto oficial. Use Reparar HOSPZU para baixar a cópia correta.");
    }

    /// <summary>
    /// The marker check runs first, then the full hash check; verified runs while the files are
    /// still held open.
    /// </summary>
    internal static void VerifyInstalled(Release release, Action verified)
    {
        if (!Installed(release)) throw IntegrityFailure();
        VerifyFiles(release, Path.Combine(Games(release.Product), release.Key), true, verified);
    }

    /// <summary>
    /// Checks the package's size and SHA-256 against the release, then calls extracting, then
    /// writes entries under target with limits on count, paths and total size.
    /// </summary>
    internal static void Unpack(string package, string target, Release release, Action extracting)
    {
        // Extraction budget is 32 times the package size, clamped to 64 MiB through 128 GiB: Size
        // 10 MiB gives 320 MiB, 1 MiB gives 64 MiB, and 8 GiB gives 128 GiB.
        long maximum = Math.Min(137438953472L, Math.Max(67108864L, release.Size * 32));
        using (FileStream input = new FileStream(package, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (input.Length != release.Size || Digest(input) != release.Sha)
            {
                throw new InvalidDataException("O SHA-256 do pacote baixado difere do manifesto oficial.");
            }
            // Digest left the stream at its end, so it is rewound before the archive reads it.
            input.Position = 0;
            extracting();
            using (ZipArchive archive = new ZipArchive(input, ZipArchiveMode.Read))
            {
                if (archive.Entries.Count > 100000)
                {
                    throw new InvalidDataException("O pacote contém arquivos demais.");
                }
        // Destinations compare case-insensitively, as Windows paths do, so "A/x" and "a/x" count
        // as one path; folder and file entries share the set.
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string name = entry.FullName.Replace('\\', '/');
            bool folder = name.EndsWith("/", StringComparison.Ordinal);
            if (folder) name = name.Substring(0, name.Length - 1);
            string destination = Path.Combine(target, Relative(name));
            if (!seen.Add(destination)) throw new InvalidDataException("O pacote repete um caminho.");
            if (folder)
            {
                Directory.CreateDirectory(destination);
                continue;
            }
            // Written as a subtraction so the running sum cannot overflow; lengths here are the
            // declared uncompressed sizes.
            if (entry.Length > maximum - expanded)
            {
                throw new InvalidDataException("O pacote excede o espaço de instalação previsto.");
            }
            expanded += entry.Length;
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            using (Stream source = entry.Open())
            using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = new byte[128 * 1024];
                long copied = 0;
                int count;
                while ((count = source.Read(bytes, 0, bytes.Length)) > 0)
                {
                    copied += count;
                    // The declared length is enforced while copying, so extra data is stopped
                    // before it is written.
                    if (copied > entry.Length)
                    {
                        throw new InvalidDataException("O arquivo extraído excede o tamanho declarado.");
                    }
                    output.Write(bytes, 0, count);
                }
                if (copied != entry.Length)
                {
                    throw new InvalidDataException("Arquivo incompleto no pacote.");
                }
            }
        }
            }
        }
    }

    /// <summary>
    /// Takes a named mutex in the session-local namespace, shared by processes in the same user
    /// session. WaitOne(0) does not wait, so a second install or removal fails at once. An
    /// abandoned mutex, whose owner ended without releasing it, is still granted to the caller, so
    /// work goes on. ReleaseMutex must run on the thread that took it, which holds because
    /// operation runs synchronously.
    /// </summary>
    internal static void WithGameFiles(Action operation)
    {
        using (Mutex installation = new Mutex(false, @"Local\EltavanStudioHospzuInstall"))
        {
            bool owned;
            try
            {
                owned = installation.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                owned = true;
            }
            if (!owned)
            {
                throw new IOException("Os arquivos do HOSPZU estão em uso. Aguarde a operação atual e tente novamente.");
            }
            try
            {
                operation();
            }
            finally
            {
                installation.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Under the lock, an install that already has a marker is fully rehashed. Only an integrity
    /// failure (InvalidDataException) falls through to reinstalling; other errors propagate. The
    /// hospzu sync runs on both paths.
    /// </summary>
    internal static void Install(
        Store store,
        Release release,
        Action<long> downloaded,
        Action extracting)
    {
        WithGameFiles(() =>
        {
            bool verified = false;
            if (Installed(release))
            {
                try
                {
                    VerifyFiles(release, Path.Combine(Games(release.Product), release.Key), true, null);
                    verified = true;
                }
                catch (InvalidDataException)
                {
                }
            }
            if (!verified)
            {
                InstallVersion(store, release, downloaded, extracting);
            }
            if (release.Product == "hospzu") GameManagement.SyncInstalledGame();
        });
    }

    /// <summary>
    /// Layout: games\.stage-&lt;guid&gt; holds package.zip and content, the install lives at
    /// games\&lt;key&gt;, and games\.previous-&lt;key&gt; holds the old copy during the swap.
    /// Dot-prefixed names fail the ManagedGames pattern, so they are never taken for installs.
    /// </summary>
    static void InstallVersion(
        Store store,
        Release release,
        Action<long> downloaded,
        Action extracting)
    {
        string games = Games(release.Product);
        CheckPath(games);
        Directory.CreateDirectory(games);
        string stageRoot = Path.Combine(games, ".stage-" + Guid.NewGuid().ToString("N"));
        string package = Path.Combine(stageRoot, "package.zip");
        string stage = Path.Combine(stageRoot, "content");
        string final = Path.Combine(games, release.Key);
        string previous = Path.Combine(games, ".previous-" + release.Key);
        CheckPath(final);
        CheckPath(previous);
        // A previous folder left by an interrupted run is restored if the install folder is
        // missing, since the run stopped between the two moves; otherwise it is set aside under a
        // .recovered-<guid> name rather than deleted.
        if (Directory.Exists(previous))
        {
            if (!Directory.Exists(final))
            {
                Directory.Move(previous, final);
            }
            else
            {
                Directory.Move(previous, Path.Combine(games, ".recovered-" + Guid.NewGuid().ToString("N")));
            }
        }
        Directory.CreateDirectory(stage);
        try
        {
            store.Download(release, package, downloaded);
            Unpack(package, stage, release, extracting);
            // Strict mode runs before the marker and saves are added, since either would count as
            // an unexpected file.
            VerifyFiles(release, stage, false, null);
            // The manifest is read again after the download; if the store's release changed
            // meanwhile, the install is aborted.
            Release current = store.Manifest(release.Product);
            if (!release.SameContents(current))
            {
                throw new InvalidDataException("Há uma nova versão na loja. Atualize a biblioteca.");
            }
            // The marker goes into the stage before the move, so the install folder only appears
            // with it; Installed and ManagedGames compare it with release.Sha.
            File.WriteAllText(Path.Combine(stage, Marker), release.Sha, Utf8);
            bool playerDataSkipped = false;
            if (Directory.Exists(final))
            {
                // Saves are copied before the old folder is moved away, and the skipped flag
                // decides whether that folder is later deleted.
                playerDataSkipped = KeepLocalSaves(final, stage, release);
                Directory.Move(final, previous);
            }
            try
            {
                // Renaming the whole stage is the switch point; if it fails and nothing arrived at
                // the install folder, the old copy is moved back.
                Directory.Move(stage, final);
            }
            catch
            {
                if (Directory.Exists(previous) && !Directory.Exists(final))
                {
                    Directory.Move(previous, final);
                }
                throw;
            }
            // An old user save or log is evidence of possible gameplay use and
            // cannot be removed behind its back automatically.
            if (Directory.Exists(previous) && !playerDataSkipped)
            {
                // Cleanup errors are ignored; a leftover previous folder is handled by the
                // recovery step on the next install.
                try { Directory.Delete(previous, true); }
                catch (IOException) {}
                catch (UnauthorizedAccessException) {}
            }
        }
        finally
        {
            // Removes the package and, after a failure, any partial content; on success the
            // content was already moved out.
            try { Directory.Delete(stageRoot, true); }
            catch (IOException) {}
            catch (UnauthorizedAccessException) {}
        }
    }
}
