/*
 * Handles the launcher's account work: sign-in, sign-out and keeping account, release and catalog
 * state in step with the store. Slow store calls run on the thread pool, and their results go into
 * shared form fields only if the session token they started with is still current. The busy flag
 * lets one Run operation through at a time. The refreshing flag makes overlapping RefreshLibrary
 * calls run one after another.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Eltavan.Studio
{
    sealed partial class Launcher : Form
    {
        /// <summary>
        /// Keeps the verifying overlay visible for the whole refresh, and hides it even when the
        /// refresh throws.
        /// </summary>
        async Task VerifyAccountAccess()
        {
            verifyingAccess.Visible = true;
            verifyingAccess.BringToFront();
            try { await RefreshLibrary(); }
            finally { verifyingAccess.Visible = false; }
        }
        async Task Run(Func<Task> task)
        {
            // A call made while another operation runs is dropped, not queued.
            if (busy) return;
            busy = true;
            UpdateControls();
            try { await task(); }
            catch (StoreError error) { Failed(error); }
            catch (Exception error)
            {
                // InvalidDataException messages are shown as they are; any other non-store
                // exception gets the generic connection and disk-space notice.
                Notice(error is InvalidDataException ? error.Message :
                    "Não foi possível concluir a operação. Confira a conexão e o espaço livre.");
            }
            finally
            {
                busy = false;
                progress.Visible = false;
                UpdateControls();
                // Runs after busy is cleared, so a deferred play request can start its own
                // operation.
                ContinuePlayRequest();
            }
        }
        async Task Startup()
        {
            try { await RefreshLibrary(); }
            catch (StoreError error) { Failed(error); UpdateControls(); }
            catch (Exception)
            {
                Notice("A biblioteca está temporariamente indisponível.");
                // After an unexplained failure, polling backs off to one minute (60000 ms).
                poll.Interval = 60000;
            }
        }
        async Task SignIn()
        {
            string address = email.Text.Trim();
            // The password is not trimmed; only the e-mail is.
            string secret = password.Text;
            if (address.Length == 0 || secret.Length == 0)
            {
                Notice("Preencha o e-mail e a senha.");
                return;
            }
            // The password field is cleared before the login call, so it is empty even if login
            // throws.
            password.Clear();
            Notice("Entrando…");
            await Task.Run(() => store.Login(address, secret));
            if (remember.Checked)
                SavedSession.Save(store.Token);
            else
                SavedSession.Forget();
            loginMessage.Text = "";
            signingIn = false;
            Navigate(afterSignIn);
            // The destination is used once and then goes back to the home page.
            afterSignIn = HomePage;
            // With a play request waiting, the library refresh is skipped here.
            if (!playPending) await RefreshLibrary();
        }
        async Task SignOutCore()
        {
            playPending = false;
            try { await Task.Run(() => store.Logout()); }
            finally
            {
                // These resets run even when logout throws. The catalog reload below runs only if
                // logout succeeds.
                ClearAccount();
                signingIn = false;
                afterSignIn = HomePage;
                Navigate(HomePage);
                Notice("Você saiu da conta.");
            }
            // With an empty session, the catalog result is applied only if the token is empty when
            // the read finishes.
            await ReadCatalog("");
        }
        async Task RefreshLibrary()
        {
            while (refreshing) await Task.Delay(30);
            refreshing = true;
            // The token is captured so results that come back after a sign-out or account switch
            // can be discarded.
            string session = store.Token;
            try
            {
                AccountInfo state = LibraryState.Pending ==
                    lastState && account != null
                    ? await Task.Run(() =>
                    {
                        StoreOrder pending = account.Orders.Find(order =>
                            order.Status == "pending");
                        if (pending != null)
                        {
                            try { store.PendingPix(pending.Id, true, session); }
                            catch (StoreError error)
                            {
                                // A pending-order check failing with a store error other than 401
                                // is ignored, and the account is still read.
                                if (error.Status == 401) throw;
                            }
                        }
                        return store.Account();
                    }) : await Task.Run(() => store.Account());
                // Discarded with no UI change; the finally block still clears refreshing.
                if (session.Length == 0 || store.Token != session) return;
                Release candidate = null;
                if (state.State == LibraryState.Available)
                {
                    try { candidate = await Task.Run(() => store.Manifest()); }
                    catch (StoreError error)
                    {
                        // A 403 leaves candidate null; any other store error propagates.
                        if (error.Status != 403) throw;
                    }
                    if (store.Token != session) return;
                    // Without a manifest, the account is read again. If it still reports
                    // Available, the refusal is raised as a 403.
                    if (candidate == null)
                    {
                        state = await Task.Run(() => store.Account());
                        if (store.Token != session) return;
                        if (state.State == LibraryState.Available)
                            throw new StoreError(403,
                                "O servidor recusou o acesso a HOSPZU. Atualize sua conta e tente novamente.",
                                null);
                    }
                }
                // For the same e-mail, Seconds never goes down: 120 stored and 90 read keeps 120.
                if (account != null && account.Email == state.Email)
                    state.Seconds = Math.Max(state.Seconds, account.Seconds);
                verificationFailure = "";
                account = state;
                lastState = account.State;
                // The poll interval depends on the state and on whether the window is hidden or
                // minimized.
                poll.Interval = PollInterval(lastState,
                    !Visible || WindowState == FormWindowState.Minimized);
                release = candidate;
                if (release == null)
                    game.Text = "Baixar HOSPZU";
                footer.Text = "";
                RenderAccount();
                // Order of precedence: running game, launch notice, no release, unavailable folder
                // (no version shown), then Installed or Ready with the version.
                status.Text = launchedGame != null ? "HOSPZU em execução." :
                    launchNotice.Length > 0 ? launchNotice :
                    release == null ? "" :
                    (localGame == LocalGameState.Unavailable ? FolderUnavailable :
                    (localGame == LocalGameState.Current ? "Instalado" :
                    "Pronto para baixar") + "   ·   Versão " + release.Version);
                UpdateControls();
                // The catalog is re-read at most every three minutes.
                if ((DateTime.UtcNow - catalogChecked).TotalMinutes >= 3)
                    await ReadCatalog(session);
            }
            finally { refreshing = false; }
        }
        async Task ReadCatalog(string session)
        {
            // Stamped before the attempt, so a failed read also waits three minutes before the
            // next one.
            catalogChecked = DateTime.UtcNow;
            try
            {
                CatalogInfo read = await Task.Run(() => store.Catalog());
                if (store.Token != session) return;
                catalog = read;
                catalogProblem = "";
            }
            catch (Exception error)
            {
                // Only these expected failure types are turned into a catalog message; others
                // propagate.
                if (!(error is StoreError || error is IOException ||
                    error is InvalidDataException || error is ArgumentException ||
                    error is InvalidOperationException || error is WebException)) throw;
                // A stale session returns before rendering, leaving the current catalog untouched.
                if (store.Token != session) return;
                catalog = null;
                catalogProblem = "Não foi possível carregar o catálogo. Use Atualizar para tentar novamente.";
            }
            RenderProductPage();
            UpdateControls();
            LayoutView();
        }
    }
}
