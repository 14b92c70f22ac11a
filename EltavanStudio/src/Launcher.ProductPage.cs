/*
 * Builds, lays out and refreshes the launcher's product page. It covers a screenshot gallery with
 * a video slot and an enlarged viewer, an info panel whose main button follows the account's
 * library state and the local install, two spec cards, and the refund row under the order history.
 * BuildProductPage creates and wires the controls once, and LoadGallery then fills the thumbnails
 * and selects slot 0. After that, RenderProductPage recomputes install state and texts, calls
 * UpdateProductControls for enablement, and calls LayoutView when the product tab is showing.
 * Layout measures text with widths passed through S and divides measured heights by scale before
 * placing controls through At. Closing while a game runs hides the window to the tray.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Eltavan.Studio
{
    sealed partial class Launcher : Form
    {
        /// <summary>
        /// Parallel arrays: pictures[i] names the art and captions[i] labels it, and the same index
        /// addresses thumbnails, so both must keep the same length. Index 0 is the video entry.
        /// </summary>
        static readonly string[] pictures = { "hospzu-corredor-poster", "cela-sete", "corridor", "reception", "hospzu-capela", "hospzu-enfermaria", "hospzu-saguao", "hospzu-necroterio", "hospzu-isolamento" };
        static readonly string[] captions = { "Exploração do corredor", "Cela 7", "Corredor do hospital", "Recepção", "Capela", "Enfermaria", "Saguão", "Necrotério", "Ala de isolamento" };

        sealed partial class HubProfile : Button
        {
            internal bool Online;
            internal string Caption = "Entrar";
            internal string Subline = "Conta Eltavan";

            /// <summary>
            /// UserPaint with double buffering and a borderless flat style leaves the drawing to
            /// the button itself and avoids flicker.
            /// </summary>
            internal HubProfile()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
                FlatStyle = FlatStyle.Flat;
                FlatAppearance.BorderSize = 0;
                Cursor = Cursors.Hand;
            }
        }

        /// <summary>
        /// Sizes the refund row for the tallest text any listed order could need, so the row keeps
        /// one height as the selection changes. The list gives up the extra height: with an area
        /// height of 500 and no extra, the list spans 5 to 354 and the row starts at 358; 20 extra
        /// moves the row to 338 and shortens the list by 20.
        /// </summary>
        void LayoutOrders()
        {
            // Nothing is placed before the area has a width.
            if (ordersArea.Width < 1) return;
            int width = ordersArea.Width, height = ordersArea.Height, wanted = RefundRowMinimum;
            var repeated = new System.Collections.Generic.HashSet<string>();
            foreach (ListViewItem item in history.Items)
            {
                var order = item.Tag as StoreOrder;
                string states = RefundRequestDialog.StateText(order), text = RefundRequestDialog.StateDetail(order);
                // The set skips re-measuring orders whose state and detail text are identical; a
                // non-null state means a state line sits above the note.
                if (repeated.Add(states + "\n" + text)) wanted = Math.Max(wanted, RefundRowHeight(width, states != null, text));
            }
            int listHeight = height - 151 - (wanted - RefundRowMinimum);
            At(history, 0, 5, width, listHeight);
            refundRow = new Rectangle(0, height - 142 - (wanted - RefundRowMinimum), width, wanted);
            PlaceRefundRow();
        }
        /// <summary>
        /// Leaves a 12 margin on each side, plus 201 and a 15 gap when the refund button sits
        /// beside the note, never below 10. For example, row 600 with the button gives 600 - 24 -
        /// 216 = 360.
        /// </summary>
        static int RefundNoteWidth(int row, bool button) { return Math.Max(10, row - 24 - (button ? 201 + 15 : 0)); }
        /// <summary>
        /// Empty notes take no height; otherwise the text is word-wrapped at the given width,
        /// rounded up and padded by 2.
        /// </summary>
        int RefundNoteHeight(string note, int width)
        {
            if (string.IsNullOrEmpty(note)) return 0;
            Size measured = TextRenderer.MeasureText(note, refundNote.Font, new Size(S(width), int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl);
            return (int)Math.Ceiling(measured.Height / scale) + 2;
        }
        /// <summary>
        /// With a state line, the note starts 22 below the row top; without one, the button takes
        /// space (hence !state), and the note gets 6 of padding. Both results are floored at
        /// RefundRowMinimum.
        /// </summary>
        int RefundRowHeight(int row, bool state, string note)
        {
            int text = RefundNoteHeight(note, RefundNoteWidth(row, !state));
            return state ? Math.Max(RefundRowMinimum, 22 + text) : Math.Max(RefundRowMinimum, text + 6);
        }
        /// <summary>
        /// The refund button appears only when an order is selected and no state text is shown,
        /// matching the width RefundRowHeight reserved. A state label puts the note under it;
        /// otherwise the note fills the row.
        /// </summary>
        void PlaceRefundRow()
        {
            // SelectedOrder is consulted only when the list has items.
            StoreOrder selected = history.Items.Count > 0 ? SelectedOrder() : null;
            bool button = selected != null && refundState.Text.Length == 0;
            int textWidth = RefundNoteWidth(refundRow.Width, button);
            // Centres the 38-high button vertically: a 60-high row gives an offset of 11.
            if (button) At(refundAction, refundRow.Right - RefundButton, refundRow.Y + (refundRow.Height - 38) / 2, RefundButton, 38);
            if (refundState.Text.Length > 0)
            {
                At(refundState, 12, refundRow.Y, textWidth, 23);
                // The note keeps at least 21 height even when empty.
                At(refundNote, 12, refundRow.Y + 22, textWidth, Math.Max(21, RefundNoteHeight(refundNote.Text, textWidth)));
            }
            else At(refundNote, 12, refundRow.Y, textWidth, refundRow.Height);
        }
        /// <summary>
        /// No account shows 0 s. 59 gives "59 s", 125 gives "2 min" and 3725 gives "1 h 2 min",
        /// with the minutes taken from the remainder after whole hours.
        /// </summary>
        void RenderPlaytime()
        {
            long seconds = account == null ? 0 : account.Seconds;
            playtime.Text = seconds < 60 ? seconds + " s" : seconds < 3600 ? (seconds / 60) + " min" : (seconds / 3600) + " h " + (seconds % 3600 / 60) + " min";
        }
        /// <summary>
        /// Adds the page's controls, hooks their events and creates the spec labels and thumbnails.
        /// It must run once before any layout or gallery call, since those index the arrays it
        /// fills.
        /// </summary>
        void BuildProductPage()
        {
            verifyingAccess.BackColor = StudioDesign.Bg;
            verifyingAccess.TextAlign = ContentAlignment.MiddleCenter;
            verifyingAccess.Visible = false;
            productInfo.BackColor = StudioDesign.Surface;
            detailTitle.Font = StudioDesign.Face(34f, false, "Georgia");
            detailCategory.ForeColor = blockReason.ForeColor = StudioDesign.Accent;
            screenshotCaption.ForeColor = specsNote.ForeColor = StudioDesign.Muted;
            Add(productPage, new Control[] { screenshot, playFilm, screenshotCaption, productInfo, openFolder, uninstallGame,
                aboutTitle, aboutText, playText, specsTitle, specsNote });
            // Raises playFilm above the other page controls in z-order.
            playFilm.BringToFront();
            playFilm.Click += async delegate(object s, EventArgs e) { await PlayFilm(); };
            screenshot.Click += delegate(object s, EventArgs e)
            {
                // On the video slot, clicking the picture starts the film through the button
                // instead of opening the viewer.
                if (galleryIndex == 0) { playFilm.PerformClick(); return; }
                EnlargePhoto();
            };
            // Creates one key/value label pair per spec row for each card and records them by
            // [card, row] for LayoutSpecCard. Each specValues[slot] needs at least
            // specLabels.Length entries.
            for (int slot = 0; slot < specCards.Length; slot++)
            {
                var card = specCards[slot];
                card.BackColor = StudioDesign.Surface;
                productPage.Controls.Add(card);
                card.Controls.Add(specHeadings[slot]);
                for (int row = 0; row < specLabels.Length; row++)
                {
                    var key = StudioDesign.Text(specLabels[row], 9f, false);
                    key.ForeColor = StudioDesign.Muted;
                    var value = StudioDesign.Text(specValues[slot][row], 10f, true);
                    specKeys[slot, row] = key;
                    specData[slot, row] = value;
                    Add(card, new Control[] { key, value });
                }
            }
            Add(productInfo, new Control[] { detailCategory, detailTitle, description, blockReason, detailPrice, storeBuy });
            cover.Controls.Add(manageInstall);
            // This button lives on cover, not on the page, and leads to the product page.
            manageInstall.Click += delegate { Navigate(ProductPage); };
            for (int index = 0; index < pictures.Length; index++)
            {
                // The for-loop variable is shared by every iteration, so each click handler
                // captures this copy to keep its own index.
                int selected = index;
                Button thumb = new Button { AccessibleName = captions[index], FlatStyle = FlatStyle.Flat,
                    BackColor = Color.Black, Cursor = Cursors.Hand, BackgroundImageLayout = ImageLayout.Zoom };
                thumbnails[index] = thumb;
                // The first thumbnail is the video entry and shows a play glyph instead of relying
                // only on its image.
                if (index == 0)
                {
                    thumb.Text = "▶";
                    thumb.Font = StudioDesign.Face(13f, true, "Segoe UI");
                    thumb.ForeColor = Color.White;
                    thumb.AccessibleName = "Vídeo · " + captions[selected];
                }
                productPage.Controls.Add(thumb);
                thumb.Click += delegate { SelectScreenshot(selected); };
            }
            storeBuy.Click += PlayOrInstallButton_Click;
            openFolder.Click += OpenInstallFolder_Click;
            uninstallGame.Click += RemoveButton_Click;
        }
        /// <summary>
        /// Returns early once the main picture is set, so thumbnails are loaded only once. Each
        /// preview is disposed together with its button, and a null preview leaves a plain black
        /// thumbnail.
        /// </summary>
        void LoadGallery()
        {
            if (screenshot.Image != null) return;
            for (int index = 0; index < pictures.Length; index++)
            {
                Image preview = StudioDesign.Thumbnail(pictures[index]);
                thumbnails[index].BackgroundImage = preview;
                if (preview != null) thumbnails[index].Disposed += delegate { preview.Dispose(); };
            }
            SelectScreenshot(0);
        }
        /// <summary>
        /// Stops any playing film before switching, then updates the picture, caption and play
        /// button. It marks the chosen thumbnail with a 2-wide accent border and gives the others a
        /// 1-wide edge border.
        /// </summary>
        void SelectScreenshot(int selected)
        {
            StopFilm();
            galleryIndex = selected;
            screenshot.Image = StudioDesign.Art(pictures[selected]);
            screenshot.AccessibleName = captions[selected];
            screenshot.Cursor = Cursors.Hand;
            playFilm.Visible = selected == 0;
            screenshotCaption.Text = selected == 0 ? "Vídeo    /    " + captions[selected]
                : captions[selected] + "    ·    Clique para ampliar";
            for (int index = 0; index < thumbnails.Length; index++)
            {
                thumbnails[index].FlatAppearance.BorderSize = index == selected ? 2 : 1;
                thumbnails[index].FlatAppearance.BorderColor = index == selected ? StudioDesign.Accent : StudioDesign.Edge;
            }
        }
        /// <summary>
        /// Shows the current picture in a modal window of at most 1220×700 (through S), kept inside
        /// the screen's working area. KeyPreview lets the window see keys before the PictureBox
        /// does. The using block disposes the window after it closes.
        /// </summary>
        void EnlargePhoto()
        {
            Rectangle work = Screen.FromControl(this).WorkingArea;
            using (Form window = new Form { StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
                ClientSize = new Size(Math.Min(work.Width - 50, S(1220)), Math.Min(work.Height - 90, S(700))), KeyPreview = true,
                BackColor = Color.Black, Icon = Icon })
            {
                PictureBox photo = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = screenshot.Image };
                window.Controls.Add(photo);
                window.Text = captions[galleryIndex] + " — HOSPZU";
                window.KeyDown += delegate(object sender, KeyEventArgs e)
                {
                    if (e.KeyCode == Keys.Escape) { e.Handled = true; window.Close(); return; }
                    if (e.KeyCode != Keys.Left && e.KeyCode != Keys.Right) return;
                    // Left and Right cycle only slots 1 to n-1, skipping the video. With 9
                    // pictures, count is 8: Right from 8 gives 1 + (7 + 1 + 8) % 8 = 1, and Left
                    // from 1 gives 1 + (0 - 1 + 8) % 8 = 8.
                    int count = pictures.Length - 1, step = e.KeyCode == Keys.Right ? 1 : -1;
                    SelectScreenshot(1 + (galleryIndex - 1 + step + count) % count);
                    // SelectScreenshot replaced the main image, so the viewer re-reads it.
                    photo.Image = screenshot.Image;
                    window.Text = captions[galleryIndex] + " — HOSPZU";
                    e.Handled = true;
                };
                window.ShowDialog(this);
            }
        }
        /// <summary>
        /// Disposes any film player and restores the play button, visible only on the video slot.
        /// </summary>
        void StopFilm()
        {
            if (filmPlayer != null) { filmPlayer.Dispose(); filmPlayer = null; }
            playFilm.Text = "▶  Assistir ao vídeo";
            playFilm.Visible = galleryIndex == 0;
        }
        int WrappedHeight(Label label, int width)
        {
            Size measured = TextRenderer.MeasureText(label.Text, label.Font, new Size(S(width), int.MaxValue), TextFormatFlags.WordBreak);
            // Converts the wrapped height back with scale and adds 8 of padding.
            return (int)Math.Ceiling(measured.Height / scale) + 8;
        }

        /// <summary>
        /// Lays out one spec card and returns its height. The key column is min(115, width/3), and
        /// rows start at 56 under the heading, each at least 30 high and taller when the value
        /// wraps. A width of 400 gives keys 115 and values 400 - 36 - 115 - 10 = 239.
        /// </summary>
        int LayoutSpecCard(int col, int x, int y, int width)
        {
            const int pad = 18, gap = 10;
            int keyWidth = Math.Min(115, width / 3);
            int valueWidth = width - pad * 2 - keyWidth - gap, top = 56;
            At(specHeadings[col], pad, 12, width - pad * 2, 31);
            for (int row = 0; row < specLabels.Length; row++)
            {
                int height = Math.Max(30, WrappedHeight(specData[col, row], valueWidth));
                At(specKeys[col, row], pad, top, keyWidth, height);
                At(specData[col, row], pad + keyWidth + gap, top, valueWidth, height);
                top += height + 3;
            }
            int cardHeight = top + 12;
            At(specCards[col], x, y, width, cardHeight);
            return cardHeight;
        }
        /// <summary>
        /// Returns the page's total content height. From 740 wide, media takes 60% beside the info
        /// panel (1000 gives media 600, side 384, text 344); below that, the panel stacks above the
        /// media.
        /// </summary>
        int LayoutProductPage(int width)
        {
            bool split = width >= 740;
            int gap = 16, mediaWidth = split ? width * 60 / 100 : width, sideWidth = split ? width - mediaWidth - gap : width;
            int infoPad = 20, details = sideWidth - infoPad * 2, descHeight = WrappedHeight(description, details);
            int reasonHeight = blockReason.Text.Length == 0 ? 0 : (int)Math.Ceiling(TextRenderer.MeasureText(blockReason.Text,
                blockReason.Font, new Size(S(details), int.MaxValue), TextFormatFlags.WordBreak).Height / scale) + 12;
            // The description starts at 94 and the block reason follows it, so top is where the
            // price or button goes.
            int top = 97 + descHeight + reasonHeight;
            At(detailCategory, infoPad, 13, details, 21);
            At(detailTitle, infoPad - 2, 35, details + 2, 56);
            At(description, infoPad, 94, details, descHeight);
            At(blockReason, infoPad, top - reasonHeight, details, reasonHeight);
            if (detailPrice.Text.Length > 0) { At(detailPrice, infoPad, top, details, 39); top += 39 + 3; }
            At(storeBuy, infoPad, top + 6, details, 40);
            // The button sits at top + 6 and is 40 high, leaving 15 below it.
            int infoHeight = top + 21 + 40;
            int mediaY = split ? 0 : infoHeight + gap;
            // Keeps a 16:9 picture: a media width of 600 gives a height of 337.
            int shotHeight = mediaWidth * 9 / 16;
            At(screenshot, 0, mediaY, mediaWidth, shotHeight);
            At(playFilm, mediaWidth - 157, mediaY + shotHeight + 5, 157, 31);
            // A playing film follows the picture's bounds.
            if (filmPlayer != null) filmPlayer.Bounds = screenshot.Bounds;
            // On the video slot, the caption stops 163 short to leave room for the 157-wide play
            // button.
            At(screenshotCaption, 0, mediaY + shotHeight + 5, galleryIndex == 0 ? mediaWidth - 163 : mediaWidth, 31);
            // All thumbnails fit in one row from 660 wide; otherwise two rows. For 600 with 9
            // items this gives 5 columns of (600 - 24) / 5 = 115 by 64.
            int columns = mediaWidth >= 660 ? thumbnails.Length : (thumbnails.Length + 1) / 2;
            int thumbGap = 6, thumbWidth = (mediaWidth - (columns - 1) * thumbGap) / columns;
            int thumbHeight = thumbWidth * 9 / 16, thumbTop = mediaY + shotHeight + 42;
            for (int index = 0; index < thumbnails.Length; index++)
                At(thumbnails[index], index % columns * (thumbWidth + thumbGap),
                    thumbTop + index / columns * (thumbHeight + thumbGap), thumbWidth, thumbHeight);
            // Bottom edge of the last thumbnail row.
            int mediaHeight = thumbTop + (thumbnails.Length - 1) / columns * (thumbHeight + thumbGap) + thumbHeight;
            At(productInfo, split ? mediaWidth + gap : 0, 0, sideWidth, infoHeight);
            int belowTop = Math.Max(infoHeight, mediaHeight);
            // The folder and uninstall buttons take a 49-high band only when an install folder was
            // found.
            if (installedDirectory != null)
            {
                At(openFolder, 0, belowTop + 12, 145, 37);
                At(uninstallGame, 155, belowTop + 12, 145, 37);
                belowTop += 49;
            }
            int textY = belowTop + 29;
            At(aboutTitle, 0, textY, width, 40); textY += 46;
            // Prose lines are capped at 820 wide for readability on wide windows.
            int proseWidth = Math.Min(width, 820), proseHeight = WrappedHeight(aboutText, proseWidth);
            At(aboutText, 0, textY, proseWidth, proseHeight); textY += proseHeight + 8;
            proseHeight = WrappedHeight(playText, proseWidth);
            At(playText, 0, textY, proseWidth, proseHeight); textY += proseHeight + 23;
            At(specsTitle, 0, textY, width, 42); textY += 52;
            // From 675 wide, the two spec cards sit side by side and the taller one sets the
            // height; otherwise they stack with a 10 gap.
            bool twoSpecs = width >= 675;
            int specWidth = twoSpecs ? (width - gap) / 2 : width;
            int firstHeight = LayoutSpecCard(0, 0, textY, specWidth);
            int secondHeight = LayoutSpecCard(1, twoSpecs ? specWidth + gap : 0, twoSpecs ? textY : textY + firstHeight + 10, specWidth);
            textY += twoSpecs ? Math.Max(firstHeight, secondHeight) : firstHeight + 10 + secondHeight;
            proseHeight = WrappedHeight(specsNote, width);
            At(specsNote, 0, textY + 10, width, proseHeight);
            return textY + proseHeight + 26;
        }
        /// <summary>
        /// A new purchase is offered only for missing, canceled or refunded licenses.
        /// </summary>
        static bool CanPurchase(LibraryState state)
        {
            return state == LibraryState.Missing || state == LibraryState.Canceled
                || state == LibraryState.Refunded;
        }
        /// <summary>
        /// True for a signed-in account with a token and no verification failure whose license is
        /// suspended or revoked, where only support can help.
        /// </summary>
        bool SupportOnly()
        {
            return account != null && store.Token.Length > 0 && verificationFailure.Length == 0
                && (lastState == LibraryState.Suspended || lastState == LibraryState.Revoked);
        }
        /// <summary>
        /// Returns no message without an account, and none for states without a case, such as
        /// Available.
        /// </summary>
        string ProductStatus()
        {
            if (account == null) return "";
            switch (lastState)
            {
                case LibraryState.Refunded: return "A compra de HOSPZU foi estornada. Uma nova compra confirmada libera o jogo.";
                case LibraryState.Contested: return "O pagamento de HOSPZU está em contestação. O acesso está bloqueado durante a análise.";
                case LibraryState.Pending: return "O pagamento de HOSPZU ainda está pendente. Aguarde a confirmação para jogar.";
                case LibraryState.Suspended: return "A licença de HOSPZU desta conta está suspensa. Fale com o suporte em loja.example/suporte/.";
                case LibraryState.Revoked: return "A licença de HOSPZU desta conta foi revogada. Fale com o suporte em loja.example/suporte/.";
                case LibraryState.Canceled: return "A compra de HOSPZU foi cancelada. Uma nova compra confirmada libera o jogo.";
                case LibraryState.Coming: return "Esta conta tem HOSPZU. A versão para Windows está temporariamente indisponível.";
                case LibraryState.Inactive: return "A licença de HOSPZU está inativa. Confira seu pedido em Meus pedidos.";
                case LibraryState.Missing: return "Esta conta não tem uma licença ativa de HOSPZU.";
                default: return "";
            }
        }
        /// <summary>
        /// Recomputes the install folder and local game state. IO and access errors mark the folder
        /// unavailable; any other exception propagates. It also sets the status label and the play
        /// button text, where an unavailable folder wins over the other labels and repair wins over
        /// update.
        /// </summary>
        void RefreshInstallationDisplay()
        {
            try
            {
                installedDirectory = Installation.FindGameDirectory();
                if (ReadyToPlay(release)) localGame = LocalGameState.Current;
                else if (installedDirectory != null && Installation.PreviousVersionInstalled()) localGame = LocalGameState.Previous;
                else localGame = LocalGameState.Absent;
            }
            catch (Exception ex)
            {
                if (!(ex is IOException || ex is UnauthorizedAccessException)) throw;
                installedDirectory = null;
                localGame = LocalGameState.Unavailable;
            }
            installValue.Text
                = localGame == LocalGameState.Unavailable ? "Pasta indisponível"
                : localGame == LocalGameState.Current ? "Instalado" : "Disponível";
            if (release != null)
            {
                game.Text = localGame == LocalGameState.Unavailable ? "Pasta indisponível"
                    : localGame == LocalGameState.Current ? "Jogar HOSPZU"
                    : repairRelease == release.Key ? "Reparar HOSPZU"
                    : localGame == LocalGameState.Previous ? "Atualizar HOSPZU"
                    : "Baixar HOSPZU";
            }
        }
        /// <summary>
        /// RefreshInstallationDisplay runs first because the block reason and button text read
        /// localGame and game.Text. A verification failure outranks a folder problem, which
        /// outranks the license message.
        /// </summary>
        void RenderProductPage()
        {
            RefreshInstallationDisplay();
            bool playable = lastState == LibraryState.Available && release != null;
            blockReason.Text = verificationFailure.Length > 0 ? verificationFailure
                : playable && localGame == LocalGameState.Unavailable ? FolderUnavailable
                : ProductStatus();
            blockReason.Visible = blockReason.Text.Length > 0;
            bool purchase = account != null && CanPurchase(lastState) && verificationFailure.Length == 0;
            // A price shows only when the account can buy and the catalog loaded.
            detailPrice.Text = purchase && catalog != null ? catalog.Price : "";
            detailPrice.Visible = detailPrice.Text.Length > 0;
            // The first matching case names the main button: no token means signing in, a failure
            // means retrying, and a playable game reuses the text just set on game.
            if (store.Token.Length == 0) storeBuy.Text = "Entrar na conta";
            else if (verificationFailure.Length > 0) storeBuy.Text = "Tentar novamente";
            else if (playable) storeBuy.Text = game.Text;
            else if (purchase && catalog != null) storeBuy.Text = catalog.OnSale ? "Comprar HOSPZU" : "Vendas em breve";
            else if (lastState == LibraryState.Pending) storeBuy.Text = "Ver Pix do pedido";
            else if (SupportOnly()) storeBuy.Text = "Falar com o suporte";
            else storeBuy.Text = "Indisponível";
            // The texts change sizes, so the layout is redone only when the product tab is
            // visible.
            UpdateProductControls();
            if (tab == ProductPage) LayoutView();
        }
        /// <summary>
        /// The main button is disabled while busy. Playing also needs no running or finishing game.
        /// "Vendas em breve" stays disabled, because canBuy requires the catalog to be on sale.
        /// </summary>
        void UpdateProductControls()
        {
            bool playable = release != null && lastState == LibraryState.Available && localGame != LocalGameState.Unavailable;
            bool canBuy = account != null && CanPurchase(lastState) && catalog != null && catalog.OnSale;
            storeBuy.Enabled = !busy && (store.Token.Length == 0 || verificationFailure.Length > 0 || canBuy
                || lastState == LibraryState.Pending || SupportOnly() || playable && launchedGame == null && !finishingGame);
            // These buttons show only for a found install folder and a signed-in token.
            openFolder.Visible = uninstallGame.Visible = manageInstall.Visible = installedDirectory != null && store.Token.Length > 0;
            openFolder.Enabled = manageInstall.Enabled = !busy;
            uninstallGame.Enabled = !busy && launchedGame == null && !finishingGame;
        }
        void AccountClicked(object sender, EventArgs e) { OpenAccount(); }
        void LibraryClicked(object sender, EventArgs e) { Navigate(1); }
        void PresenceClicked(object sender, EventArgs e) { presenceMenu.Show(presence, 0, presence.Height); }
        /// <summary>
        /// Clearing finishInBackground and hiding the tray icon brings the launcher back to normal
        /// interactive mode.
        /// </summary>
        void RestoreFromTray(object sender, EventArgs e)
        {
            finishInBackground = false;
            tray.Visible = false;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }
        /// <summary>
        /// Only user-initiated closes are intercepted. With a game running or finishing, the window
        /// hides to the tray instead. While busy, closing is refused with a notice, and otherwise
        /// it proceeds.
        /// </summary>
        void LauncherClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason != CloseReason.UserClosing) return;
            if (launchedGame != null || finishingGame)
            {
                e.Cancel = true;
                finishInBackground = true;
                tray.Visible = true;
                Hide();
                return;
            }
            if (busy)
            {
                e.Cancel = true;
                Notice("Aguarde a operação terminar para fechar.");
            }
        }
        /// <summary>
        /// Stops both timers, removes the tray icon and stops watching the game once the form is
        /// gone.
        /// </summary>
        void LauncherClosed(object sender, FormClosedEventArgs e)
        {
            pulse.Stop();
            poll.Stop();
            tray.Dispose();
            StopWatchingGame();
        }
        void LogoutStore() { store.Logout(); }
        /// <summary>
        /// Matches a pending order for this product whose id starts with "cs_", compared ordinally.
        /// </summary>
        static bool IsPendingCheckout(StoreOrder order)
        {
            return order.Product == "hospzu" && order.Status == "pending" && order.Id.StartsWith("cs_", StringComparison.Ordinal);
        }
        Release LoadManifest() { return store.Manifest("hospzu"); }
        AccountInfo LoadAccount() { return store.Account(); }
        CatalogInfo LoadCatalog() { return store.Catalog(); }
        /// <summary>
        /// A negative percent switches the bar to marquee for the install phase; otherwise it shows
        /// the download percentage. The status text is copied to the rail label as well.
        /// </summary>
        void ShowTransfer(int percent)
        {
            if (percent < 0)
            {
                progress.Style = ProgressBarStyle.Marquee;
                status.Text = "Instalando os arquivos do jogo…";
            }
            else
            {
                progress.Value = percent;
                status.Text = "Baixando HOSPZU • " + percent + "%";
            }
            railTransfer.Text = status.Text;
        }
    }
}
