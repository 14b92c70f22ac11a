/*
 * Starts the built launcher under Mono as a real process, with its own temporary HOME and
 * XDG_DATA_HOME, and checks what it leaves in the launcher folder and which windows xdotool sees.
 * The first process stages a versioned copy under app and a stable copy beside it, then exits once
 * a window is up. Stop therefore kills the first process by its id and the staged ones by finding
 * the temporary home in their command lines, and then deletes that home. A window of 1460x845
 * marks the main launcher window, which tells it apart from a message box with the same title.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace Eltavan.Studio.Tests;

/// <summary>RaldeTix.exe started as a process, the way a user starts it.</summary>
public class LauncherStartTests
{
    /// <summary>
    /// The freshly built assembly is both the program that is started and the reference hash for
    /// the copies it stages.
    /// </summary>
    static readonly string Built = typeof(Launcher).Assembly.Location;

    static string Sha(string path)
    {
        using var hash = SHA256.Create();
        using var file = File.OpenRead(path);
        // The SHA-256 is written as lower-case hex, so two paths compare equal only when their
        // bytes match.
        return BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Each call gives a new, unique temporary folder name, and the folder is created only where a
    /// caller needs it.
    /// </summary>
    static string Folder() => Path.Combine(Path.GetTempPath(), "raldetix-" + Guid.NewGuid().ToString("N"));

    /// <summary>Starts the launcher with a home of its own; returns the launcher folder it will use.</summary>
    static Process Start(string home, string exe)
    {
        // The path is quoted so that a path containing spaces stays a single argument.
        var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        // XDG_DATA_HOME points inside the home, so the launcher folder lands under
        // home/.local/share, where LauncherRoot looks.
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
        Directory.CreateDirectory(home);
        return Process.Start(start);
    }

    static string LauncherRoot(string home) => Path.Combine(home, ".local", "share", "Eltavan Studio", "Launcher");

    static string Windows(string name)
    {
        // xdotool prints geometry only for visible windows whose name matches the pattern, so
        // empty output means no such window.
        var xdotool = Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --name \"" + name + "\" getwindowgeometry") { UseShellExecute = false, RedirectStandardOutput = true });
        var text = xdotool.StandardOutput.ReadToEnd();
        xdotool.WaitForExit();
        return text;
    }

    /// <summary>
    /// Polls every 200 ms and throws a TimeoutException carrying the description once the limit
    /// passes; the default limit is 90 seconds.
    /// </summary>
    static void Until(Func<bool> condition, string what, int seconds = 90)
    {
        var limit = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > limit) throw new TimeoutException(what);
            Thread.Sleep(200);
        }
    }

    /// <summary>Stops the launchers this test started: the first by its id, the staged ones by their home.</summary>
    static void Stop(Process first, string home)
    {
        if (!first.HasExited) first.Kill();
        // pgrep -f matches full command lines, so it finds every process started from a path
        // inside this home. An id whose process has already exited makes GetProcessById throw
        // ArgumentException, which is ignored.
        var pgrep = Process.Start(new ProcessStartInfo("pgrep", "-f \"" + home + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        foreach (var id in pgrep.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            try { Process.GetProcessById(int.Parse(id)).Kill(); } catch (ArgumentException) { }
        pgrep.WaitForExit();
        Directory.Delete(home, true);
    }

    [Fact]
    public void StartStagesTheVersionedCopyKeepsTheStableOneAndOpensTheWindow()
    {
        StandIn.Reset();
        var home = Folder();
        var first = Start(home, Built);
        try
        {
            var root = LauncherRoot(home);
            var staged = Path.Combine(root, "app", "1.0.0.0", "RaldeTix.exe");
            var stable = Path.Combine(root, "RaldeTix.exe");
            Until(() => File.Exists(stable), "a cópia estável");
            // Both copies must be byte-identical to the built assembly.
            Assert.Equal(Sha(Built), Sha(staged));
            Assert.Equal(Sha(Built), Sha(stable));
            // The first process must exit within 30 seconds, while the launcher window still
            // appears from the staged copy.
            first.WaitForExit(30000);
            Assert.True(first.HasExited);
            Until(() => Windows("^Eltavan Studio$").Contains("1460x845"), "a janela do launcher");
        }
        finally { Stop(first, home); }
    }

    [Fact]
    public void ANewerLauncherIsDownloadedCheckedAndStartedAndADifferentFileOfTheSameVersionIsRefused()
    {
        StandIn.Reset();
        var newer = Path.Combine(Folder(), "RaldeTix.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(newer));
        // Three extra bytes give a file with a different hash that still runs as the launcher.
        File.WriteAllBytes(newer, File.ReadAllBytes(Built).Concat(new byte[] { 1, 2, 3 }).ToArray());
        var home = Folder();
        StandIn.Admin("launcher", new { path = newer, version = "1.0.1.0" });
        var first = Start(home, Built);
        try
        {
            var staged = Path.Combine(LauncherRoot(home), "app", "1.0.1.0", "RaldeTix.exe");
            var stable = Path.Combine(LauncherRoot(home), "RaldeTix.exe");
            Until(() => File.Exists(stable), "a cópia estável da versão nova");
            Assert.Equal(Sha(newer), Sha(staged));
            Assert.Equal(Sha(newer), Sha(stable));
            Until(() => Windows("^Eltavan Studio$").Contains("1460x845"), "a janela da versão nova");
        }
        finally { Stop(first, home); }

        // Every window from the first part must be gone before the second start, or the later
        // window checks would see it.
        Until(() => Windows("^Eltavan Studio$").Length == 0, "o fim dos launchers anteriores", 20);
        StandIn.Admin("launcher", new { path = newer, version = "1.0.0.0" });
        home = Folder();
        first = Start(home, Built);
        try
        {
            // The refusal is a message box ("O launcher aberto diverge da versão oficial…") and
            // nothing is staged.
            Until(() => Windows("^Eltavan Studio$").Length > 0, "o aviso de recusa");
            // The short wait gives a main window time to appear if one were coming, so its absence
            // means something.
            Thread.Sleep(1000);
            Assert.DoesNotContain("1460x845", Windows("^Eltavan Studio$"));
            Assert.False(Directory.Exists(Path.Combine(LauncherRoot(home), "app")));
            // The first process stays alive while its refusal message box is open.
            Assert.False(first.HasExited);
        }
        finally { Stop(first, home); StandIn.Admin("reset"); }
    }
}
