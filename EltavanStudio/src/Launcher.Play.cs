/*
 * Runs the launcher's play path. Play checks access, then either starts an installed release
 * through LaunchInstalled or installs it through InstallAndConfirm. LaunchInstalled verifies the
 * game files on a worker thread, gets a launch ticket from the store and starts the process back
 * on the UI thread, storing the ticket in activityTicket. When the tracked process exits,
 * GameExited sends a final activity report with the elapsed seconds and resets the launch state.
 * ReportActivity runs one report at a time through activityLock and drops results if the session
 * token changed meanwhile.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Eltavan.Studio
{
internal sealed partial class Launcher : Form
{
    private async Task ReportActivity(string ticket, int elapsed, bool final)
    {
        // An empty ticket has nothing to report. A non-final report is skipped while another
        // report holds the lock, so periodic reports never queue up, but a final report always
        // waits its turn.
        if (ticket.Length == 0 || (!final && activityLock.CurrentCount == 0)) return;
        // The token is read before waiting so that a sign-out or account change during the wait or
        // the request can be detected by comparing it afterwards.
        string session = store.Token;
        await activityLock.WaitAsync();
        try
        {
            if (session.Length == 0 || session != store.Token) return;
            long seconds = await Task.Run(() => store.Activity(ticket, elapsed, session));
            if (account != null && store.Token == session)
            {
                // A non-final result counts only if its ticket still belongs to the running game.
                if (final || activityTicket == ticket)
                {
                    // Max keeps the shown playtime from going backwards: with 3600 shown and 3540
                    // returned, 3600 stays.
                    account.Seconds = Math.Max(account.Seconds, seconds);
                    RenderPlaytime();
                }
            }
        }
        catch (StoreError e)
        {
            if (e.Status == 403 || e.Status == 401)
            {
                // A rejected ticket for the current session's running game stops being the current
                // ticket.
                if (store.Token == session && activityTicket == ticket) activityTicket = "";
            }
        }
        catch (IOException) { }
        catch (WebException) { }
        catch (InvalidDataException) { }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        finally
        {
            // The lock is released on every path after WaitAsync, including the early return on a
            // changed token.
            activityLock.Release();
        }
    }
    private async void GameExited(object sender, EventArgs e)
    {
        // Exits from any process other than the tracked one are ignored.
        if (launchedGame == null || !ReferenceEquals(launchedGame, sender)) return;
        // While this is set, LaunchInstalled refuses to start another game until exit handling
        // ends.
        finishingGame = true;
        int exitCode = launchedGame.ExitCode;
        int elapsed = (int)playing.Elapsed.TotalSeconds;
        string ticket = activityTicket;
        StopWatchingGame();
        activityTicket = "";
        // The ticket was captured before being cleared, so the final report still carries it. Exit
        // code 78 sends no report.
        if (exitCode != 78) await ReportActivity(ticket, elapsed, true);
        launchNotice = exitCode == 78 ? "Não foi possível validar a licença de HOSPZU. Confira a conexão e tente abrir o jogo novamente." : "";
        if (lastState == LibraryState.Available) status.Text = launchNotice.Length > 0 ? launchNotice : "HOSPZU encerrado.";
        if (exitCode == 78 && store.Token.Length > 0)
        {
            ShowLauncher();
            try
            {
                await RefreshLibrary();
                if (release == null) ExplainPlayBlock();
                else Notice(launchNotice);
            }
            catch (StoreError error)
            {
                Failed(error);
            }
            catch (Exception)
            {
                Notice(launchNotice);
            }
        }
        finishingGame = false;
        UpdateControls();
        // The form closes only after the final report and refresh have been awaited.
        if (finishInBackground) Close();
    }
    private async Task Play()
    {
        Release chosen = release;
        // The button caption is read before VerifyPlayAccess runs, because that call may change
        // it.
        bool install = game.Text != "Jogar HOSPZU";
        await VerifyPlayAccess();
        if (release == null || localGame == LocalGameState.Unavailable) { ExplainPlayBlock(); return; }
        // If the release changed during verification, the user is sent to the product page instead
        // of acting on a different release.
        if (chosen == null || release.Key != chosen.Key) { Navigate(ProductPage); return; }
        Release selected = release;
        if (ReadyToPlay(selected)) { await LaunchInstalled(selected); return; }
        if (!install) { Navigate(ProductPage); return; }
        Navigate(0);
        await InstallAndConfirm(selected);
    }
    private async Task LaunchInstalled(Release selected)
    {
        // Prevents a second launch while a game is running or its exit is still being handled.
        if (launchedGame != null || finishingGame) return;
        string exe = Installation.Exe(selected);
        var start = new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false };
        status.Text = "Verificando os arquivos de HOSPZU…";
        progress.Style = ProgressBarStyle.Marquee; progress.Visible = true;
        bool filesChecked = false;
        // The callback runs only after file verification passes, so filesChecked tells a bad
        // installation apart from a failure raised inside the callback, such as a changed store
        // manifest.
        Action check = () => Installation.WithGameFiles(() => Installation.VerifyInstalled(selected, () =>
        {
            filesChecked = true;
            if (!selected.SameContents(store.Manifest(selected.Product))) throw new InvalidDataException("A versão na loja mudou. Atualize a biblioteca antes de jogar.");
            string ticket = store.LaunchTicket(selected.Sha);
            start.EnvironmentVariables["ELTAVAN_LAUNCH_TICKET"] = ticket;
            // The check runs inside Task.Run, so the process start and field updates are
            // marshalled to the UI thread.
            Invoke(new Action(() =>
            {
                activityTicket = ticket;
                StartGame(start);
                if (selected.Product == "hospzu" && selected.Version == "1.0.3" &&
                    string.Equals(Path.GetFileName(exe), "PavilhaoCarmim-Win64-Shipping.exe", StringComparison.OrdinalIgnoreCase))
                    legacyGameIcon = new GameWindowIcon(launchedGame);
            }));
        }));
        try
        {
            await Task.Run(check);
        }
        catch (InvalidDataException)
        {
            // Only a failure before the callback marks the release for repair. Every
            // InvalidDataException is still rethrown to the caller.
            if (!filesChecked)
            {
                repairRelease = selected.Key;
                game.Text = "Reparar HOSPZU";
                status.Text = "A instalação precisa de reparo.";
                RenderAccount();
            }
            throw;
        }
        catch (StoreError e)
        {
            // Only 403 is handled here: the library is refreshed, and the play is then either
            // blocked or the refusal is shown.
            if (e.Status != 403) throw;
            await RefreshLibrary();
            if (release != null) Notice("O servidor recusou a abertura de HOSPZU. Atualize sua conta e tente novamente.");
            else ExplainPlayBlock();
        }
    }
    private async Task<bool> InstallAndConfirm(Release selected)
    {
        try
        {
            await InstallSelected(selected);
            // The repair mark is cleared only when the install succeeds.
            repairRelease = null;
        }
        catch (StoreError e)
        {
            // A 403 falls through to the refresh, which shows whether access is still granted.
            if (e.Status != 403) throw;
        }
        await RefreshLibrary();
        if (release == null) { ExplainPlayBlock(); return false; }
        // Success requires that the refreshed release is the same one and that it is now
        // installed.
        if (release.Key == selected.Key && Installation.Installed(release)) return true;
        Navigate(ProductPage); Notice("A instalação de HOSPZU precisa ser atualizada. Confira a versão disponível.");
        return false;
    }
    private async Task InstallSelected(Release selected)
    {
        progress.Value = 0;
        progress.Style = ProgressBarStyle.Continuous;
        progress.Visible = true;
        status.Text = "Baixando HOSPZU…";
        int lastPercent = -1;
        IProgress<int> report = new Progress<int>(ShowTransfer);
        await Task.Run(() => Installation.Install(store, selected, bytes =>
        {
            // Multiplying in long avoids overflow on large files. With 512 of 1024 bytes this
            // gives 50. A value is reported only when the percentage changes, which limits posts
            // to the UI thread.
            int percent = (int)(bytes * 100L / selected.Size);
            if (percent != lastPercent)
            {
                lastPercent = percent;
                report.Report(percent);
            }
        }, () => report.Report(-1)));
    }
    private async void SignOutClick(object sender, EventArgs e)
    {
        await Run(SignOutCore);
    }
    private async void Hub(string action)
    {
        switch (action)
        {
            case "film": Navigate(ProductPage); await PlayFilm(); break;
            case "privacy": OpenSite("privacidade/#aviso-medicao"); break;
            case "details": Navigate(ProductPage); break;
            case "store": Navigate(1); break;
            case "library": OpenRoute(0); break;
            case "orders": OpenRoute(2); break;
            case "primary":
                if (busy) return;
                // Signed-out users are asked to sign in only when the catalog is on sale.
                // Otherwise they just see the product page.
                if (store.Token.Length == 0) { if (catalog != null && catalog.OnSale) RequestSignIn(ProductPage); else Navigate(ProductPage); return; }
                // The product page is shown instead of the action when there is no account, when a
                // purchase is possible but nothing is on sale, or when the state is neither
                // purchasable, Available nor Pending.
                if (account == null || (CanPurchase(lastState) && (catalog == null || !catalog.OnSale)) || (!CanPurchase(lastState) && lastState != LibraryState.Available && lastState != LibraryState.Pending)) { Navigate(ProductPage); return; }
                if (lastState != LibraryState.Available) Navigate(ProductPage);
                await Run(ProductAction);
                break;
            default: OpenHubItem(action); break;
        }
    }
}
}
