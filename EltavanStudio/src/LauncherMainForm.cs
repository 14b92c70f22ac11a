/*
 * Runs the launcher window's startup, tracks the launched game process, and builds the hub header
 * with its search box, news button and account menu. Main handles the uninstall and play
 * arguments, keeps a single running instance through LauncherActivation, and polls that object
 * from a 250 ms timer while the form runs. The search box matches typed text against hubTerms and
 * shows the matching hubTitles in an owner-drawn list. Picking a match routes through the parallel
 * hubRoutes array to OpenHubItem, which shows a modal dialog. ClearAccount and StopWatchingGame
 * return session and process state to signed-out defaults.
 */
namespace Eltavan.Studio;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal sealed partial class Launcher : Form {

    /// <summary>
    /// Resets every piece of signed-in state and then re-renders. Any playing film is stopped
    /// first, the token is emptied, cached account, release and catalog data is dropped, and
    /// catalogChecked goes back to DateTime.MinValue.
    /// </summary>
    private void ClearAccount() {
        if (filmPlayer != null) StopFilm();
        store.Token = "";
        account = null;
        release = null;
        catalog = null;
        catalogChecked = DateTime.MinValue;
        launchNotice = activityTicket = verificationFailure = "";
        lastState = LibraryState.Missing;
        StopWatchingGame();
        // Only an IOException from forgetting the saved session is swallowed, so the form still
        // re-renders as signed out; any other exception propagates before RenderAccount runs.
        try { SavedSession.Forget(); } catch (IOException) { }
        RenderAccount();
    }

    /// <summary>
    /// Can be called when nothing is running: the icon is disposed through a null-conditional, and
    /// the method returns before touching the process or the stopwatch.
    /// </summary>
    private void StopWatchingGame() {
        legacyGameIcon?.Dispose();
        legacyGameIcon = null;
        if (launchedGame == null) return;
        // Unsubscribing before Dispose means GameExited is no longer called for this discarded
        // process.
        launchedGame.Exited -= GameExited;
        launchedGame.Dispose();
        launchedGame = null;
        playing.Stop();
    }

    /// <summary>
    /// A null result from GameProcess.Start is turned into an IOException. On any failure the
    /// watching state is torn down and activityTicket cleared, and the original exception is
    /// rethrown to the caller.
    /// </summary>
    private void StartGame(ProcessStartInfo start) {
        launchNotice = "";
        try {
            launchedGame = GameProcess.Start(start) ?? throw new IOException("Falha ao iniciar o jogo.");
            // With SynchronizingObject set to the form, Process raises Exited on the UI thread, so
            // GameExited can touch controls directly.
            launchedGame.SynchronizingObject = this;
            launchedGame.Exited += GameExited;
            playing.Restart();
            status.Text = "HOSPZU em execução.";
            // Raising events is switched on last, after the handler, stopwatch and status text are
            // in place, so even an immediate exit finds them set up.
            launchedGame.EnableRaisingEvents = true;
        } catch {
            StopWatchingGame();
            activityTicket = "";
            throw;
        }
    }

    /// <summary>
    /// Short-circuit order means Installation.Installed is only asked when a release exists and
    /// that release is not the one marked for repair.
    /// </summary>
    private bool ReadyToPlay(Release? selected) => selected != null && repairRelease != selected.Key && Installation.Installed(selected);

    [STAThread]
    internal static void Main(string[] args) {
        Installation.EnableLongPaths();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (args.Length == 1 && args[0] == GameManagement.UninstallArgument) { GameManagement.UninstallFromWindows(); return; }
        var fromGame = args.Length == 1 && args[0] == GameManagement.PlayArgument;
        if (args.Length != 0 && !fromGame) return;
        try {
            // Prepare and TakeInstance can each end startup by returning false, for example when
            // another instance already holds the activation.
            if (!LauncherActivation.Prepare(fromGame)) return;
            using var activation = new LauncherActivation();
            if (!activation.TakeInstance(fromGame)) return;
            using var form = new Launcher();
            // While Application.Run pumps messages, the timer fires every 250 ms and lets the
            // activation object pass requests to this form.
            using var wakeTimer = new System.Windows.Forms.Timer { Interval = 250 };
            // OpenFromGame is called after construction but before the message loop starts.
            if (fromGame) form.OpenFromGame();
            wakeTimer.Tick += (_, __) => activation.Receive(form);
            wakeTimer.Start();
            Application.Run(form);
        } catch (Exception error) when (error is IOException || error is InvalidDataException ||
                                        error is UnauthorizedAccessException || error is System.ComponentModel.Win32Exception) {
            // Only I/O, invalid-data, access and Win32 failures become this warning box; any other
            // exception type propagates out of Main.
            MessageBox.Show("Não foi possível abrir o Eltavan Studio.\n\n" + error.Message,
                            "Eltavan Studio",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Styles the header controls and wires their events; it ends by filling the profile button
    /// through RefreshHubHeader. The search box border is drawn in Paint, using the accent colour
    /// while the query has focus, which is why the focus handlers invalidate it.
    /// </summary>
    private void BuildHubHeader() {
        hubSearchBox.BackColor = StudioDesign.Surface;
        hubSearchBox.Paint += (_, e) => {
            using var pen = new Pen(hubQuery.Focused ? StudioDesign.Accent : StudioDesign.Edge);
            e.Graphics.DrawRectangle(pen, 0, 0, hubSearchBox.Width - 1, hubSearchBox.Height - 1);
        };
        hubQuery.BorderStyle = BorderStyle.None;
        hubQuery.BackColor = hubSearchBox.BackColor;
        hubQuery.ForeColor = StudioDesign.Ink;
        hubQuery.Font = StudioDesign.Face(10f, false, "Segoe UI");
        hubQuery.AccessibleName = "Buscar jogos, DLCs e novidades";
        hubQuery.MaxLength = 96;
        hubSearchIcon.ForeColor = StudioDesign.Muted;
        hubSearchIcon.Font = StudioDesign.Face(13f, false, "Segoe MDL2 Assets");
        hubSearchIcon.TextAlign = ContentAlignment.MiddleCenter;
        // Sends the placeholder string to the native edit handle once it exists. A missing DLL or
        // entry point is ignored, so the box works without a placeholder.
        hubQuery.HandleCreated += (_, __) => { try { SetSearchCue(hubQuery.Handle, 0x1501, new IntPtr(1), "Buscar jogos, DLCs e novidades..."); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { } };
        hubSearchBox.Click += (_, __) => hubQuery.Focus();
        hubSearchIcon.Click += (_, __) => hubQuery.Focus();
        hubQuery.TextChanged += (_, __) => HubFilter();
        hubQuery.GotFocus += (_, __) => {
            HubFilter();
            hubSearchBox.Invalidate();
        };
        hubQuery.LostFocus += (_, __) => {
            HubLeaveSearch();
            hubSearchBox.Invalidate();
        };
        hubQuery.KeyDown += HubSearchKey;
        hubMatches.Visible = false;
        hubMatches.BorderStyle = BorderStyle.FixedSingle;
        hubMatches.DrawMode = DrawMode.OwnerDrawFixed;
        hubMatches.IntegralHeight = false;
        hubMatches.BackColor = StudioDesign.Surface;
        hubMatches.ForeColor = StudioDesign.Ink;
        hubMatches.AccessibleName = "Resultados da busca";
        hubMatches.DrawItem += HubDrawResult;
        // Only a left click that lands on an actual row opens a match; clicks on empty space below
        // the rows do nothing.
        hubMatches.MouseClick += (_, e) => {
            if (e.Button == MouseButtons.Left && hubMatches.IndexFromPoint(e.Location) >= 0) HubOpenMatch();
        };
        hubMatches.LostFocus += (_, __) => HubLeaveSearch();
        hubMatches.KeyDown += HubSearchKey;
        hubNews.FlatAppearance.BorderSize = 0;
        hubNews.BackColor = hubProfile.BackColor = shell.BackColor;
        hubNews.Font = StudioDesign.Face(15f, false, "Segoe MDL2 Assets");
        hubNews.AccessibleName = "Novidades da Eltavan";
        hubTips.SetToolTip(hubNews, hubNews.AccessibleName);
        hubNews.Click += (_, __) => OpenHubItem("news");
        hubProfile.Click += (_, __) => HubShowAccount();
        hubMenu.ShowImageMargin = false;
        hubMenu.BackColor = StudioDesign.Surface;
        hubMenu.ForeColor = StudioDesign.Ink;
        hubMenu.Renderer = new ToolStripProfessionalRenderer(new HubMenuColors());
        hubMenu.Font = StudioDesign.Face(10f, false, "Segoe UI");
        Add(hubSearchBox, hubQuery, hubSearchIcon);
        Add(shell, hubSearchBox, hubNews, hubProfile, hubMatches);
        // Hides the results list whenever the window loses activation.
        Deactivate += (_, __) => hubMatches.Visible = false;
        // The menu and tooltip are disposed here when the form closes.
        FormClosed += (_, __) => {
            hubMenu.Dispose();
            hubTips.Dispose();
        };
        RefreshHubHeader();
    }

    /// <summary>
    /// Profile width is fixed at 150 on tab 1; otherwise it is content/5 clamped to 130..195. With
    /// content 1000 and pad 20, profile = 195 (200 clamped), right = 785, and search = min(430,
    /// 700) = 430, never below 100. The results list keeps room for at least one 38-unit row plus
    /// 3.
    /// </summary>
    private void LayoutHubHeader(int content, int pad) {
        var profileWidth = tab == 1 ? 150 : Math.Min(195, Math.Max(130, content / 5));
        var right = content - pad - profileWidth;
        var searchWidth = Math.Max(100, Math.Min(430, right - pad - 65));
        At(hubProfile, right, 7, profileWidth, 47);
        At(hubNews, right - 46, 12, 36, 36);
        At(hubSearchBox, pad, 12, searchWidth, 36);
        At(hubSearchIcon, 7, 0, 26, 36);
        At(hubQuery, 41, 8, searchWidth - 52, 23);
        hubMatches.ItemHeight = S(38);
        At(hubMatches, pad, 48, searchWidth, Math.Max(1, hubMatches.Items.Count) * 38 + 3);
        hubSearchBox.Visible = tab != 1;
        // Tab 1 hides the search box, so the query is cleared and the list hidden to leave nothing
        // stale behind.
        if (tab == 1) { hubQuery.Clear(); hubMatches.Visible = false; }
    }

    private void RefreshHubHeader() {
        // Being signed in depends only on a non-empty token. With a token but no account loaded
        // yet, the caption falls back to "Minha conta".
        var signedIn = store.Token.Length > 0;
        hubProfile.Caption = signedIn ? account == null ? "Minha conta" : account.Email : "Entrar";
        // The subline shows presence only when it is non-empty, and any value other than "online"
        // is shown as Offline.
        hubProfile.Subline = signedIn && account != null && !string.IsNullOrEmpty(account.Presence)
            ? account.Presence == "online" ? "Online" : "Offline"
            : "Conta Eltavan";
        hubProfile.Online = signedIn && account?.Presence == "online";
        hubProfile.AccessibleName = hubProfile.Caption + " · " + hubProfile.Subline;
        hubProfile.Invalidate();
    }

    /// <summary>
    /// Rebuilds the list on every call, and hides it when the term is empty, the query lacks focus,
    /// or tab 1 is shown. hubTerms[i] and hubTitles[i] are parallel entries.
    /// </summary>
    private void HubFilter() {
        var term = hubQuery.Text.Trim();
        hubMatches.Items.Clear();
        if (term.Length == 0 || !hubQuery.Focused || tab == 1) { hubMatches.Visible = false; return; }
        var compare = CultureInfo.GetCultureInfo("pt-BR").CompareInfo;
        // The pt-BR comparison ignores case and accents, so a term typed as "vilarem" matches an
        // entry containing "Vilarém".
        for (var i = 0; i < hubTerms.Length; i++)
            if (compare.IndexOf(hubTerms[i], term, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0) hubMatches.Items.Add(hubTitles[i]);
        // The placeholder row has no entry in hubTitles, so it can never be opened or highlighted.
        if (hubMatches.Items.Count == 0) hubMatches.Items.Add("Nenhum resultado");
        hubMatches.Height = hubMatches.ItemHeight * hubMatches.Items.Count + S(3);
        // Preselecting the first row lets Enter open the top match straight away.
        hubMatches.SelectedIndex = 0;
        hubMatches.Visible = true;
        hubMatches.BringToFront();
    }

    /// <summary>
    /// BeginInvoke defers the check until focus has settled, so moving from the query to the list,
    /// or back, does not hide the list. The handle guard is needed because BeginInvoke requires a
    /// created handle.
    /// </summary>
    private void HubLeaveSearch() {
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(new MethodInvoker(() => {
            if (IsDisposed) return;
            if (!hubQuery.Focused && !hubMatches.Focused) hubMatches.Visible = false;
        }));
    }

    private void HubDrawResult(object? sender, DrawItemEventArgs e) {
        if (e.Index < 0 || e.Index >= hubMatches.Items.Count) return;
        var title = (string)hubMatches.Items[e.Index]!;
        // Rows are matched back to their route by title text; the placeholder gives -1 and is
        // drawn plain, unhighlighted and without a kind label.
        var route = Array.IndexOf(hubTitles, title);
        var active = route >= 0 && (e.State & DrawItemState.Selected) != 0;
        using (var fill = new SolidBrush(active ? Color.FromArgb(46, 57, 37) : StudioDesign.Surface)) e.Graphics.FillRectangle(fill, e.Bounds);
        var bounds = Rectangle.Inflate(e.Bounds, -S(12), 0);
        var titleBounds = bounds;
        // Routed rows give up S(85) of title width so the right-aligned kind from hubKinds does
        // not overlap an ellipsized title.
        if (route >= 0) titleBounds.Width = Math.Max(1, titleBounds.Width - S(85));
        var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        TextRenderer.DrawText(e.Graphics, title, StudioDesign.Face(10f, route >= 0, "Segoe UI"), titleBounds, StudioDesign.Ink, flags);
        if (route >= 0) TextRenderer.DrawText(e.Graphics, hubKinds[route], StudioDesign.Face(8f, false, "Segoe UI"), bounds, StudioDesign.Muted, flags | TextFormatFlags.Right);
    }

    private void HubSearchKey(object? sender, KeyEventArgs e) {
        // Escape clears the text, and through TextChanged HubFilter then hides the list. Up and
        // Down are clamped to the row range; Up on row 0 gives max(0, -1) = 0.
        if (e.KeyCode == Keys.Escape) hubQuery.Clear();
        else if (e.KeyCode == Keys.Return && hubMatches.Visible) HubOpenMatch();
        else if ((e.KeyCode == Keys.Up || e.KeyCode == Keys.Down) && hubMatches.Visible)
            hubMatches.SelectedIndex = Math.Max(0, Math.Min(hubMatches.Items.Count - 1, hubMatches.SelectedIndex + (e.KeyCode == Keys.Up ? -1 : 1)));
        else return;
        // Only keys handled above are suppressed; every other key reaches the text box normally.
        e.SuppressKeyPress = true;
    }

    /// <summary>
    /// A null selection or the placeholder gives index -1 and does nothing. Clearing the query
    /// first hides the list through HubFilter before the item opens.
    /// </summary>
    private void HubOpenMatch() {
        var title = hubMatches.SelectedItem as string;
        var index = Array.IndexOf(hubTitles, title);
        if (index < 0) return;
        hubQuery.Clear();
        OpenHubItem(hubRoutes[index]);
    }

    /// <summary>
    /// Signed-out users are sent to sign-in. Otherwise the menu is rebuilt on every open.
    /// </summary>
    private void HubShowAccount() {
        if (store.Token.Length == 0) { ShowSignIn(); return; }
        while (hubMenu.Items.Count > 0) hubMenu.Items[0].Dispose();
        var purchases = hubMenu.Items.Add("Meus pedidos");
        purchases.Click += (_, __) => Navigate(2);
        foreach (var option in presenceMenu.Items.OfType<ToolStripItem>()) {
            // A per-iteration copy is captured, so each new entry forwards its click to its own
            // item in presenceMenu.
            var command = option;
            var choice = new ToolStripMenuItem("Aparecer " + option.Text.ToLowerInvariant());
            choice.Checked = account != null && string.Equals(account.Presence, option.Text, StringComparison.OrdinalIgnoreCase);
            // Presence choices stay disabled while busy or while the account's presence is
            // unknown.
            choice.Enabled = !busy && account?.Presence != null;
            choice.Click += (_, __) => command.PerformClick();
            hubMenu.Items.Add(choice);
        }
        hubMenu.Items.Add(new ToolStripSeparator());
        var supportLink = hubMenu.Items.Add("Suporte");
        supportLink.Click += (_, __) => OpenSite("suporte/");
        var termsLink = hubMenu.Items.Add("Termos de uso");
        termsLink.Click += (_, __) => OpenSite("termos/");
        var privacyLink = hubMenu.Items.Add("Política de privacidade");
        privacyLink.Click += (_, __) => OpenSite("privacidade/");
        hubMenu.Items.Add(new ToolStripSeparator());
        var signOut = hubMenu.Items.Add("Sair da conta");
        // Signing out is blocked while busy, while a game process is tracked, or while finishing a
        // game.
        signOut.Enabled = !busy && launchedGame == null && !finishingGame;
        signOut.Click += async (_, __) => await Run(SignOutCore);
        hubMenu.Show(hubProfile, new Point(0, hubProfile.Height));
    }

    private void OpenSite(string path) {
        try {
            // The using statement only releases the Process object, which may be null for shell
            // launches; it does not close the browser. If the launch fails, a notice shows the
            // address instead.
            using var browser = Process.Start(new ProcessStartInfo("https://launcher-site.example/" + path) { UseShellExecute = true });
        } catch (Win32Exception) {
            Notice("Não foi possível abrir o navegador. Acesse https://launcher-site.example/" + path);
        } catch (InvalidOperationException) {
            Notice("Não foi possível abrir o navegador. Acesse https://launcher-site.example/" + path);
        }
    }

    /// <summary>
    /// Download progress is read back from the visible status and footer text by prefix, and only
    /// while busy. If those messages change wording elsewhere, this reports no download.
    /// </summary>
    private string HubDownloadStatus() {
        if (busy && (status.Text.StartsWith("Baixando HOSPZU", StringComparison.Ordinal) ||
                     status.Text.StartsWith("Instalando os arquivos", StringComparison.Ordinal))) return status.Text;
        if (busy && footer.Text.StartsWith("Baixando expansão", StringComparison.Ordinal)) return footer.Text;
        return "Nenhum download em andamento.";
    }

    /// <summary>
    /// Repair takes priority over the installed version, then an older installation is checked.
    /// Folder access failures map to an unavailable message, and an empty string means nothing is
    /// installed.
    /// </summary>
    private string HubInstalledStatus() {
        try {
            if (release != null && repairRelease == release.Key) return "A instalação do HOSPZU precisa de reparo.";
            if (ReadyToPlay(release)) return "HOSPZU instalado   ·   Versão " + release!.Version;
            if (Installation.PreviousVersionInstalled()) return "HOSPZU instalado neste computador.";
        } catch (IOException) { return "A pasta de instalação está indisponível."; }
        catch (UnauthorizedAccessException) { return "A pasta de instalação está indisponível."; }
        return "";
    }

    /// <summary>
    /// "product" navigates without a dialog, and unknown actions return without showing anything.
    /// The others build a modal dialog from text chosen per action.
    /// </summary>
    private void OpenHubItem(string action) {
        if (action == "product") { Navigate(ProductPage); return; }
        string title, kind, body, image, button;
        switch (action) {
            case "vigia": case "o-vigia":
                title = "O Vigia"; kind = "EXPANSÃO DE HOSPZU"; image = "memorial"; button = "Ver HOSPZU";
                body = "Na pele de Tobias, assuma o turno da noite no cemitério. Entre a cabine de segurança e os jazigos, cada ronda leva você mais longe da luz."; break;
            case "vilarem":
                title = "Vilarém"; kind = "EXPANSÃO DE HOSPZU"; image = "vilarem-saguao"; button = "Ver HOSPZU";
                body = "Antes da Cela 7, Helena trabalhava no turno da noite. Acompanhe seus plantões, conheça Tobias e investigue os procedimentos do hospital."; break;
            case "news":
                title = "Novidades da Eltavan"; kind = "HOSPZU"; image = "corridor"; button = "Explorar a loja";
                body = "O Vigia acompanha Tobias no cemitério. Vilarém volta aos plantões de Helena no hospital. As duas expansões estão em desenvolvimento."; break;
            case "downloads":
                title = "Downloads"; kind = "NESTE COMPUTADOR"; image = ""; button = "Ver biblioteca";
                body = HubDownloadStatus(); break;
            case "settings":
                title = "Configurações"; kind = "CONTA ELTAVAN"; image = ""; button = store.Token.Length == 0 ? "Entrar" : "Gerenciar conta";
                body = store.Token.Length == 0 ? "Entre para acessar suas compras e escolher como sua presença aparece no launcher." : "Acesse suas compras, altere sua presença para online ou offline e gerencie a sessão neste computador."; break;
            default:
                return;
        }
        using var dialog = new Form();
        using var refresh = new System.Windows.Forms.Timer { Interval = 400 };
        var canvas = image.Length > 0;
        var screen = Screen.FromControl(this).WorkingArea;
        // Sizes are in unscaled units and converted with S. Width is capped at 550 and at the
        // screen width minus 48. With an image, art height is the screen height minus 290, clamped
        // to 62..172: 900 gives 172 and 300 gives 62. Without one, 24 is used as a top margin.
        var width = Math.Min(550, (int)(screen.Width / scale) - 48);
        var art = canvas ? Math.Min(172, Math.Max(62, (int)(screen.Height / scale) - 290)) : 24;
        dialog.Text = title + " · Eltavan Studio";
        dialog.Icon = Icon;
        dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
        dialog.AutoScaleMode = AutoScaleMode.None;
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.ShowInTaskbar = false;
        dialog.MinimizeBox = dialog.MaximizeBox = false;
        dialog.BackColor = StudioDesign.Bg;
        dialog.ForeColor = StudioDesign.Ink;
        dialog.ClientSize = new Size(S(width), S(art + 226));
        if (canvas) {
            var panel = new Panel();
            panel.Paint += (_, e) => {
                // Draws the cover art, then shades it toward the background colour so the text
                // below blends in.
                StudioDesign.Cover(e.Graphics, StudioDesign.Art(image), panel.ClientRectangle, .55f);
                StudioDesign.Shade(e.Graphics, panel.ClientRectangle, Color.Transparent, StudioDesign.Bg, 90);
            };
            dialog.Controls.Add(panel);
            At(panel, 0, 0, width, art);
        }
        var label = StudioDesign.Text(kind, 9, true);
        label.ForeColor = StudioDesign.Accent;
        var head = StudioDesign.Text(title, 24, true);
        var content = StudioDesign.Text(body, 11, false);
        content.TextAlign = ContentAlignment.TopLeft;
        // The detail line shows install state for downloads, a development notice for the two
        // expansions, and stays empty otherwise.
        var detail = StudioDesign.Text(action == "downloads" ? HubInstalledStatus() : action == "vigia" || action == "o-vigia" || action == "vilarem" ? "Em desenvolvimento   ·   Lançamento em breve" : "", 10, false);
        detail.ForeColor = StudioDesign.Muted;
        var primary = StudioDesign.Action(button, true);
        primary.DialogResult = DialogResult.OK;
        var close = StudioDesign.Action("Fechar", false);
        close.DialogResult = DialogResult.Cancel;
        Add(dialog, label, head, content, detail, primary, close);
        At(label, 24, art, width - 48, 18);
        At(head, 24, art + 20, width - 48, 41);
        At(content, 24, art + 74, width - 48, 60);
        At(detail, 24, art + 134, width - 48, 24);
        At(primary, 24, art + 168, 158, 38);
        At(close, 192, art + 168, 91, 38);
        dialog.AcceptButton = primary;
        dialog.CancelButton = close;
        // Only the downloads dialog polls, every 400 ms, and it updates labels only when the
        // status text has changed. The timer is disposed with the dialog when the method ends.
        if (action == "downloads") {
            refresh.Tick += (_, __) => {
                var next = HubDownloadStatus();
                if (content.Text == next) return;
                content.Text = next;
                detail.Text = HubInstalledStatus();
            };
            refresh.Start();
        }
        // Any result other than OK, including Escape through CancelButton, ends here. On OK,
        // settings reopens the account menu, or sign-in when signed out; news goes to page 1;
        // downloads opens route 0; and the expansions open the product page.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        if (action == "settings") HubShowAccount();
        else if (action == "news") Navigate(1);
        else if (action == "downloads") OpenRoute(0);
        else Navigate(ProductPage);
    }
}
