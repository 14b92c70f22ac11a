/*
 * Exercises installing, updating, repairing, launching and removing the game through the launcher,
 * with each test resetting the StandIn store first. OwnedLibrary grants the game, signs in and
 * opens the library. Install presses an install-type button and waits up to 120 seconds until the
 * launcher is idle and the library button offers play. Results are checked in the folder that
 * Installation.FindGameDirectory returns and in the per-user key at GameManagement.RegistryPath.
 * Tests that run the game set ELTAVAN_STUB_GAME_SECONDS and clear it again at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Eltavan.Studio.Tests;

/// <summary>Jobs 10 to 15: install, update, repair, play, expansions and removal, through the launcher's own code.</summary>
public class GameTests
{
    /// <summary>A signed-in launcher on the library for an account that owns the game.</summary>
    internal static Launcher OwnedLibrary()
    {
        // The grant is made before the launcher opens, so the first library read after sign-in
        // already sees the game as owned.
        StandIn.Grant("hospzu");
        var launcher = Ui.Open();
        AccountTests.SignIn(launcher);
        Ui.Click(Ui.Find<NavButton>(launcher, item => item.Text == "Biblioteca"));
        // The library fills in after the click, and the game button appears only once it has
        // loaded.
        Ui.Until(() => Ui.Field<Button>(launcher, "game").Visible, "o botão do jogo");
        return launcher;
    }

    /// <summary>Clicks the install button (the library's, or another such as the product page's) and waits for "Jogar HOSPZU".</summary>
    internal static void Install(Launcher launcher, string caption = "Baixar HOSPZU", string button = "game")
    {
        // Success is always read from the library's game button, even when another button, such as
        // storeBuy, starts the install.
        var game = Ui.Field<Button>(launcher, "game");
        var action = Ui.Field<Button>(launcher, button);
        // The button may start out disabled. Clicking it only once it is enabled, and checking its
        // caption first, makes sure the intended action runs.
        Ui.Until(() => action.Enabled, "o botão do jogo ligar");
        Assert.Equal(caption, action.Text);
        Ui.Click(action);
        // The timeout message is built when Until is called, so it carries the status and footer
        // as they were right after the click, not at the moment of timeout.
        Ui.Until(() => !Ui.Field<bool>(launcher, "busy") && game.Text == "Jogar HOSPZU", "a instalação terminar (" + Ui.Field<Label>(launcher, "status").Text + " / " + Ui.Field<Label>(launcher, "footer").Text + ")", 120);
    }

    [Fact]
    public void InstallFromTheLibraryButtonEndsInJogarWithTheUninstallEntry()
    {
        StandIn.Reset();
        Ui.Run(() =>
        {
            var launcher = OwnedLibrary();
            Install(launcher);
            Assert.Equal("Instalado", Ui.Field<Label>(launcher, "installValue").Text);
            var folder = Installation.FindGameDirectory();
            Assert.True(File.Exists(Path.Combine(folder, "PavilhaoCarmim", "Binaries", "Win64", "PavilhaoCarmim-Win64-Shipping.exe")));
            // The uninstall entry must point at the same folder the launcher reports as installed
            // and carry the game's display name.
            using (var key = Registry.CurrentUser.OpenSubKey(GameManagement.RegistryPath))
            {
                Assert.Equal(folder, key.GetValue("InstallLocation"));
                Assert.Equal("HOSPZU", key.GetValue("DisplayName"));
            }
            Ui.Close(launcher);
        });
    }

    static Label Status(Launcher launcher) => Ui.Field<Label>(launcher, "status");

    [Fact]
    public void UpdateInstallsTheNewReleaseBesideAndKeepsTheSaves()
    {
        StandIn.Reset();
        Ui.Run(() =>
        {
            var launcher = OwnedLibrary();
            Install(launcher);
            var old = Installation.FindGameDirectory();
            // The save path is relative so it can be joined to the old folder now and compared
            // again after the update.
            var save = Path.Combine("PavilhaoCarmim", "Saved", "SaveGames", "slot1.sav");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(old, save)));
            File.WriteAllText(Path.Combine(old, save), "Cela 7");
            // Publishing release 1.2.0 on the store makes the next refresh offer an update instead
            // of play.
            StandIn.Admin("release", new { version = "1.2.0" });
            Ui.Click(Ui.Field<Button>(launcher, "refresh"));
            Ui.Until(() => Ui.Field<Button>(launcher, "game").Text == "Atualizar HOSPZU", "a oferta de atualização");
            Install(launcher, "Atualizar HOSPZU");
            var updated = Installation.FindGameDirectory();
            // The new install folder's name starts with the release version followed by a dash.
            Assert.StartsWith("1.2.0-", Path.GetFileName(updated));
            // A new version goes into a folder of its own; the earlier one, with its saves, stays.
            Assert.Equal("Cela 7", File.ReadAllText(Path.Combine(old, save)));
            Ui.Close(launcher);
        });
    }

    [Fact]
    public void ATamperedFileTurnsPlayIntoRepairAndTheRepairRestoresItKeepingTheSave()
    {
        StandIn.Reset();
        Ui.Run(() =>
        {
            var launcher = OwnedLibrary();
            Install(launcher);
            var folder = Installation.FindGameDirectory();
            // Changing this content file makes the installed files differ from the manifest.
            var pak = Path.Combine(folder, "PavilhaoCarmim", "Content", "Paks", "pakchunk0.txt");
            var save = Path.Combine(folder, "PavilhaoCarmim", "Saved", "SaveGames", "slot1.sav");
            var original = File.ReadAllText(pak);
            File.WriteAllText(pak, "alterado");
            Directory.CreateDirectory(Path.GetDirectoryName(save));
            File.WriteAllText(save, "Cela 7");
            // Pressing play checks the files first. On a mismatch it does not start the game, so
            // launchedGame stays null, and the button turns into repair.
            Ui.Click(Ui.Field<Button>(launcher, "game"));
            Ui.Until(() => Ui.Field<Button>(launcher, "game").Text == "Reparar HOSPZU" && !Ui.Field<bool>(launcher, "busy"), "a oferta de reparo");
            Assert.Null(Ui.Field<System.Diagnostics.Process>(launcher, "launchedGame"));
            Assert.StartsWith("Os arquivos instalados diferem do manifesto", Ui.Field<Label>(launcher, "footer").Text);
            Install(launcher, "Reparar HOSPZU");
            Assert.Equal(original, File.ReadAllText(pak));
            // The repaired copy takes the place of the old one and carries the save across.
            Assert.Equal("Cela 7", File.ReadAllText(save));
            // After the repair, the games folder holds exactly one version folder.
            Assert.Single(Directory.GetDirectories(Path.GetDirectoryName(folder)));
            Ui.Close(launcher);
        });
    }

    [Fact]
    public void UninstallFromTheProductPageAndFromWindowsRemovesFilesKeepsSavesAndTheEntryGoes()
    {
        StandIn.Reset();
        Ui.Run(() =>
        {
            var launcher = OwnedLibrary();
            Install(launcher);
            var folder = Installation.FindGameDirectory();
            var save = Path.Combine(folder, "PavilhaoCarmim", "Saved", "SaveGames", "slot1.sav");
            Directory.CreateDirectory(Path.GetDirectoryName(save));
            File.WriteAllText(save, "Cela 7");
            // Manage installation moves to the product page (tab 4), where the open-folder and
            // uninstall buttons are.
            Ui.Click(launcher, "Gerenciar instalação");
            Assert.Equal(4, Ui.Field<int>(launcher, "tab"));
            // No file manager here: opening the folder ends in the launcher's own notice.
            Ui.Click(launcher, "Abrir pasta");
            Ui.Until(() => !Ui.Field<bool>(launcher, "busy"), "a tentativa de abrir a pasta");
            Assert.Equal("Não foi possível concluir a operação. Confira a conexão e o espaço livre.", Ui.Field<Label>(launcher, "footer").Text);
            string asked = null;
            // The confirmation is answered Yes before the click, and its text is captured so the
            // test can check that it ends with the game name on its own line.
            Ui.Answer("Yes", text => asked = text);
            // Mono draws the message box text itself; its title and buttons are what can be read.
            Ui.Click(launcher, "Desinstalar");
            Ui.Until(() => Ui.Field<Label>(launcher, "footer").Text == "HOSPZU foi desinstalado.", "a desinstalação");
            Assert.EndsWith("\nHOSPZU", asked);
            // After uninstalling, no install is found, the executable and the registry key are
            // gone, but the save file survives in the old folder.
            Assert.Null(Installation.FindGameDirectory());
            Assert.Equal("Cela 7", File.ReadAllText(save));
            Assert.False(File.Exists(Path.Combine(folder, "PavilhaoCarmim", "Binaries", "Win64", "PavilhaoCarmim-Win64-Shipping.exe")));
            Assert.Null(Registry.CurrentUser.OpenSubKey(GameManagement.RegistryPath));

            // The product page's own button installs when its caption offers the download.
            Install(launcher, button: "storeBuy");
            Ui.Close(launcher);
            // UninstallFromWindows asks for confirmation too, so the answer is set up before the
            // call; it runs with no launcher window open.
            Ui.Answer("Yes");
            GameManagement.UninstallFromWindows();
            Assert.Null(Installation.FindGameDirectory());
            Assert.Null(Registry.CurrentUser.OpenSubKey(GameManagement.RegistryPath));
        });
    }

    [Fact]
    public void PlayStartsTheGameWithItsTicketAndReportsThePlaytimeWhenItExits()
    {
        StandIn.Reset();
        // The variable is set before the launcher exists so the game it starts inherits it; a
        // 3-second run is long enough to report at least 3 seconds.
        Environment.SetEnvironmentVariable("ELTAVAN_STUB_GAME_SECONDS", "3");
        Ui.Run(() =>
        {
            var launcher = OwnedLibrary();
            Install(launcher);
            Ui.Click(Ui.Field<Button>(launcher, "game"));
            Ui.Until(() => Ui.Field<System.Diagnostics.Process>(launcher, "launchedGame") != null, "o jogo iniciar");
            // While the game runs, uninstall and leave are disabled, and an activity ticket has
            // been issued for this run.
            Assert.Equal("HOSPZU em execução.", Status(launcher).Text);
            Assert.False(Ui.Field<Button>(launcher, "uninstallGame").Enabled);
            Assert.False(Ui.Field<Button>(launcher, "leave").Enabled);
            Assert.NotEqual("", Ui.Field<string>(launcher, "activityTicket"));
            // Closing the launcher while the game runs only hides it. It keeps watching the game,
            // reports the playtime, and is disposed once the game ends.
            launcher.Close();
            Assert.False(launcher.Visible);
            Ui.Until(() => Status(launcher).Text == "HOSPZU encerrado.", "o jogo encerrar", 90);
            // The account's Seconds must reflect the whole 3-second run once the exit has been
            // reported.
            Ui.Until(() => Ui.Field<AccountInfo>(launcher, "account")?.Seconds >= 3, "o tempo jogado");
            Assert.EndsWith(" s", Ui.Field<Label>(launcher, "playtime").Text);
            Assert.True(launcher.IsDisposed);
        });
        Environment.SetEnvironmentVariable("ELTAVAN_STUB_GAME_SECONDS", null);
    }

    [Fact]
    public void AGameThatExitsWith78IsExplained()
    {
        StandIn.Reset();
        Ui.Run(() =>
        {
            var launcher = OwnedLibrary();
            Install(launcher);
            // The executable path comes from the release the launcher currently holds.
            var exe = Installation.Exe(Ui.Field<Release>(launcher, "release"));
            // The stand-in game's own licence check answers 78 when it gets no ticket.
            Ui.Set(launcher, "activityTicket", "sem-bilhete");
            // StartGame is private, so it is reached by reflection. A plain ProcessStartInfo with
            // UseShellExecute false starts the executable directly, with the bad ticket and
            // without going through the play button.
            typeof(Launcher).GetMethod("StartGame", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(launcher, new object[] { new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false } });
            // The run counts as over only when launchedGame is cleared and finishingGame is false,
            // because the exit handling continues after the process itself ends.
            Ui.Until(() => Ui.Field<System.Diagnostics.Process>(launcher, "launchedGame") == null && !Ui.Field<bool>(launcher, "finishingGame"), "o jogo encerrar", 90);
            Assert.StartsWith("Não foi possível validar a licença de HOSPZU.", Status(launcher).Text);
            Ui.Close(launcher);
        });
    }

    [Fact]
    public void ThePlayRequestArgumentStartsTheInstalledGameForARememberedSession()
    {
        StandIn.Reset();
        Environment.SetEnvironmentVariable("ELTAVAN_STUB_GAME_SECONDS", "2");
        Ui.Run(() =>
        {
            var launcher = OwnedLibrary();
            Install(launcher);
            // Saving the current token makes the next launcher start signed in.
            SavedSession.Save(Ui.Field<Store>(launcher, "store").Token);
            Ui.Close(launcher);
            // As Main does for --play-hospzu: the request reaches the form before it is shown.
            var requested = new Launcher(new Store());
            requested.OpenFromGame();
            requested.Show();
            Ui.Until(() => Ui.Field<System.Diagnostics.Process>(requested, "launchedGame") != null, "o jogo iniciar pelo pedido");
            Ui.Until(() => Ui.Field<Label>(requested, "status").Text == "HOSPZU encerrado.", "o jogo encerrar", 90);
            Ui.Close(requested);
        });
        Environment.SetEnvironmentVariable("ELTAVAN_STUB_GAME_SECONDS", null);
    }
}
