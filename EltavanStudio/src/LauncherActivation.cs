/*
 * Starts the game, keeps an embedded icon on the game's main window, and makes the launcher run as
 * one instance per user through named kernel objects. It also checks the launcher executable
 * against a small store manifest and keeps a per-user session token encrypted with DPAPI. Prepare
 * reads the manifest. PrepareOfficial then either stages a verified copy into a versioned folder,
 * starts it and returns false, or, when already running from that copy, refreshes the stable copy
 * and returns true. TakeInstance runs at startup; a losing instance signals an event that the
 * owner picks up later through Receive.
 */
namespace Eltavan.Studio;

using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Drawing;
using System.IO.Compression;
using System.Net;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

/// <summary>
/// Starts processes through Process.Start unless the executable path is too long, in which case it
/// calls CreateProcessW directly with extended-length paths.
/// </summary>
static class GameProcess
{
    /// <summary>
    /// Receives the handles and ids that CreateProcessW writes out; field order must match the
    /// native layout because it is marshalled sequentially.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInfo
    {
        public IntPtr Process;
        public IntPtr Thread;
        public int ProcessId;
        public int ThreadId;
    }

    /// <summary>
    /// Only Size is set before CreateProcessW; every other field stays zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public IntPtr Reserved;
        public IntPtr Desktop;
        public IntPtr Title;
        public int X, Y, Width, Height, Columns, Rows, Fill, Flags;
        public short ShowWindow, ReservedSize;
        public IntPtr ReservedBytes;
        public IntPtr Input, Output, Error;
    }

    [DllImport("kernel32.dll", EntryPoint = "CreateProcessW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessW(
        string application, StringBuilder commandLine,
        IntPtr processSecurity, IntPtr threadSecurity,
        bool inheritHandles, uint flags, string environment,
        string directory, ref StartupInfo startup, out ProcessInfo child);

    [DllImport("kernel32.dll", EntryPoint = "GetShortPathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetShortPathNameW(string path, StringBuilder destination, int size);

    [DllImport("kernel32.dll", EntryPoint = "ResumeThread", SetLastError = true)]
    private static extern uint ResumeThread(IntPtr thread);

    [DllImport("kernel32.dll", EntryPoint = "TerminateProcess")]
    private static extern bool TerminateProcess(IntPtr process, uint code);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Adds the extended-length prefix. Examples: "C:\G\x.exe" becomes "\\?\C:\G\x.exe",
    /// "\\srv\share\x.exe" becomes "\\?\UNC\srv\share\x.exe", and an already prefixed path is
    /// returned unchanged. Callers pass absolute paths.
    /// </summary>
    private static string ExtendedPath(string absolutePath)
    {
        if (absolutePath.StartsWith(@"\\?\", StringComparison.Ordinal))
            return absolutePath;
        if (!absolutePath.StartsWith(@"\\", StringComparison.Ordinal))
            return @"\\?\" + absolutePath;
        return @"\\?\UNC\" + absolutePath.Substring(2);
    }

    /// <summary>
    /// On the native path, only FileName, Arguments, WorkingDirectory, EnvironmentVariables and
    /// CreateNoWindow from the start info are used. The child is created suspended, wrapped in a
    /// Process, and only then resumed.
    /// </summary>
    internal static Process Start(ProcessStartInfo start)
    {
        if (start.FileName.Length < 260)
            return Process.Start(start);
        string directory = start.WorkingDirectory;
        // A working directory of 260 characters or more is swapped for its short-name form.
        // WorkingDirectory must be non-null here.
        if (directory.Length >= 260)
        {
            StringBuilder shortPath = new StringBuilder(268);
            uint size = GetShortPathNameW(ExtendedPath(directory), shortPath, shortPath.Capacity);
            // GetShortPathNameW returns the required size when the buffer is too small, so a
            // result at or above capacity means nothing usable was written.
            if (size > 0 && size < shortPath.Capacity)
            {
                directory = shortPath.ToString();
                // The prefix is stripped so the length check below measures the plain path, e.g.
                // "\\?\UNC\srv\share\dir" becomes "\\srv\share\dir".
                if (directory.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                    directory = @"\\" + directory.Substring(8);
                else if (directory.StartsWith(@"\\?\", StringComparison.Ordinal))
                    directory = directory.Substring(4);
            }
            if (directory.Length >= 260)
                throw new InvalidDataException(
                    "O caminho da pasta do jogo é longo demais para iniciar HOSPZU neste Windows. É necessário um caminho de instalação mais curto.");
        }
        // The file name is quoted so spaces in the path stay one token; Arguments are appended as
        // given.
        StringBuilder commandLine = new StringBuilder().Append('"').Append(start.FileName).Append('"');
        if (start.Arguments.Length > 0)
            commandLine.Append(' ').Append(start.Arguments);

        // Builds the environment block: "key=value\0" entries sorted ordinal-ignore-case, then one
        // extra "\0". The unicode flag tells CreateProcessW the block is UTF-16.
        string[] keys = new string[start.EnvironmentVariables.Count];
        start.EnvironmentVariables.Keys.CopyTo(keys, 0);
        Array.Sort(keys, StringComparer.OrdinalIgnoreCase);
        StringBuilder environment = new StringBuilder();
        foreach (string key in keys)
            environment.Append(key).Append('=')
                       .Append(start.EnvironmentVariables[key]).Append('\0');
        environment.Append('\0');

        StartupInfo startup = new StartupInfo
        {
            Size = Marshal.SizeOf(typeof(StartupInfo))
        };
        // Starting suspended lets the Process object be obtained before any game code runs, so a
        // failure below can terminate a child that never executed.
        const uint suspended = 0x00000004;
        const uint noConsole = 0x08000000;
        const uint unicode = 0x00000400;
        ProcessInfo child;
        bool created = CreateProcessW(
            ExtendedPath(start.FileName), commandLine, IntPtr.Zero, IntPtr.Zero, false,
            suspended | unicode | (start.CreateNoWindow ? noConsole : 0),
            environment.ToString(), directory, ref startup, out child);
        if (!created)
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

        Process process = null;
        try
        {
            process = Process.GetProcessById(child.ProcessId);
            // Reading Handle makes the Process open its own handle; ResumeThread returns
            // uint.MaxValue on failure.
            if (process.Handle == IntPtr.Zero || ResumeThread(child.Thread) == uint.MaxValue)
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            return process;
        }
        catch
        {
            // Kills the still-suspended child so no orphan is left running when wrapping or
            // resuming fails.
            TerminateProcess(child.Process, 1);
            if (process != null)
                process.Dispose();
            throw;
        }
        finally
        {
            // The raw handles from CreateProcessW are closed on both paths; the returned Process
            // keeps its own handle.
            CloseHandle(child.Thread);
            CloseHandle(child.Process);
        }
    }
}

// A HOSPZU.exe process is not necessarily the window being presented to the user. Scope
// the icon to the process object that the launcher created and only for its main window.
sealed class GameWindowIcon : IDisposable
{
    /// <summary>
    /// Owned by the caller; Dispose does not dispose it.
    /// </summary>
    private readonly Process game;
    private readonly Icon small, large;
    /// <summary>
    /// A WinForms timer, so UpdateWindow runs on the UI thread and needs a message loop. It polls
    /// every 500 ms until an icon is applied, then every 2500 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer check = new System.Windows.Forms.Timer { Interval = 500 };
    /// <summary>
    /// The handle that last received both icons; a new main window handle gets the icons again.
    /// </summary>
    private IntPtr lastWindow;

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);

    [DllImport("user32.dll", EntryPoint = "SendMessageTimeout", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageTimeout(IntPtr window, uint message, IntPtr kind,
        IntPtr icon, uint flags, uint timeout, out IntPtr previous);

    internal GameWindowIcon(Process game)
    {
        this.game = game;
        small = ReadIcon(SystemInformation.SmallIconSize);
        large = ReadIcon(SystemInformation.IconSize);
        check.Tick += delegate { UpdateWindow(); };
        check.Start();
    }

    /// <summary>
    /// Cloning lets the returned icon outlive the resource stream and the source icon, which are
    /// both disposed here.
    /// </summary>
    private static Icon ReadIcon(Size size)
    {
        using (Stream stream = typeof(GameWindowIcon).Assembly.GetManifestResourceStream("art.hospzu.ico"))
        using (Icon source = new Icon(stream, size)) return (Icon)source.Clone();
    }

    /// <summary>
    /// Uses the abort-if-hung flag with a 100 ms timeout so a frozen game window cannot block the
    /// launcher's UI thread; a non-zero result counts as success.
    /// </summary>
    private static bool SetIcon(IntPtr window, int kind, Icon icon)
    {
        const uint message = 0x0080;
        const uint abortIfHung = 0x0002;
        const uint timeoutMilliseconds = 100;
        IntPtr previous;
        return SendMessageTimeout(window, message, new IntPtr(kind), icon.Handle,
            abortIfHung, timeoutMilliseconds, out previous) != IntPtr.Zero;
    }

    /// <summary>
    /// Refresh is needed because Process caches MainWindowHandle. When the game exits the timer
    /// stops for good. Exceptions from a process that can no longer be queried just skip this tick.
    /// </summary>
    private void UpdateWindow()
    {
        IntPtr window;
        try
        {
            game.Refresh();
            if (game.HasExited)
            {
                check.Stop();
                return;
            }
            window = game.MainWindowHandle;
        }
        catch (InvalidOperationException) { return; }
        catch (System.ComponentModel.Win32Exception) { return; }
        if (window == IntPtr.Zero || window == lastWindow) return;
        uint owner;
        // Checks that the window still belongs to the game's process id; a zero result means the
        // handle is no longer a valid window.
        if (GetWindowThreadProcessId(window, out owner) == 0 || owner != game.Id) return;
        // The code pairs kind 0 with the small icon and kind 1 with the large one. Both must
        // succeed, otherwise the next tick retries at the current interval.
        if (SetIcon(window, 0, small) && SetIcon(window, 1, large))
        {
            lastWindow = window;
            check.Interval = 2500;
        }
    }

    public void Dispose()
    {
        check.Dispose();
        small.Dispose(); large.Dispose();
    }
}

sealed class LauncherActivation : IDisposable
{
    /// <summary>
    /// Passed on the command line to the versioned copy when the launcher was asked to play.
    /// </summary>
    internal const string PlayArgument = "--play-hospzu";
    private const string FileName = "RaldeTix.exe";

    /// <summary>
    /// Base name for every named object, scoped to the Local namespace and to the user's SID, so
    /// each user gets separate objects.
    /// </summary>
    private static string Name
    {
        get
        {
            using (WindowsIdentity token = WindowsIdentity.GetCurrent())
            {
                string user;
                // Where the runtime has no SID for the account, the account name stands in.
                try { user = token.User.Value; }
                catch (NotImplementedException) { user = token.Name; }
                return @"Local\EltavanStudio.RaldeTix.exe." +
                       user;
            }
        }
    }
    private readonly Mutex instance;
    private readonly EventWaitHandle play, show;
    private bool owner;

    /// <summary>
    /// Every instance opens or creates the same objects. The events are auto-reset, so each Set is
    /// consumed by exactly one successful wait.
    /// </summary>
    internal LauncherActivation()
    {
        string name = Name;
        play = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Play");
        show = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Show");
        instance = new Mutex(false, name + ".Instance");
    }

    /// <summary>
    /// A zero-timeout wait never blocks. An abandoned mutex means the previous owner died without
    /// releasing it, and the wait still grants ownership. A losing instance raises play or show for
    /// the owner and returns false.
    /// </summary>
    internal bool TakeInstance(bool wantsPlay)
    {
        try { owner = instance.WaitOne(0); }
        catch (AbandonedMutexException) { owner = true; }
        if (!owner) (wantsPlay ? play : show).Set();
        return owner;
    }

    /// <summary>
    /// Polls without blocking and handles at most one signal per call, with play checked first; a
    /// pending show stays signalled for a later call.
    /// </summary>
    internal void Receive(Launcher window)
    {
        if (play.WaitOne(0)) window.OpenFromGame();
        else if (show.WaitOne(0)) window.ShowLauncher();
    }

    public void Dispose()
    {
        // Released only when owned, since releasing an unowned mutex throws; this must run on the
        // thread that called TakeInstance.
        if (owner) instance.ReleaseMutex();
        instance.Dispose(); show.Dispose(); play.Dispose();
    }

    /// <summary>
    /// Builds a four-part version from the file's version resource so it can be compared with the
    /// manifest version.
    /// </summary>
    private static Version VersionOf(string path)
    {
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
        return new Version(info.FileMajorPart, info.FileMinorPart,
                           info.FileBuildPart, info.FilePrivatePart);
    }

    /// <summary>
    /// Copies into a uniquely named temporary file beside the target and then replaces or moves it
    /// into place, so the target is never left half-written.
    /// </summary>
    private static void CopyExecutable(string source, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        string temporaryPath = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.Copy(source, temporaryPath);
            if (File.Exists(target))
                File.Replace(temporaryPath, target, null);
            else File.Move(temporaryPath, target);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// The launcher manifest: a four-part version, a lowercase SHA-256 hex digest and a byte size.
    /// </summary>
    internal sealed class LauncherRelease
    {
        internal readonly Version Version;
        internal readonly string Sha;
        internal readonly long Size;

        private LauncherRelease(Version version, string sha, long size)
        {
            Version = version;
            Sha = sha;
            Size = size;
        }

        internal static LauncherRelease Read(Stream stream)
        {
            // One byte larger than the allowed 4096, so a completely filled buffer proves the
            // manifest is oversized.
            byte[] buffer = new byte[4097];
            int used = 0, read;
            while (used < buffer.Length &&
                   (read = stream.Read(buffer, used, buffer.Length - used)) > 0)
                used += read;
            if (used >= buffer.Length)
                throw new InvalidDataException("Manifesto do launcher muito grande.");
            try
            {
                // Strict UTF-8 throws on invalid bytes, and the serializer throws on malformed
                // JSON; the catch blocks below turn both into InvalidDataException.
                Dictionary<string, object> data = new JavaScriptSerializer()
                    .DeserializeObject(new UTF8Encoding(false, true)
                        .GetString(buffer, 0, used)) as Dictionary<string, object>;
                Version version;
                if (data == null || data.Count != 3 || !data.ContainsKey("size") ||
                    !(data["size"] is int) ||
                    !Version.TryParse(Store.Text(data, "version"), out version) ||
                    version.Revision < 0)
                    throw new InvalidDataException("Versão do launcher inválida.");
                string sha = Store.Text(data, "sha256") ?? "";
                int size = (int)data["size"];
                // Requires 64 lowercase hex characters and a size from 1 byte to 134,217,728 bytes
                // (128 MiB). A missing sha256 becomes "" and fails the regex.
                if (!Regex.IsMatch(sha, @"\A[0-9a-f]{64}\z") || size <= 0 ||
                    size > 128 * 1024 * 1024)
                    throw new InvalidDataException("Integridade do launcher inválida.");
                return new LauncherRelease(version, sha, size);
            }
            catch (ArgumentException error)
            {
                throw new InvalidDataException("Manifesto do launcher inválido.", error);
            }
            catch (InvalidOperationException error)
            {
                throw new InvalidDataException("Manifesto do launcher inválido.", error);
            }
        }

        /// <summary>
        /// The length check skips hashing wrong-sized files. The stream must be seekable because it
        /// is rewound before hashing.
        /// </summary>
        internal bool Matches(Stream input)
        {
            if (input.Length != Size)
                return false;
            input.Position = 0;
            using (SHA256 hash = SHA256.Create())
                return String.Equals(BitConverter.ToString(hash.ComputeHash(input))
                    .Replace("-", ""), Sha, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes into a new temporary file and stops once the data exceeds Size. It hashes the
        /// result, which is why the file is opened ReadWrite, and moves it into place only on a
        /// match. Short input fails the length check in Matches.
        /// </summary>
        internal void Stage(Stream input, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string temporaryPath = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream output = new FileStream(temporaryPath, FileMode.CreateNew,
                    FileAccess.ReadWrite, FileShare.None))
                {
                    byte[] buffer = new byte[128 * 1024];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (output.Length + read > Size)
                            throw new InvalidDataException(
                                "O tamanho da atualização diverge do manifesto.");
                        output.Write(buffer, 0, read);
                    }
                    if (!Matches(output))
                        throw new InvalidDataException(
                            "O SHA-256 da atualização diverge do manifesto da loja.");
                    // Flushes through to disk before the file is swapped into place.
                    output.Flush(true);
                }
                if (File.Exists(target))
                    File.Replace(temporaryPath, target, null);
                else File.Move(temporaryPath, target);
            }
            finally
            {
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Reads the manifest over its own response and passes it to PrepareOfficial. Network failures
    /// are rethrown as IOException.
    /// </summary>
    internal static bool Prepare(bool wantsPlay)
    {
        try
        {
            LauncherRelease release;
            using (HttpWebResponse response = Store.OpenLauncherUpdate(true))
            using (Stream stream = response.GetResponseStream())
                release = LauncherRelease.Read(stream);
            return PrepareOfficial(wantsPlay, release);
        }
        catch (WebException error)
        {
            throw new IOException(
                "Não foi possível confirmar a versão do launcher com a loja por HTTPS.",
                error);
        }
    }

    private static bool PrepareOfficial(bool wantsPlay, LauncherRelease release)
    {
        string current = Path.GetFullPath(Application.ExecutablePath);
        string stable = Path.GetFullPath(GameManagement.StableLauncher);
        string version = Path.Combine(Path.GetDirectoryName(stable), "app",
            release.Version.ToString(), FileName);
        bool executingVersion = String.Equals(current, version,
            StringComparison.OrdinalIgnoreCase);
        Installation.CheckPath(stable);
        Installation.CheckPath(version);

        // A per-user mutex serializes concurrent launcher updates. It waits up to 30 s, and an
        // abandoned mutex counts as acquired.
        using (Mutex mutex = new Mutex(false, Name + ".Install"))
        {
            try { if (!mutex.WaitOne(30000))
                throw new IOException("Outra atualização do launcher está em andamento."); }
            catch (AbandonedMutexException) { }
        try
        {
        bool open = false;
        // open is true only when the running executable has exactly the manifest's size and hash.
        using (FileStream stream = File.Open(current, FileMode.Open, FileAccess.Read,
            FileShare.Read)) open = release.Matches(stream);
        // A mismatching launcher whose version is at or above the manifest is refused, while an
        // older mismatching one falls through and gets the official copy downloaded.
        if (!open && VersionOf(current) >= release.Version)
            throw new InvalidDataException(
                "O launcher aberto diverge da versão oficial. Baixe-o novamente no site da Eltavan Studio.");

        // When not running from the versioned copy, it makes sure that copy matches the manifest.
        // It stages the copy from the running file when that file is official, or downloads it
        // otherwise.
        if (!executingVersion)
        {
            bool versioned = false;
            if (File.Exists(version))
                using (FileStream stream = File.OpenRead(version))
                    versioned = release.Matches(stream);
            if (!versioned)
            {
                if (open) using (FileStream stream = File.OpenRead(current))
                    release.Stage(stream, version);
                else using (HttpWebResponse response = Store.OpenLauncherUpdate(false))
                using (Stream stream = response.GetResponseStream())
                    release.Stage(stream, version);
            }
            // Verified again just before launch. The read-shared stream stays open while the copy
            // starts, so the file cannot be rewritten in between.
            using (FileStream stream = File.OpenRead(version))
            {
                if (!release.Matches(stream))
                    throw new InvalidDataException("A cópia de execução do launcher diverge do manifesto.");
                ProcessStartInfo start = new ProcessStartInfo(version,
                    wantsPlay ? PlayArgument : "");
                start.WorkingDirectory = Path.GetDirectoryName(version);
                start.UseShellExecute = false;
                Process.Start(start).Dispose();
            }
            // False tells the caller that another process took over.
            return false;
        }

        // When running from the versioned copy, the stable copy is rewritten from the running file
        // if it is missing or different.
        bool stableCurrent = false;
        if (File.Exists(stable)) using (FileStream stream = File.OpenRead(stable))
            stableCurrent = release.Matches(stream);
        if (!stableCurrent) using (FileStream stream = File.OpenRead(current))
        {
            // An IOException is retried four times, 200 ms apart; the fifth failure propagates.
            // The stream is rewound before each attempt.
            for (int attempt = 0; ; attempt++)
            try { stream.Position = 0; release.Stage(stream, stable); break; }
            catch (IOException) when (attempt < 4) { Thread.Sleep(200); }
        }
        }
        finally { mutex.ReleaseMutex(); }
        }
        // Runs after the install mutex has been released.
        GameManagement.SyncInstalledGame();
        return true;
    }
}

// A per-user session secret kept in the current-user DPAPI store.
static class SavedSession
{
    private static readonly string PathName =
        Path.Combine(Installation.Root, "session.bin");
    /// <summary>
    /// No extra entropy is used, so only the current-user DPAPI scope binds the data.
    /// </summary>
    private static readonly byte[] Entropy = null;

    internal static void Forget()
    {
        if (File.Exists(PathName))
            File.Delete(PathName);
    }

    /// <summary>
    /// Returns "" when the file is missing, larger than 16 KiB, or cannot be decrypted, for example
    /// when another user wrote it. Other I/O errors propagate.
    /// </summary>
    internal static string Load()
    {
        FileInfo info = new FileInfo(PathName);
        if (!info.Exists || info.Length > 16 * 1024)
            return "";
        try
        {
            byte[] secret = ProtectedData.Unprotect(File.ReadAllBytes(PathName), Entropy,
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(secret);
        }
        catch (CryptographicException) { return ""; }
    }

    /// <summary>
    /// The token is encrypted as UTF-8 bytes. The temporary file sits in the same folder, so the
    /// replace or move stays on one volume.
    /// </summary>
    internal static void Save(string token)
    {
        Directory.CreateDirectory(Installation.Root);
        string temporaryPath = Path.Combine(Installation.Root,
            Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            byte[] secret = Encoding.UTF8.GetBytes(token);
            File.WriteAllBytes(temporaryPath, ProtectedData.Protect(secret, Entropy,
                DataProtectionScope.CurrentUser));
            // Never Delete-then-Move: a crash between those two operations would
            // discard the existing login.
            if (File.Exists(PathName))
                File.Replace(temporaryPath, PathName, null);
            else File.Move(temporaryPath, PathName);
        }
        finally
        {
            // Cleans up the temporary file when encryption, writing or the swap fails.
            if (File.Exists(temporaryPath))
                File.Delete(temporaryPath);
        }
    }
}
