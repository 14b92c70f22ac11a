/*
 * Runs a modal window with two pages in which a buyer asks for a refund of a paid order. The first
 * page is a form with six reason cards, a comment box and send and cancel buttons; the second is a
 * success page. BeginPage builds each page, fills it with controls and hands FinishPage a layout
 * function. That function takes a width in logical 96-dpi units, places every control through
 * Place and Px, and returns the height it needs. LayoutPage runs it again whenever the scrolling
 * panel resizes. Submit checks the comment, sends it on a worker thread through
 * Store.RequestRefund, then shows either the success page or an in-place warning.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Eltavan.Studio
{
    // The buyer's own Pix refund request for a paid purchase: a reason and a
    // comment. The account, the product and the price come from the order
    // itself. Sent on its own thread and answered either with the reserved
    // request number or with the explanation of why the service turned it down.
    internal sealed class RefundRequestDialog : Form
    {
        /// <summary>
        /// The palette is shared with LauncherCheckout so both windows match; only the two warning
        /// tones below are defined here.
        /// </summary>
        static readonly Color Ground = LauncherCheckout.Ground;
        static readonly Color Raised = LauncherCheckout.Raised;
        static readonly Color InputFill = LauncherCheckout.InputFill;
        static readonly Color White = LauncherCheckout.White;
        static readonly Color Soft = LauncherCheckout.Soft;
        static readonly Color Muted = LauncherCheckout.Muted;
        static readonly Color Lime = LauncherCheckout.Lime;

        static readonly Color Warning = Color.FromArgb(255, 150, 132);
        static readonly Color WarningInk = Color.FromArgb(255, 224, 218);

        /// <summary>
        /// Used for the thousands separator in counts, so 2000 is shown as "2.000".
        /// </summary>
        static readonly CultureInfo Brazil = CultureInfo.GetCultureInfo("pt-BR");

        // The accepted length of the comment, in characters.
        internal const int MinimumDetails = 10;
        /// <summary>
        /// TextBox.MaxLength is set from this value, but Submit checks the counted length against
        /// both bounds again after Store.Paragraphs has normalised the text.
        /// </summary>
        internal const int MaximumDetails = 2000;

        // The complaint codes the server accepts, in the order shown, with
        // their plain-language names.
        internal static readonly string[] ReasonCodes =
        {
            "desempenho", "nao_esperado", "tecnico", "engano", "duplicada", "outro"
        };

        /// <summary>
        /// Parallel to ReasonCodes by index: ShowForm pairs ReasonCodes[i] with ReasonLabels[i] for
        /// each card, so both arrays must keep the same length and order.
        /// </summary>
        internal static readonly string[] ReasonLabels =
        {
            "Meu computador não roda bem o jogo (travamentos ou lentidão)",
            "O jogo não é o que eu esperava",
            "Problema técnico: o jogo não abre ou apresenta erro",
            "Comprei por engano",
            "Cobrança duplicada ou valor incorreto",
            "Outro motivo"
        };

        /// <summary>
        /// Shown both in the form's info panel and as the subtitle of the success page.
        /// </summary>
        const string Review =
            "Vamos analisar sua solicitação e responder em até 3 dias úteis no seu e-mail.";

        internal const string GuaranteeTitle = "Até 7 dias: reembolso garantido";
        internal const string Guarantee =
            "Nos 7 dias corridos após a confirmação do pagamento, vale o direito de arrependimento (CDC, art. 49): basta escolher um motivo e escrever uma frase curta. Depois desse prazo, analisamos cada caso.";

        internal const string SingleRequest =
            "Cada pedido aceita uma única solicitação. Depois dos 7 dias, explique com calma o que aconteceu.";

        /// <summary>
        /// Returned by Explain for a 404 whose code is not order_not_found.
        /// </summary>
        const string Unavailable =
            "A solicitação de reembolso está indisponível no momento. Tente novamente mais tarde ou fale com o suporte em loja.example/suporte/.";

        /// <summary>
        /// The account client used for the request, and the order it concerns; both are fixed for
        /// the dialog's lifetime.
        /// </summary>
        readonly Store store;
        readonly StoreOrder order;
        readonly Panel body;
        /// <summary>
        /// Recreated nowhere: BeginPage only clears its entries, and FormClosed disposes it.
        /// </summary>
        readonly ToolTip tips;
        /// <summary>
        /// The reason cards of the current form page, in display order; Step wraps around this list
        /// and Choose checks one of them.
        /// </summary>
        readonly List<ReasonCard> cards;

        /// <summary>
        /// The current page and its layout function. The function takes a logical width, positions
        /// the page's controls as a side effect and returns the logical height needed. It is null
        /// between BeginPage and FinishPage, which makes LayoutPage do nothing.
        /// </summary>
        LauncherCheckout.Surface page;
        Func<int, int> arrange;

        /// <summary>
        /// Device pixels per logical unit, e.g. 1.5 at 144 dpi; every coordinate in the layout
        /// functions is logical and goes through Px.
        /// </summary>
        float scale;
        /// <summary>
        /// Re-entry guard for LayoutPage, so a size event raised while controls are being placed
        /// does not start a nested layout.
        /// </summary>
        bool layingOut;
        /// <summary>
        /// True while a request is in flight; it blocks the reason cards, Submit and a user close
        /// of the window.
        /// </summary>
        bool sending;
        /// <summary>
        /// Set only when the service returned a request; ShowFor reports it as the result.
        /// </summary>
        bool submitted;
        /// <summary>
        /// Set when the caller's order list is stale: the order is locked or the session was
        /// rejected with 401.
        /// </summary>
        bool changed;
        /// <summary>
        /// Set when the service refused in a way another attempt cannot change; it keeps the send
        /// button disabled for the rest of the dialog.
        /// </summary>
        bool locked;

        /// <summary>
        /// Code of the checked card, or null until the user picks one; UpdateState and Submit both
        /// require it.
        /// </summary>
        string reason;

        /// <summary>
        /// These fields point at controls of the form page only. BeginPage resets them to null, so
        /// UpdateState and ShowProblem become no-ops once the success page replaces it.
        /// </summary>
        TextBox details;
        Label counter;
        Label problem;
        LauncherCheckout.Plate problemBox;
        LauncherCheckout.CheckoutButton send;
        LauncherCheckout.CheckoutButton cancel;

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        static extern int SetWindowTheme(IntPtr window, string application, string list);

        /// <summary>
        /// Private: callers go through ShowFor, which checks eligibility first.
        /// </summary>
        private RefundRequestDialog(Store client, StoreOrder selected)
        {
            store = client;
            order = selected;
            body = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            tips = new ToolTip();
            cards = new List<ReasonCard>();
            scale = 1f;

            Text = "Eltavan Studio · Solicitar reembolso";
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Ground;
            ForeColor = White;
            Font = StudioDesign.Face(10f);
            ShowInTaskbar = false;
            ShowIcon = false;
            MinimizeBox = false;
            MaximizeBox = false;

            // The scale comes from the horizontal dpi of this window's graphics context;
            // AutoScaleMode.None leaves all scaling to Px.
            using (Graphics graphics = CreateGraphics())
            {
                scale = graphics.DpiX / 96f;
            }

            // Set before ShowForm creates any LauncherCheckout controls below.
            LauncherCheckout.ui = scale;

            body.BackColor = Ground;
            Themed(body);
            Controls.Add(body);
            // Every resize of the panel, including the first one, reflows the current page at its
            // new width.
            body.SizeChanged += delegate { LayoutPage(); };

            // ShowForm must run before FitWindow, which calls the layout function that FinishPage
            // stores in arrange.
            ShowForm();
            FitWindow();
            DarkFrame();
            // Called now if the handle already exists, and again whenever Windows creates a new
            // one.
            HandleCreated += delegate { DarkFrame(); };
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // Only a user close is refused while sending; this keeps the window, and the
                // controls Submit updates after its await, alive until the request has finished.
                if (sending && e.CloseReason == CloseReason.UserClosing)
                    e.Cancel = true;
            };
            FormClosed += delegate { tips.Dispose(); };
        }

        // Opens centred on the window the shopper is using.
        internal static bool ShowFor(IWin32Window owner, Store store, StoreOrder order)
        {
            // Overload for callers that have no use for the refresh flag.
            bool changed;
            return ShowFor(owner, store, order, out changed);
        }

        // The flag also reports a request the seller already has on record,
        // which the caller answers with a fresh list instead of pretending a
        // submit finished. It stays false for anyone who simply left the form.
        internal static bool ShowFor(IWin32Window owner, Store store, StoreOrder order,
            out bool refresh)
        {
            // A null order is not an error here; Eligible rejects it and the method returns false
            // without opening a window.
            if (store == null)
                throw new ArgumentNullException("store");

            refresh = false;
            if (!Eligible(order))
                return false;

            using (RefundRequestDialog dialog = new RefundRequestDialog(store, order))
            {
                dialog.ShowDialog(owner);
                // True after a successful submit, and also after a refusal that locked the order
                // or a 401, so the caller reloads its list in those cases.
                refresh = dialog.submitted || dialog.changed;
                return dialog.submitted;
            }
        }

        // True only for a purchase the shopper may still ask back: it is this
        // product, it is paid and no refund exists for it. The server repeats
        // all of this and stays authoritative.
        internal static bool Eligible(StoreOrder order)
        {
            // Each check short-circuits, so a null order or id never reaches the field
            // comparisons. A refund status of any value, even an unrecognised one, makes the order
            // ineligible.
            return order != null &&
                !string.IsNullOrEmpty(order.Id) &&
                order.Product == "hospzu" &&
                order.Status == "paid" &&
                order.RefundStatus == null;
        }

        // The state of a request that already exists, for the order list.
        internal static string StateText(StoreOrder order)
        {
            // Null means "show no refund state", which covers a null order and an order without
            // any request.
            if (order == null || order.RefundStatus == null)
                return null;

            switch (order.RefundStatus)
            {
                case "pending":
                    return "Reembolso em análise";
                case "refunded":
                    return "Reembolsado";
                case "denied":
                    return "Reembolso recusado";
                default:
                    // Any status other than the three known ones still reads as a recorded request
                    // rather than being hidden.
                    return "Solicitação de reembolso registrada";
            }
        }

        /// <summary>
        /// Explanatory line for the order list. It checks in order: an existing request, then
        /// whether the order can be refunded now, then a payment still pending, and otherwise it
        /// explains the order cannot be refunded. For example, a paid order with status "denied"
        /// gets the denied text even though Eligible would reject it.
        /// </summary>
        internal static string StateDetail(StoreOrder order)
        {
            // A null order gets an empty string here, whereas StateText returns null.
            if (order == null)
                return "";

            if (order.RefundStatus != null)
            {
                switch (order.RefundStatus)
                {
                    case "pending":
                        return "Vamos responder em até 3 dias úteis no seu e-mail.";
                    case "refunded":
                        return "O valor foi devolvido via Pix para a conta usada no pagamento.";
                    case "denied":
                        return "Enviamos o motivo para o seu e-mail. Dúvidas? Fale com o suporte em loja.example/suporte/.";
                    default:
                        return "Acompanhe a resposta no seu e-mail.";
                }
            }

            if (Eligible(order))
                return "Desistiu da compra ou teve um problema? Você pode solicitar o reembolso.";

            if (order.Status == "pending")
                return "O reembolso pode ser solicitado depois que o pagamento for confirmado.";

            return "Este pedido não pode receber uma solicitação de reembolso.";
        }

        /// <summary>
        /// Sizes the window to the page laid out at its preferred 940 logical width, never larger
        /// than the working area of the screen under the mouse cursor.
        /// </summary>
        void FitWindow()
        {
            Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
            // The difference between window and client size is the frame, so MinimumSize, a
            // whole-window size, adds it back to the logical 460 × 420 minimum client area.
            int frameW = Size.Width - ClientSize.Width;
            int frameH = Size.Height - ClientSize.Height;
            // Asks the current layout for its height at 940 logical units; at scale 1.5 the client
            // area would then be 1410 px wide unless the screen is narrower.
            int wanted = arrange(940);
            MinimumSize = new Size(Math.Min(Px(460) + frameW, work.Width),
                                   Math.Min(Px(420) + frameH, work.Height));
            ClientSize = new Size(Math.Min(Px(940), work.Width - frameW),
                                  Math.Min(Px(wanted), work.Height - frameH));
        }

        // Every height is predicted at the width the panel will really have
        // before anything is placed.
        void LayoutPage()
        {
            // Skips work before the page exists, while arrange is cleared between BeginPage and
            // FinishPage, and when the panel has no width yet.
            if (layingOut || arrange == null || page == null || body.ClientSize.Width < 1)
                return;

            layingOut = true;
            try
            {
                int width = body.Width;
                // Converts the panel's pixel width to logical units, with 300 as the narrowest
                // layout; at scale 1.5 a 1410 px panel gives w = 940.
                int w = Math.Max(300, (int)(width / scale));
                int need = arrange(w);

                // A page taller than the window makes room for the scroll bar
                // and reflows once at the narrower measure; a page shorter than
                // the visible area is stretched to fill it.
                if (Px(need) > body.ClientSize.Height)
                {
                    // At the same 1410 px with a 17 px scroll bar, the second pass uses (1410 −
                    // 17) / 1.5 = 928 logical units. Only this one extra pass runs, and its result
                    // is kept.
                    w = Math.Max(300, (int)((width - SystemInformation.VerticalScrollBarWidth) / scale));
                    need = arrange(w);
                }

                // The page is never shorter than the visible area, so the hero background of a
                // short page still fills the window.
                page.Size = new Size(Px(w), Math.Max(body.ClientSize.Height, Px(need)));
            }
            finally
            {
                layingOut = false;
            }
        }

        // One surface per page: nothing of the previous one can keep a stale
        // size or state.
        void BeginPage(bool hero)
        {
            // Cleared first so no size event fires the previous page's layout function against
            // controls that are about to be disposed.
            arrange = null;
            // Accept and cancel buttons belong to the old page; ShowForm and ShowSuccess set their
            // own.
            AcceptButton = null;
            CancelButton = null;
            tips.RemoveAll();
            // Emptied so Step, Choose and SetSending never see cards of a disposed page.
            cards.Clear();
            details = null;
            counter = null;
            problem = null;
            problemBox = null;
            send = null;
            cancel = null;

            if (page != null)
            {
                body.Controls.Remove(page);
                // Disposing the old surface also disposes every control on it.
                page.Dispose();
            }

            // Each page opens at its top, regardless of where the last one was
            // scrolled.
            body.AutoScrollPosition = Point.Empty;

            page = new LauncherCheckout.Surface(hero);
            page.Margin = Padding.Empty;
            body.Controls.Add(page);
        }

        void FinishPage(Func<int, int> layout)
        {
            arrange = layout;
            LayoutPage();
        }

        /// <summary>
        /// Turns a Unix time in seconds into "Comprado em dd/MM/yyyy" in the machine's local time
        /// zone. Zero, negative values and anything above 253402300799 fall back to the plain
        /// "Pedido pago" label.
        /// </summary>
        static string Purchased(long created)
        {
            if (created <= 0 || created > 253402300799L)
                return "Pedido pago";

            DateTime local = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                .AddSeconds(created).ToLocalTime();
            // Uses an invariant culture with a fixed pattern, so the date reads day/month/year on
            // any system culture.
            return "Comprado em " + local.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        // Which product it is and what it cost, then the checkable reasons
        // and a place to say what happened. The button stays off until there is
        // a reason and enough words to follow up on.
        void ShowForm()
        {
            BeginPage(false);
            Text = "Eltavan Studio · Solicitar reembolso";

            LauncherCheckout.Plate tile = LauncherCheckout.PlateIn(page, LauncherCheckout.Plate.Look.Inset);
            LauncherCheckout.Glyph mark = LauncherCheckout.GlyphIn(tile, "refund", Lime);
            Label title = LauncherCheckout.LabelIn(page, "Solicitar reembolso", 22f, true);
            Label subtitle = LauncherCheckout.LabelIn(page, "Escolha o motivo e conte o que aconteceu.", 11f, false, Soft, ContentAlignment.TopLeft);

            LauncherCheckout.Plate summary = LauncherCheckout.PlateIn(page, LauncherCheckout.Plate.Look.Glass);
            LauncherCheckout.Poster poster = new LauncherCheckout.Poster(false);
            summary.Controls.Add(poster);
            Label name = LauncherCheckout.LabelIn(summary, "HOSPZU", 14f, true);
            // An empty or missing price shows a dash instead of a blank cell.
            Label price = LauncherCheckout.LabelIn(summary,
                string.IsNullOrEmpty(order.Price) ? "—" : order.Price, 15f, true, Lime,
                ContentAlignment.MiddleRight);
            Label bought = LauncherCheckout.LabelIn(summary, "Jogo Base  ·  " + Purchased(order.Created), 10f, false, Soft);
            Label idCaption = LauncherCheckout.LabelIn(summary, "Pedido", 9.5f, false, Muted);
            Label idText = LauncherCheckout.LabelIn(summary, order.Id, 9f, false, Soft);
            idText.Font = StudioDesign.Face(9f, false, "Consolas");
            idText.AccessibleName = "ID do pedido";

            LauncherCheckout.Glyph reasonIcon = LauncherCheckout.GlyphIn(page, "list", White);
            Label reasonTitle = LauncherCheckout.LabelIn(page, "Motivo da solicitação", 13f, true);
            for (int index = 0; index < ReasonCodes.Length; index++)
            {
                // Each card gets Choose for activation and Step for arrow-key movement, so all
                // selection logic stays in this dialog.
                ReasonCard card = new ReasonCard(ReasonCodes[index], ReasonLabels[index],
                    Choose, Step);
                // Roving tab stop: only one card is reachable with Tab, the first until Choose
                // moves it to the checked card.
                card.TabStop = index == 0;
                page.Controls.Add(card);
                cards.Add(card);
            }

            LauncherCheckout.Plate rights = LauncherCheckout.PlateIn(page, LauncherCheckout.Plate.Look.Accent);
            LauncherCheckout.Glyph rightsIcon = LauncherCheckout.GlyphIn(rights, "shieldcheck", Lime);
            Label rightsTitle = LauncherCheckout.LabelIn(rights, GuaranteeTitle, 11.5f, true, White, ContentAlignment.TopLeft);
            Label rightsText = LauncherCheckout.LabelIn(rights, Guarantee, 10f, false, Soft, ContentAlignment.TopLeft);
            LinkLabel policy = LauncherCheckout.LinkIn(rights, "Política de reembolso", 10f, Lime,
                ContentAlignment.MiddleLeft,
                new string[] { "Política de reembolso", "https://loja.example/termos/#reembolso" });

            LauncherCheckout.Glyph detailIcon = LauncherCheckout.GlyphIn(page, "pencil", White);
            Label detailTitle = LauncherCheckout.LabelIn(page, "Conte o que aconteceu", 13f, true);
            Label hint = LauncherCheckout.LabelIn(page, "Cada pedido aceita uma única solicitação. Depois dos 7 dias, explique com calma o que aconteceu. Se aparecer uma mensagem de erro, copie o texto aqui.", 9.5f, false, Soft, ContentAlignment.TopLeft);
            LauncherCheckout.Plate detailsBox = LauncherCheckout.PlateIn(page, LauncherCheckout.Plate.Look.Input);
            TextBox input = new TextBox();
            details = input;
            input.Multiline = true;
            // Enter inserts a line break in the comment instead of clicking a default button;
            // AcceptButton is not set on this page anyway.
            input.AcceptsReturn = true;
            input.AcceptsTab = false;
            input.WordWrap = true;
            input.ScrollBars = ScrollBars.Vertical;
            input.BorderStyle = BorderStyle.None;
            input.BackColor = InputFill;
            input.ForeColor = White;
            input.Font = StudioDesign.Face(10.5f);
            input.MaxLength = MaximumDetails;
            input.AccessibleName = "Conte o que aconteceu";
            input.AccessibleDescription = "Obrigatório: de " + MinimumDetails + " a " + MaximumDetails.ToString("N0", Brazil) + " caracteres. Cada pedido aceita uma única solicitação. Depois dos 7 dias, explique com calma o que aconteceu. Nos 7 dias após a confirmação do pagamento, uma frase curta basta.";
            Themed(input);
            detailsBox.Controls.Add(input);
            input.Enter += delegate { detailsBox.Lit = true; };
            input.Leave += delegate { detailsBox.Lit = false; };
            // Every keystroke refreshes the counter and whether sending is possible.
            input.TextChanged += delegate { UpdateState(); };

            // Clicks on the frame off the text land keyboard focus on the box
            // itself rather than dropping back to the window.
            detailsBox.Cursor = Cursors.IBeam;
            detailsBox.Click += delegate { input.Focus(); };

            Label minimum = LauncherCheckout.LabelIn(page, "Mínimo de " + MinimumDetails + " caracteres", 9.5f, false, Muted);
            counter = LauncherCheckout.LabelIn(page, "", 9.5f, false, Muted, ContentAlignment.MiddleRight);

            LauncherCheckout.Plate info = LauncherCheckout.PlateIn(page, LauncherCheckout.Plate.Look.Glass);
            LauncherCheckout.Glyph infoIcon = LauncherCheckout.GlyphIn(info, "mailcheck", Lime);
            Label infoText = LauncherCheckout.LabelIn(info, Review + " Enquanto isso, o HOSPZU continua disponível na sua biblioteca.", 10f, false, Soft, ContentAlignment.TopLeft);

            problemBox = LauncherCheckout.PlateIn(page, LauncherCheckout.Plate.Look.Alert);
            // Hidden until ShowProblem has text; while hidden, the layout function gives it no
            // room.
            problemBox.Visible = false;
            problemBox.AccessibleRole = AccessibleRole.Alert;
            problemBox.AccessibleName = "Aviso";
            LauncherCheckout.Glyph problemIcon = LauncherCheckout.GlyphIn(problemBox, "alert", Warning);
            problem = LauncherCheckout.LabelIn(problemBox, "", 10f, false, WarningInk);
            // These locals are what the layout closure captures, so it keeps positioning this
            // page's controls after BeginPage has cleared the fields.
            LauncherCheckout.Plate alert = problemBox;
            Label message = problem;

            cancel = LauncherCheckout.CheckoutAction("Cancelar", LauncherCheckout.CheckoutButton.Kind.Secondary);
            cancel.DialogResult = DialogResult.Cancel;

            send = LauncherCheckout.CheckoutAction("Enviar solicitação", LauncherCheckout.CheckoutButton.Kind.Primary, "send");
            // The handler awaits Submit, so the UI thread stays free while the request is sent.
            send.Click += async delegate { await Submit(); };
            page.Controls.Add(cancel);
            page.Controls.Add(send);
            // Esc clicks Cancel, which closes the dialog with DialogResult.Cancel.
            CancelButton = cancel;
            LauncherCheckout.CheckoutButton primary = send;
            LauncherCheckout.CheckoutButton secondary = cancel;

            // Sets the counter text and disables the send button before the first layout, since no
            // reason is chosen yet.
            UpdateState();

            FinishPage(delegate(int w)
            {
                // Wide windows get a 32 unit margin, narrow ones 20. From 860 logical units up the
                // reasons and the comment sit in two columns; below that they stack.
                int margin = w >= 720 ? 32 : 20;
                int contentWidth = w - (margin * 2);
                int gap = 24;
                bool sideBySide = w >= 860;
                // At w = 940: margin 32, contentWidth 876, reasonsWidth (876 − 24) × 0.52 = 443,
                // detailsWidth 876 − 443 − 24 = 409.
                int reasonsWidth = sideBySide ? (int)((contentWidth - gap) * 0.52) : contentWidth;
                int detailsWidth = sideBySide
                    ? contentWidth - reasonsWidth - gap
                    : contentWidth;
                // The stacked layout puts the reason cards in two columns when there is room; at w
                // = 700 contentWidth is 660, so each card is (660 − 12) / 2 = 324 wide.
                int columns = !sideBySide && contentWidth >= 600 ? 2 : 1;
                int itemWidth = (reasonsWidth - ((columns - 1) * 12)) / columns;
                int index;
                // The poster takes a quarter of the summary width, at most 100. At reasonsWidth
                // 443 the name starts at 128, the text column is 443 − 128 − 16 = 299 wide and the
                // price takes min(140, 149) = 140 of it.
                int product = Math.Min(100, reasonsWidth / 4);
                int summaryNameLeft = 12 + product + 16;
                int summaryNameWidth = Math.Max(10, reasonsWidth - summaryNameLeft - 16);
                int priceWidth = Math.Min(140, summaryNameWidth / 2);
                int pageHeight;

                page.ArtHeight = Px(260);

                Place(tile, margin, 22, 48, 48);
                Place(mark, 11, 11, 26, 26);
                Place(title, margin + 64, 16, contentWidth - 64, 40);
                int subtitleHeight = Tall(subtitle, contentWidth - 66);
                Place(subtitle, margin + 66, 56, contentWidth - 66, subtitleHeight);

                // Reasons start 22 below the title block, whose bottom is at least 80: a 26-unit
                // subtitle ends at 82, so the summary starts at 104.
                int reasons = Math.Max(80, 56 + subtitleHeight) + 22;
                // Kept as the top of the comment column when the two columns sit side by side.
                int top = reasons;

                Place(summary, margin, reasons, reasonsWidth, 128);
                Place(poster, 12, 12, product, 104);
                Place(name, summaryNameLeft, 12, summaryNameWidth - priceWidth, 28);
                Place(price, reasonsWidth - 16 - priceWidth, 11, priceWidth, 30);
                Place(bought, summaryNameLeft, 42, summaryNameWidth, 22);
                Place(idCaption, summaryNameLeft, 68, summaryNameWidth, 20);
                Place(idText, summaryNameLeft, 88, summaryNameWidth, 22);

                // Skips the 128-unit summary plus a 24-unit gap.
                reasons += 152;

                Place(reasonIcon, margin, reasons + 3, 24, 24);
                Place(reasonTitle, margin + 34, reasons - 1, reasonsWidth - 34, 30);

                reasons += 38;

                // Walks the cards one row at a time; every card in a row gets the tallest card's
                // height, so neighbours line up.
                for (index = 0; index < cards.Count; )
                {
                    int rowHeight = 0;
                    int column;
                    int last;

                    for (column = 0; column < columns && index + column < cards.Count; column++)
                    {
                        // Need measures each card's wrapped text at the real item width, so long
                        // labels grow their row rather than being clipped.
                        rowHeight = Math.Max(rowHeight, cards[index + column].Need(itemWidth));
                    }

                    for (last = 0; last < columns && index + last < cards.Count; last++)
                    {
                        Place(cards[index + last], margin + (last * (itemWidth + 12)), reasons, itemWidth, rowHeight);
                    }

                    reasons += rowHeight + 8;
                    // Steps a whole row; with two columns and six cards this places rows at
                    // indexes 0, 2 and 4.
                    index += columns;
                }

                // Removes the 8-unit gap added after the last row.
                int reasonsBottom = reasons - 8;

                int detailsBase = sideBySide ? margin + reasonsWidth + gap : margin;
                int detailsTop = sideBySide ? top : reasonsBottom + 28;
                int policyWidth = detailsWidth - 78;
                int rightsTitleHeight = Tall(rightsTitle, policyWidth);
                int rightsTextHeight = Tall(rightsText, policyWidth);
                // The rights panel is a 14-unit top pad, title, 2, text, 2, a 24-unit link row and
                // a 12-unit bottom pad.
                int rightsHeight = 14 + rightsTitleHeight + 2 + rightsTextHeight + 2 + 24 + 12;

                Place(rights, detailsBase, detailsTop, detailsWidth, rightsHeight);
                Place(rightsIcon, 18, 16, 30, 30);
                Place(rightsTitle, 62, 14, detailsWidth - 78, rightsTitleHeight);
                Place(rightsText, 62, 14 + rightsTitleHeight + 2, detailsWidth - 78, rightsTextHeight);
                Place(policy, 62, 14 + rightsTitleHeight + 2 + rightsTextHeight + 2, detailsWidth - 78, 24);

                detailsTop += rightsHeight + 24;

                Place(detailIcon, detailsBase, detailsTop + 3, 24, 24);
                Place(detailTitle, detailsBase + 34, detailsTop - 1, detailsWidth - 34, 30);

                detailsTop += 36;

                int hintHeight = Tall(hint, detailsWidth);
                Place(hint, detailsBase, detailsTop, detailsWidth, hintHeight);
                detailsTop += hintHeight + 8;

                int inputWidth = detailsWidth;
                int infoTextHeight = Tall(infoText, detailsWidth - 78);
                int infoHeight = Math.Max(58, 14 + infoTextHeight + 12);
                // The alert reserves space only while visible, and is at least 50 tall.
                int alertHeight = alert.Visible ? Math.Max(50, Tall(message, detailsWidth - 68) + 22) : 0;

                // Everything under the comment box: 8 + 38 for the counter row, the info panel and
                // 16, the alert and 12 when shown, and the 52-unit buttons.
                int detailsHeight = 46 + infoHeight + 16 + (alertHeight > 0 ? alertHeight + 12 : 0) + 52;
                // Side by side, the comment box stretches so the column ends level with the last
                // reason card, but never below 112 units; stacked, it is a fixed 160.
                int bodyHeight = sideBySide
                    ? Math.Max(112, reasonsBottom - detailsTop - detailsHeight)
                    : 160;

                Place(detailsBox, detailsBase, detailsTop, detailsWidth, bodyHeight);
                Place(input, 14, 10, detailsWidth - 20, bodyHeight - 20);
                detailsTop += bodyHeight + 8;
                Place(minimum, detailsBase + 2, detailsTop, inputWidth / 2, 22);
                // The counter takes the right half and the minimum note the left, so both stay on
                // one line.
                Place(counter, detailsBase + inputWidth / 2, detailsTop, inputWidth - inputWidth / 2 - 2, 22);
                detailsTop += 38;
                Place(info, detailsBase, detailsTop, detailsWidth, infoHeight);
                Place(infoIcon, 18, 14, 30, 30);
                Place(infoText, 62, 14, detailsWidth - 78, infoTextHeight);
                detailsTop += infoHeight + 16;

                if (alertHeight > 0)
                {
                    Place(alert, detailsBase, detailsTop, detailsWidth, alertHeight);
                    Place(problemIcon, 18, (alertHeight - 24) / 2, 24, 24);
                    Place(message, 54, 11, detailsWidth - 68, alertHeight - 22);
                    detailsTop += alertHeight + 12;
                }

                // At detailsWidth 409, (409 − 12) × 3 / 5 = 238 is capped to 230 for Send, and
                // Cancel gets min(150, 167) = 150.
                int actionWidth = Math.Min(230, (detailsWidth - 12) * 3 / 5);
                int secondaryWidth = Math.Min(150, detailsWidth - 12 - actionWidth);

                Place(primary, detailsBase + detailsWidth - actionWidth, detailsTop, actionWidth, 52);
                Place(secondary, detailsBase + detailsWidth - actionWidth - 12 - secondaryWidth, detailsTop, secondaryWidth, 52);
                detailsTop += 52;

                pageHeight = Math.Max(reasonsBottom, detailsTop);
                // Adds a 28-unit bottom padding below whichever column ends lower.
                return pageHeight + 28;
            });
        }

        /// <summary>
        /// Checks the chosen card and unchecks the rest, and moves the single tab stop to the
        /// choice.
        /// </summary>
        void Choose(ReasonCard chosen)
        {
            // Cards are disabled while sending, but a programmatic or keyboard path could still
            // call this; the flag keeps the chosen reason fixed for the request in flight.
            if (sending)
                return;

            reason = chosen.Code;
            foreach (ReasonCard card in cards)
            {
                card.Checked = card == chosen;
                card.TabStop = card == chosen;
            }
            UpdateState();
        }

        // Arrow keys follow the WAI-ARIA pattern for a set of radio buttons:
        // they move focus and make the new value current.
        void Step(ReasonCard from, int delta)
        {
            int index = cards.IndexOf(from);
            if (index < 0 || sending)
                return;

            // Wraps at both ends: with six cards, −1 from index 0 gives (0 − 1 + 6) % 6 = 5, and
            // +1 from 5 gives 0.
            ReasonCard next = cards[(index + delta + cards.Count) % cards.Count];
            next.Focus();
            Choose(next);
        }

        void UpdateState()
        {
            if (details == null || send == null)
                return;

            // Counts the same normalised text Submit sends, so the counter, the button and the
            // final check agree.
            int used = Store.Characters(Store.Paragraphs(details.Text));
            counter.Text = used.ToString("N0", Brazil) + " / " + MaximumDetails.ToString("N0", Brazil);
            counter.ForeColor = used >= MinimumDetails ? Lime : Muted;
            // Send needs no request in flight, no lock, a reason and a length within 10 to 2000.
            send.Enabled = !sending && !locked && reason != null &&
                used >= MinimumDetails && used <= MaximumDetails;
        }

        /// <summary>
        /// Switches the form into or out of the sending state: wait cursor, button caption, Cancel
        /// off, comment read-only and cards disabled. UpdateState then recomputes the send button
        /// from the new flag.
        /// </summary>
        void SetSending(bool on)
        {
            sending = on;
            UseWaitCursor = on;
            if (send != null)
                send.Text = on ? "Enviando…" : "Enviar solicitação";
            if (cancel != null)
                cancel.Enabled = !on;
            if (details != null)
                details.ReadOnly = on;
            foreach (ReasonCard card in cards)
                card.Enabled = !on;
            UpdateState();
        }

        // The warning shows and hides on layout, and a freshly shown alert is
        // announced, so the wording reaches a screen reader.
        void ShowProblem(string text)
        {
            if (problemBox == null)
                return;

            problem.Text = text ?? "";
            // An empty or null text hides the alert, and the layout that follows removes its
            // space.
            problemBox.Visible = problem.Text.Length > 0;
            // Layout runs before scrolling so the alert already has its final bounds when it is
            // scrolled into view.
            LayoutPage();

            if (!problemBox.Visible)
            {
                problemBox.AccessibleName = "Aviso";
                return;
            }

            body.ScrollControlIntoView(problemBox);
            problemBox.Announce(problem.Text);
        }

        /// <summary>
        /// Maps a service refusal to the text shown. A 404 other than order_not_found becomes the
        /// generic unavailable note; a 409 without a code becomes a hint to refresh the list;
        /// everything else keeps the service's own message.
        /// </summary>
        static string Explain(StoreError e)
        {
            if (e.Status == 404 && e.Code != "order_not_found")
                return Unavailable;

            if (e.Status == 409 && e.Code == null)
                return "Este pedido não pode receber uma solicitação de reembolso. Atualize Meus pedidos e tente novamente.";

            return e.Message;
        }

        async Task Submit()
        {
            // Repeats the button's conditions, because the click handler can still be reached when
            // they no longer hold.
            if (sending || locked || reason == null || details == null)
                return;

            // The text, reason and id are read on the UI thread, before Task.Run, since the worker
            // must not touch controls.
            string text = Store.Paragraphs(details.Text);
            string chosen = reason;
            string id = order.Id;
            int used = Store.Characters(text);

            // MaxLength limits raw input only; this checks the normalised count, which is what the
            // service receives.
            if (used < MinimumDetails || used > MaximumDetails)
            {
                ShowProblem("Explique o motivo com " + MinimumDetails + " a " +
                    MaximumDetails.ToString("N0", Brazil) + " caracteres.");
                return;
            }

            SetSending(true);
            // Clears a warning from an earlier attempt before the new request starts.
            ShowProblem(null);

            Dictionary<string, object> request = null;
            string error = null;

            try
            {
                request = await Task.Run(delegate
                {
                    return store.RequestRefund(id, chosen, text);
                });
            }
            catch (StoreError refused)
            {
                // Explain picks the wording; the code and status below decide whether the order
                // stays sendable.
                error = Explain(refused);
                // A request the service will not take twice, or an order it
                // knows no longer exists for this buyer, makes another attempt
                // pointless; the rest is retried as written.
                if (refused.Code == "refund_exists" || refused.Code == "not_refundable" ||
                    refused.Code == "order_not_found")
                    locked = true;

                // A 401 means the saved session is gone; the list has to be
                // asked for again.
                if (locked || refused.Status == 401)
                    changed = true;
            }
            catch (Exception)
            {
                // Any other exception, such as a network failure, leaves the form unlocked so the
                // user can try again.
                error = "Não foi possível enviar a solicitação. Confira a conexão e tente novamente.";
            }

            // After the await the window may already be disposed; nothing below may then touch it.
            if (IsDisposed)
                return;

            if (request != null)
            {
                submitted = true;
                // Flags are reset directly instead of through SetSending, because ShowSuccess
                // replaces the whole form page.
                sending = false;
                UseWaitCursor = false;
                string number = Store.Text(request, "id");
                // Only a number in the form "REE-" plus eight uppercase hex digits, such as
                // "REE-00A1B2C3", is shown. Anything else, including lowercase hex, passes null,
                // and the success page omits the number row.
                ShowSuccess(number != null && Regex.IsMatch(number, @"\AREE-[0-9A-F]{8}\z")
                    ? number : null);
                return;
            }

            // Re-enables the form before choosing focus, so send.Enabled reflects the outcome.
            SetSending(false);
            // A locked order keeps Send disabled, so focus goes to Cancel; otherwise it returns to
            // Send if the comment still qualifies.
            if (locked)
                cancel.Focus();
            else if (send.Enabled)
                send.Focus();
            ShowProblem(error);
        }

        // Accepted: a success note and the request number to keep, since
        // support asks for it.
        void ShowSuccess(string reference)
        {
            // The hero variant of the surface; BeginPage also clears the form page's fields, which
            // makes UpdateState and ShowProblem no-ops from here on.
            BeginPage(true);
            Text = "Eltavan Studio · Solicitação enviada";

            LauncherCheckout.SuccessMark mark = new LauncherCheckout.SuccessMark();
            mark.AccessibleName = "Solicitação enviada";
            page.Controls.Add(mark);
            LauncherCheckout.Heading heading = new LauncherCheckout.Heading(
                "Solicitação", White, "enviada", Lime, true);
            heading.Font = StudioDesign.Face(26f, true);
            page.Controls.Add(heading);
            Label subtitle = LauncherCheckout.LabelIn(page, Review, 12f, false, Soft, ContentAlignment.TopCenter);

            LauncherCheckout.Plate meta = LauncherCheckout.PlateIn(page, LauncherCheckout.Plate.Look.Solid);
            LauncherCheckout.Glyph receipt = null;
            Label idCaption = null;
            TextBox idField = null;
            LauncherCheckout.CheckoutButton idCopy = null;
            Panel divider = null;
            // The number row, its copy button and the divider exist only when a valid reference
            // was passed; otherwise these locals stay null and the layout skips them.
            if (reference != null)
            {
                receipt = LauncherCheckout.GlyphIn(meta, "receipt", White);
                idCaption = LauncherCheckout.LabelIn(meta, "Número da solicitação", 10f, false, Soft);
                idField = new TextBox();
                // A read-only text box rather than a label, so the number can be selected and
                // copied by hand.
                idField.ReadOnly = true;
                idField.AccessibleName = "Número da solicitação";
                idField.Text = reference;
                idField.BorderStyle = BorderStyle.None;
                idField.Font = StudioDesign.Face(12f, true, "Consolas");
                idField.ForeColor = White;
                idField.BackColor = Raised;
                idField.TabStop = true;
                meta.Controls.Add(idField);

                idCopy = LauncherCheckout.CheckoutAction("Copiar número da solicitação", LauncherCheckout.CheckoutButton.Kind.Icon, "copy");
                meta.Controls.Add(idCopy);
                tips.SetToolTip(idCopy, idCopy.AccessibleName);
                // Copies the locals for the click handler to capture.
                TextBox field = idField;
                LauncherCheckout.CheckoutButton copy = idCopy;
                idCopy.Click += delegate
                {
                    try
                    {
                        // Clipboard.SetText throws ExternalException when the clipboard cannot be
                        // opened; the handler then selects the number in the field instead.
                        Clipboard.SetText(reference);
                        copy.Confirm();
                    }
                    catch (ExternalException)
                    {
                        field.Focus();
                        field.SelectAll();
                    }
                };
                divider = LauncherCheckout.Rule(meta);
            }
            LauncherCheckout.Glyph cart = LauncherCheckout.GlyphIn(meta, "cart", White);
            Label orderCaption = LauncherCheckout.LabelIn(meta, "Pedido", 10f, false, Soft);
            Label orderText = LauncherCheckout.LabelIn(meta, order.Id, 10f, false, White);
            orderText.Font = StudioDesign.Face(10f, false, "Consolas");
            orderText.AccessibleName = "ID do pedido";

            LauncherCheckout.Plate note = LauncherCheckout.PlateIn(page, LauncherCheckout.Plate.Look.Accent);
            LauncherCheckout.Glyph noteIcon = LauncherCheckout.GlyphIn(note, "mailcheck", Lime);
            Label noteTitle = LauncherCheckout.LabelIn(note, "Confirmação por e-mail", 13f, true);
            Label noteText = LauncherCheckout.LabelIn(note, "Você vai receber a confirmação desta solicitação no seu e-mail. Enquanto analisamos, o HOSPZU continua disponível na sua biblioteca.", 10.5f, false, Soft, ContentAlignment.TopLeft);

            LauncherCheckout.CheckoutButton close = LauncherCheckout.CheckoutAction("Fechar", LauncherCheckout.CheckoutButton.Kind.Primary);
            close.DialogResult = DialogResult.OK;
            page.Controls.Add(close);
            // The only button is both accept and cancel, so Enter and Esc each click it and close
            // the dialog with OK.
            AcceptButton = close;
            CancelButton = close;

            FinishPage(delegate(int w)
            {
                int margin = w >= 720 ? 32 : 20;
                int contentWidth = w - (margin * 2);
                // The content card is at most 660 wide and centred: at w = 940, contentWidth 876
                // gives card 660 and left (940 − 660) / 2 = 140.
                int card = Math.Min(contentWidth, 660);
                int left = (w - card) / 2;
                bool sideBySide = false;
                int firstColumn = card;
                if (reference != null)
                {
                    // The number column is at least 42% of the card and wide enough for the
                    // field's natural width plus 138, or the caption's plus 130.
                    firstColumn = Math.Max((int)(card * 0.42),
                        Math.Max(Natural(idField) + 8 + 130, Natural(idCaption) + 4 + 126));
                    // The order id goes beside the number only if its natural width still fits
                    // after the number column; otherwise both rows span the card and stack.
                    sideBySide = firstColumn + 84 + Natural(orderText) + 4 <= card;
                    if (!sideBySide)
                        firstColumn = card;
                }
                page.ArtHeight = Px(320);
                int subtitleHeight = Tall(subtitle, card - 24);
                // One row needs 92 units; stacked rows need 172.
                int metaHeight = reference != null ? (sideBySide ? 92 : 172) : 92;
                int noteMessageHeight = Tall(noteText, card - 98);
                int noteHeight = Math.Max(88, 44 + noteMessageHeight + 14);
                // The mark and heading take 120 + 58 = 178; the sum is the height of everything
                // down to the Close button.
                int content = 178 + subtitleHeight + 24 + metaHeight + 16 + noteHeight + 28 + 52;
                // Centres the content vertically in the visible area, but never starts higher than
                // 20 units.
                int top = Math.Max(20, ((int)(body.ClientSize.Height / scale) - content) / 2);

                Place(mark, (w / 2) - 54, top, 108, 108);
                top += 120;
                Place(heading, margin, top, contentWidth, 52);
                top += 58;
                Place(subtitle, left + 12, top, card - 24, subtitleHeight);
                top += subtitleHeight + 24;
                Place(meta, left, top, card, metaHeight);

                int firstWidth = 0;
                int secondLeft = 0;
                int secondWidth = card;
                if (reference != null)
                {
                    // The field's height comes from its own preferred height at the current font,
                    // converted back to logical units.
                    int fieldHeight = (int)Math.Ceiling((double)idField.PreferredHeight / scale);
                    Place(receipt, 22, 30, 32, 32);
                    Place(idCaption, 68, 18, firstColumn - 68 - 58, 22);
                    Place(idField, 68, 46, firstColumn - 68 - 62, fieldHeight);
                    Place(idCopy, firstColumn - 52, 36, 36, 36);
                    if (sideBySide)
                    {
                        // Side by side, a vertical rule divides the columns and the order row
                        // moves right by firstColumn.
                        Place(divider, firstColumn, 22, 1, 48);
                        firstWidth = firstColumn;
                        secondWidth = card - firstColumn;
                    }
                    else
                    {
                        // Stacked, a horizontal rule runs under the number row and the order row
                        // moves down by 80, the value added to its y positions.
                        Place(divider, 22, 90, card - 44, 1);
                        secondLeft = 80;
                    }
                }
                Place(cart, firstWidth + 22, secondLeft + 30, 30, 30);
                Place(orderCaption, firstWidth + 68, secondLeft + 18, secondWidth - 84, 22);
                Place(orderText, firstWidth + 68, secondLeft + 44, secondWidth - 84, 26);
                top += metaHeight + 16;

                Place(note, left, top, card, noteHeight);
                Place(noteIcon, 24, (noteHeight - 46) / 2, 46, 46);
                Place(noteTitle, 90, 14, card - 106, 28);
                Place(noteText, 90, 44, card - 106, noteMessageHeight);
                top += noteHeight + 28;

                int closeWidth = Math.Min(260, contentWidth);
                Place(close, (w - closeWidth) / 2, top, closeWidth, 52);
                top += 52;

                // Adds a 24-unit bottom pad under the button.
                return top + 24;
            });

            // Focus moves to Close once it has its final bounds, so Enter or Space confirms
            // straight away.
            close.Focus();
        }

        /// <summary>
        /// Native controls repaint with the Explorer dark theme now if their handle exists, and
        /// again on every later handle creation. Systems without the library or entry point keep
        /// the default look, since those exceptions are swallowed.
        /// </summary>
        static void Themed(Control control)
        {
            // Native controls repaint with the Explorer dark theme once their
            // handle exists, and again whenever it is recreated.
            EventHandler handle = delegate
            {
                try
                {
                    SetWindowTheme(control.Handle, "DarkMode_Explorer", null);
                }
                catch (DllNotFoundException)
                {
                }
                catch (EntryPointNotFoundException)
                {
                }
            };

            if (control.IsHandleCreated)
                handle(control, EventArgs.Empty);

            control.HandleCreated += handle;
        }

        /// <summary>
        /// Asks the window manager for a dark title bar, first with attribute 20 and, if that call
        /// returns a nonzero result, with 19. A missing library or entry point is ignored.
        /// </summary>
        void DarkFrame()
        {
            if (!IsHandleCreated)
                return;

            try
            {
                int enabled = 1;
                if (DwmSetWindowAttribute(Handle, 20, ref enabled, sizeof(int)) != 0)
                    DwmSetWindowAttribute(Handle, 19, ref enabled, sizeof(int));
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        /// <summary>
        /// Logical units to pixels, rounded to nearest: at scale 1.25, Px(22) = round(27.5) = 28.
        /// </summary>
        int Px(int n)
        {
            return (int)Math.Round(n * scale);
        }

        void Place(Control c, int x, int y, int w, int h)
        {
            // Width and height are clamped to at least 1 logical unit, so a narrow layout that
            // computes a negative size never reaches SetBounds.
            c.SetBounds(Px(x), Px(y), Px(Math.Max(1, w)), Px(Math.Max(1, h)));
        }

        // Predicted at a final width, so a scroll measurement and the layout
        // that follows can never disagree by a line.
        int Tall(Control label, int width)
        {
            // Measures wrapped text at the pixel width the control will get. With NoPrefix, an
            // ampersand is drawn as itself rather than marking a mnemonic.
            Size size = TextRenderer.MeasureText(label.Text, label.Font,
                new Size(Math.Max(1, Px(width)), int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            // Converts back to logical units with 4 units of slack: 45 px at scale 1.5 gives
            // ceil(30) + 4 = 34.
            return (int)Math.Ceiling(size.Height / scale) + 4;
        }

        /// <summary>
        /// Single-line width of a control's text in logical units, rounded up; the success page
        /// uses it to decide whether its two rows fit side by side.
        /// </summary>
        int Natural(Control label)
        {
            Size size = TextRenderer.MeasureText(label.Text, label.Font, Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            return (int)Math.Ceiling(size.Width / scale);
        }
    }
}
