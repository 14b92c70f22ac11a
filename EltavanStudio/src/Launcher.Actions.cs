/*
 * Runs the launcher's button actions: installing an owned expansion with percentage progress in
 * the footer, requesting refunds, playing, buying or installing the product, playing the gallery
 * film, opening the game folder and uninstalling. Each async void click handler awaits a Task
 * method, mostly passed to launcher Run. ExpansionInstall keeps the Launcher and a product id,
 * then uses that launcher's account, store and footer.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Eltavan.Studio {
    internal sealed partial class Launcher : Form {
        private enum LocalGameState { Absent, Previous, Current, Unavailable }

        private sealed partial class ExpansionInstall {
            private void ReportProgress(int percentage) {
                launcher.footer.Text = "Baixando expansão · " + percentage + "%";
            }

            /// <summary>
            /// The library is refreshed first so the ownership check sees the current account. The
            /// method returns quietly when nobody is signed in or the product isn't owned.
            /// </summary>
            private async Task InstallExpansion() {
                await launcher.RefreshLibrary();
                if (launcher.account == null || !launcher.account.OwnedExpansions.Contains(product)) return;
                Release selected = await Task.Run(() => launcher.store.Manifest(product));
                // The Progress is built on the calling thread, so ReportProgress posts back there
                // while Install runs on a pool thread.
                Progress<int> update = new Progress<int>(ReportProgress);
                int previous = -1;
                // The callback reports only when the whole percentage changes. With 1000 of 2000
                // bytes, 1000 * 100 / 2000 gives 50, and later bytes that still give 50 are not
                // reported. The 100L makes the multiplication long.
                await Task.Run(() => Installation.Install(launcher.store, selected, bytes => {
                    int percentage = (int)(bytes * 100L / selected.Size);
                    if (percentage != previous) {
                        previous = percentage;
                        ((IProgress<int>)update).Report(percentage);
                    }
                }, () => { }));
                // Only the id "o-vigia" is shown as O Vigia; any other product is named Vilarém.
                launcher.footer.Text = (product == "o-vigia" ? "O Vigia" : "Vilarém") + " instalado.";
            }

            internal async void InstallButton_Click(object sender, EventArgs e) { await launcher.Run(InstallExpansion); }
        }

        private sealed partial class ExpansionInstall {
            private readonly Launcher launcher;
            private readonly string product;

            internal ExpansionInstall(Launcher launcher, string expansion) {
                this.launcher = launcher;
                product = expansion;
            }
        }

        /// <summary>
        /// A new ExpansionInstall is made for each call, and its async void handler is started
        /// without waiting for it.
        /// </summary>
        private void DownloadExpansion(string product) { new ExpansionInstall(this, product).InstallButton_Click(this, EventArgs.Empty); }

        private async void RefundAction_Click(object sender, EventArgs e) { await RequestRefund(); }

        private async Task RequestRefund() {
            StoreOrder order = SelectedOrder();
            if (busy || store.Token.Length == 0 || !RefundRequestDialog.Eligible(order)) return;
            bool dismiss, submitted = RefundRequestDialog.ShowFor(this, store, order, out dismiss);
            // The launcher may have been closed while the modal dialog was open.
            if (IsDisposed) return;
            // The order is marked pending locally only when it has no status yet, so an existing
            // status is never overwritten.
            if (submitted && order.RefundStatus == null) {
                order.RefundStatus = "pending";
                RenderAccount();
            }
            if (dismiss) await Run(RefreshLibrary);
        }

        private async void PlayFilmButton_Click(object sender, EventArgs e) { await PlayFilm(); }
        /// <summary>
        /// Sign-in comes first, then a verification failure, then support-only mode; only after
        /// these does the product action run.
        /// </summary>
        private async void PlayOrInstallButton_Click(object sender, EventArgs e) {
            if (store.Token.Length == 0) RequestSignIn(ProductPage);
            else if (verificationFailure.Length > 0) OpenFromGame();
            else if (SupportOnly()) OpenSite("suporte/");
            else await Run(ProductAction);
        }
        private async Task ProductAction() {
            if (lastState == LibraryState.Available) await Play();
            else {
                // Whether checkout was pending is recorded before the refresh can change
                // lastState.
                bool reopenCompletion = lastState == LibraryState.Pending;
                catalogChecked = DateTime.MinValue;
                await RefreshLibrary();
                // It returns if a pending checkout was resolved during the refresh, or if a new
                // purchase isn't possible or the catalog isn't on sale.
                if (account == null || reopenCompletion && lastState != LibraryState.Pending || !reopenCompletion && (!CanPurchase(lastState) || catalog == null || !catalog.OnSale)) return;
                bool reviewClosed, opened = LauncherCheckout.ShowFor(this, store, out reviewClosed, reopenCompletion, account.Email);
                if (opened) await RefreshLibrary();
                if (reviewClosed) Navigate(0);
            }
        }
        private async void RemoveButton_Click(object sender, EventArgs e) { if (GameManagement.ConfirmRemoval(this)) await Run(LocalUninstall); }

        private async Task PlayFilm() {
            // Only one film can play at a time, and only from the first gallery item.
            if (filmPlayer != null || galleryIndex != 0) return;
            Panel p = new Panel { BackColor = Color.Black, Bounds = screenshot.Bounds };
            filmPlayer = p;
            productPage.Controls.Add(p); p.BringToFront(); playFilm.Visible = false;
            try { await PaymentBrowser.PlayGalleryFilm(p, playFilm); } catch (Exception) {
                // Cleanup runs only if this panel is still the current player, so a player that
                // was stopped or replaced is left alone.
                if (!p.IsDisposed && ReferenceEquals(filmPlayer, p)) {
                    StopFilm();
                    screenshotCaption.Text = "Não foi possível reproduzir o vídeo. Você ainda pode explorar as fotos abaixo.";
                }
            }
        }

        private async void OpenInstallFolder_Click(object sender, EventArgs e) { await Run(() => { GameManagement.OpenGameFolder(); return Task.CompletedTask; }); }

        private async Task LocalUninstall() {
            // Removal runs on a pool thread, and the UI is updated after it finishes.
            await Task.Run(() => GameManagement.Uninstall());
            repairRelease = null;
            if (release != null) status.Text = "Pronto para baixar   ·   Versão " + release.Version;
            RenderProductPage(); Notice("HOSPZU foi desinstalado.");
        }
    }
}
