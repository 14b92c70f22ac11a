/*
 * A modal Windows Forms dialog that sells one game through Pix. It reads the store catalog, shows
 * a buyer form with an order summary, submits the checkout, and then shows either a Pix QR code
 * and copy-and-paste code or an embedded payment page. A four-second timer then polls the order or
 * the library until the purchase is confirmed, and a receipt page follows. Each page goes through
 * BeginPage, which throws away the previous scrollable surface, and FinishPage, which stores a
 * layout closure in logical units. LayoutCheckout reruns that closure on every resize and scales
 * it by the window DPI. The flags sending, checking and submitted, together with orderId and
 * offer, are shared by the async handlers and decide which actions stay enabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Eltavan.Studio {
	// Checkout com painel escuro dentro da janela grande e redimensionável: hero com a
	// fachada do hospital, formulário e resumo do pedido e, na etapa seguinte, o QR Code
	// do Pix. Todo o desenho é do controle (figuras vetoriais, GDI+) e a largura do
	// conteúdo é recalculada no Resize.
	internal sealed class LauncherCheckout : Form {
		/// <summary>
		/// Shared palette for the hand-painted controls below; the nested types read these directly
		/// instead of taking colors as parameters, so changing one value restyles every page.
		/// </summary>
		internal static readonly Color Ground = Color.FromArgb(10, 13, 13);
		internal static readonly Color Raised = Color.FromArgb(22, 26, 26);
		internal static readonly Color InputFill = Color.FromArgb(15, 19, 19);
		internal static readonly Color Line = Color.FromArgb(50, 57, 54);
		internal static readonly Color White = Color.FromArgb(246, 247, 242);
		internal static readonly Color Soft = Color.FromArgb(189, 197, 191);
		internal static readonly Color Muted = Color.FromArgb(128, 138, 132);
		internal static readonly Color Lime = Color.FromArgb(168, 229, 96);
		internal static readonly Color Leaf = Color.FromArgb(104, 176, 58);
		internal static readonly Color PixTeal = Color.FromArgb(50, 188, 173);

		/// <summary>
		/// A LinkLabel that claims Enter as an input key only while it holds at least one link. A
		/// focused link then receives Enter itself instead of the dialog's AcceptButton, while a
		/// plain label with no links leaves Enter to the form.
		/// </summary>
		private sealed class InlineLink : LinkLabel {
			protected override bool IsInputKey(Keys keyData) {
				return (keyData == Keys.Return && Links.Count > 0) || base.IsInputKey(keyData);
			}
		}
		/// <summary>
		/// Culture used for every user-visible date and money string, so decimals use a comma
		/// (39,90) and day/month order in formats such as dd/MM.
		/// </summary>
		private static readonly CultureInfo Brazil = CultureInfo.GetCultureInfo("pt-BR");
		/// <summary>
		/// Server timestamps arrive as whole seconds counted from this UTC instant; Brasilia and
		/// Deadline add them to it.
		/// </summary>
		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		// Os controles são desenhados à mão: a escala de DPI da janela é guardada aqui
		// para os desenhos e as medidas de texto dos controles aninhados.
		internal static float ui = 1f;

		/// <summary>
		/// Used only by DarkFrame, and wrapped there in catches so a system without this export
		/// keeps the default frame instead of failing.
		/// </summary>
		[DllImport("dwmapi.dll")]
		private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
		/// <summary>
		/// Used by Field to hand each text box its hint string; the string overload marshals the
		/// text as Unicode because of CharSet.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);

		/// <summary>
		/// Convenience overload for callers that do not care whether the receipt's library button
		/// was pressed; the flag is read into a throwaway local.
		/// </summary>
		internal static bool ShowFor(IWin32Window owner, Store store, bool resume = false) {
			bool unused;
			return ShowFor(owner, store, out unused, resume);
		}

		/// <summary>
		/// Runs the dialog modally and disposes it when it returns. open copies openLibrary, which
		/// is set only by the receipt's library button. The return value is submitted, which
		/// becomes true once the store accepted a checkout or reported the game as owned, even if
		/// the user closes the window before paying.
		/// </summary>
		internal static bool ShowFor(IWin32Window owner, Store store, out bool open, bool resume = false, string email = null) {
			using (LauncherCheckout dialog = new LauncherCheckout(store, resume, email)) {
				dialog.ShowDialog(owner);
				open = dialog.openLibrary;
				return dialog.submitted;
			}
		}

		/// <summary>
		/// Store client used for every network call; each call runs inside Task.Run so the UI
		/// thread stays free.
		/// </summary>
		private readonly Store store;
		private readonly Panel body;
		private readonly Label note;
		/// <summary>
		/// The single primary action button. It is created once and moved between pages, so
		/// ClearCheckoutPage detaches it before a page is disposed.
		/// </summary>
		private readonly Button action;
		/// <summary>
		/// Text boxes of the current buyer form, keyed by the field names sent as the customer
		/// object. The dictionary is cleared on each page change, so Field can Add the same keys
		/// again without a duplicate-key exception.
		/// </summary>
		private readonly Dictionary<string, TextBox> inputs = new Dictionary<string, TextBox>();
		/// <summary>
		/// Polling timer for CheckAccount; the interval is changed to 30 seconds while the window
		/// is minimized.
		/// </summary>
		private readonly Timer timer = new Timer { Interval = 4000 };
		/// <summary>
		/// Set once a checkout has been accepted or the game is already owned; FinishRequest keeps
		/// the action disabled from then on.
		/// </summary>
		private bool submitted;
		/// <summary>
		/// Guards CheckAccount against re-entry when a tick fires while the previous check is still
		/// awaiting the network.
		/// </summary>
		private bool checking;
		/// <summary>
		/// True while Submit is in flight; it blocks a second submit and stops the user from
		/// closing the window mid-request.
		/// </summary>
		private bool sending;
		private bool openLibrary;
		/// <summary>
		/// Order identifier; it is only assigned from values matching cs_ followed by 32 lowercase
		/// hex digits, and once set, responses with another id are rejected.
		/// </summary>
		private string orderId;
		private string priceText;
		private string accountEmail;
		private CatalogInfo offer;
		/// <summary>
		/// True when the Pix order exists but neither a QR image nor a copy code came back yet;
		/// CheckAccount then keeps asking and ShowPix renders the code when it appears.
		/// </summary>
		private bool awaitingCode;
		/// <summary>
		/// True when the checkout answered in Pix mode; CheckAccount then polls the pending order
		/// first instead of only the library.
		/// </summary>
		private bool nativePix;

		// Página atual: a área rolável é refeita do zero a cada troca de etapa.
		private Surface page;
		private Func<int, int> arrange;
		/// <summary>
		/// Device pixels per logical unit, taken from the window's DPI; Px and Natural convert
		/// through it.
		/// </summary>
		private float scale = 1f;
		/// <summary>
		/// Blocks re-entrant layout: resizing the page can change the scrollbars of body, which
		/// raises SizeChanged and would call LayoutCheckout again.
		/// </summary>
		private bool layingOut;
		/// <summary>
		/// Suppresses MaskCpf while it rewrites the CPF text, because setting Text raises
		/// TextChanged again.
		/// </summary>
		private bool masking;
		/// <summary>
		/// Order total formatted from the server's cents value; when present it wins over the
		/// catalog price on the Pix summary and the receipt.
		/// </summary>
		private string orderTotal;
		/// <summary>
		/// Animation tick of 40 ms: each tick turns the spinner and refreshes the countdown text.
		/// </summary>
		private readonly Timer motion = new Timer { Interval = 40 };
		private readonly ToolTip tips = new ToolTip();
		private Spinner spinner;
		private Label countdown;
		/// <summary>
		/// Pix expiry in UTC, compared with DateTime.UtcNow in Animate; null hides the countdown.
		/// </summary>
		private DateTime? deadline;
		/// <summary>
		/// Last whole second written to the countdown. The int.MinValue sentinel makes the first
		/// Animate call always write the text.
		/// </summary>
		private int shownSecond = int.MinValue;

		/// <summary>
		/// Builds the frame, the bottom note bar and the action button, then shows a loading page
		/// at once. The catalog is fetched later in the Shown handler, so the window appears before
		/// any network call.
		/// </summary>
		private LauncherCheckout(Store client, bool resume, string email) {
			body = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
			note = new Label { Dock = DockStyle.Bottom, Padding = new Padding(18, 0, 18, 0), TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
			action = CheckoutAction("Continuar com o Pix", true);
			store = client;
			accountEmail = email;
			Text = "HOSPZU · Pagamento por Pix";
			StartPosition = FormStartPosition.CenterParent;
			AutoScaleMode = AutoScaleMode.None;
			BackColor = StudioDesign.Bg;
			ForeColor = StudioDesign.Ink;
			Font = StudioDesign.Face(10f);
			ShowInTaskbar = false;
			MinimizeBox = false;
			Controls.Add(body);
			Controls.Add(note);
			ConfigureCheckoutWindow();
			ShowLoading(resume ? "Consultando o pedido…" : "Consultando a loja…");

			// Async lambdas on events are fire-and-forget; Submit and CheckAccount catch their own
			// errors and use the sending and checking flags to ignore overlapping calls.
			action.Click += async (sender, e) => await Submit(false);
			timer.Tick += async (sender, e) => await CheckAccount();
			// While minimized the poll runs every 30 seconds instead of 4; Animate also skips its
			// painting work in that state.
			Resize += (sender, e) => {
				timer.Interval = WindowState == FormWindowState.Minimized ? 30000 : 4000;
			};
			// The action stays disabled until the catalog has loaded and shows a live price. Every
			// await is followed by an IsDisposed check because the user may close the dialog while
			// the request is pending.
			Shown += async (sender, e) => {
				action.Enabled = false;
				try {
					offer = await Task.Run(() => store.Catalog());
					if (IsDisposed) return;
					priceText = offer.Price;
					if (resume) {
						// Retomada: consulta o pedido pendente em vez de criar outro.
						await Submit(true);
						return;
					}
					ShowBuyer();
					// A catalog that is not on sale, or whose price is zero or negative, still
					// shows the form but leaves the action disabled.
					if (!offer.OnSale || offer.PriceCents <= 0) {
						note.Text = "As vendas ainda não estão disponíveis.";
						return;
					}
					action.Enabled = true;
				} catch (StoreError error) {
					if (!IsDisposed) note.Text = error.Message;
				} catch (Exception) {
					if (!IsDisposed) note.Text = "Não foi possível consultar a loja. Tente novamente em instantes.";
				}
			};
			// A close by the user is refused while a checkout request runs, so the response cannot
			// arrive after the form is disposed; closes for other reasons still go through.
			FormClosing += (sender, e) => {
				if (sending && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
			};
			FormClosed += (sender, e) => {
				timer.Stop();
				timer.Dispose();
				// O botão de ação sobrevive às trocas de página fora de qualquer contêiner:
				// sem pai, ninguém mais o descarta.
				if (action.Parent == null) action.Dispose();
			};
		}

		/// <summary>
		/// Sends the checkout, or with resume reads the pending order, then routes the answer. An
		/// owned game goes to the receipt. A Pix answer goes to the QR page. Any other answer must
		/// be an embedded payment URL. A price_changed error reloads the catalog and rebuilds the
		/// form with the new total.
		/// </summary>
		private async Task Submit(bool resume) {
			Dictionary<string, string> customer;
			// Ignores a second click or a repeated Enter while a request is still running.
			if (sending) return;
			customer = new Dictionary<string, string>();
			// Ao retomar, o comprador já está definido no pedido da nuvem.
			if (!resume) {
				// Values are copied and trimmed on the UI thread before Task.Run, so the
				// background delegate never touches the text boxes.
				foreach (KeyValuePair<string, TextBox> field in inputs) customer[field.Key] = field.Value.Text.Trim();
			}
			// sending is set before the first await; FinishRequest clears it in every path except
			// the price refresh, which clears it in its own finally.
			sending = true;
			action.Enabled = false;
			note.Text = "Consultando seu pedido…";
			bool again = false;
			try {
				Dictionary<string, object> result = await Task.Run(delegate {
					if (resume) return store.Json("checkout/pending", null, null);
					// expected_amount_cents carries the price the buyer saw; a server that now
					// charges something else answers with the price_changed error handled below.
					return store.Json("checkout", new {
						product = "hospzu",
						billing_type = "PIX",
						pix_checkout = true,
						customer = customer,
						expected_amount_cents = offer.PriceCents
					}, null);
				});
				if (IsDisposed) return;
				// An order reported as owned skips payment entirely; FinishOwned either shows the
				// receipt or closes with OK when the answer cannot be matched to an order.
				if (Store.Flag(result, "owned")) {
					// O jogo já pertence à conta: não há o que pagar aqui.
					submitted = true;
					FinishOwned(result);
					return;
				}
				// Os dados digitados são apagados antes de exibir o pagamento.
				foreach (TextBox field in inputs.Values) field.Clear();
				// Clearing the page also detaches the action button and empties inputs, so nothing
				// from the form remains on screen behind the Pix page.
				ClearCheckoutPage();
				AcceptButton = null;
				submitted = true;
				note.Text = "Aguardando confirmação do Pix…";
				// O identificador só é aceito no formato esperado.
				string canonical = Store.Text(result, "order_id") ?? Store.Text(result, "id");
				if (canonical != null && Regex.IsMatch(canonical, @"\Acs_[0-9a-f]{32}\z")) {
					orderId = canonical;
				}
				// Native Pix mode renders the QR code here and starts polling. ShowPix throws
				// InvalidDataException on a mismatched answer, which lands in the generic catch
				// below.
				if (Store.Text(result, "mode") == "pix") {
					nativePix = true;
					ShowPix(result);
					timer.Start();
					return;
				}
				// Fallback for answers without native Pix: only an embedded payment page URL is
				// accepted.
				string checkoutUrl = Store.Text(result, "checkout_url");
				// The URL must be https on that exact host and path, with an id made of lowercase
				// hex groups of 8-4-4-4-12 characters. Anything else is treated as a failed
				// checkout.
				if (checkoutUrl == null || !Regex.IsMatch(checkoutUrl, @"\Ahttps://asaas\.com/checkoutSession/show\?id=[0-9a-f]{8}(?:-[0-9a-f]{4}){3}-[0-9a-f]{12}\z")) {
					throw new InvalidDataException("A loja não retornou um pagamento válido.");
				}
				// The callback passed to the embedded browser runs CheckAccount, so a payment
				// completed there is noticed without waiting for the next tick.
				await PaymentBrowser.Display(body, checkoutUrl, async delegate { if (IsDisposed) return; await CheckAccount(); });
				if (!IsDisposed) timer.Start();
			} catch (StoreError error) {
				if (IsDisposed) return;
				// The price refresh is only offered for a new checkout; when resuming, the pending
				// order already fixes the amount, so the error is just shown.
				if (!resume && error.Code == "price_changed") {
					// Preço vencido: descarta a consulta e mostra o preço novo para confirmar.
					again = true;
				} else {
					note.Text = error.Message;
				}
			} catch (Exception) {
				if (!IsDisposed) note.Text = "Não foi possível exibir o Pix. Confira o pedido nos detalhes de HOSPZU.";
			} finally {
				// When again is set, FinishRequest is postponed so sending stays true and the
				// action stays locked until the new price is on screen.
				if (!again) FinishRequest();
			}
			if (again) {
				try {
					// offer is replaced before the IsDisposed check, so even a closed dialog holds
					// the latest catalog; ShowBuyer then rebuilds the whole form around it.
					CatalogInfo updated = await Task.Run(() => store.Catalog());
					offer = updated;
					if (IsDisposed) return;
					priceText = offer.Price;
					ShowBuyer();
					note.Text = offer.OnSale && offer.PriceCents > 0
						? "O preço mudou. Confira o novo total antes de continuar."
						: "O jogo está indisponível para compra.";
				} catch {
					if (!IsDisposed) {
						offer = null;
						note.Text = "Não foi possível atualizar o preço. Reabra o checkout.";
					}
				} finally {
					FinishRequest();
				}
			}
		}

		/// <summary>
		/// Clears the sending flag and decides whether the action may be pressed again. It is
		/// enabled only before a checkout was accepted and while the offer is on sale with a
		/// positive price. For example, after an accepted Pix checkout submitted is true, so the
		/// button stays disabled.
		/// </summary>
		private void FinishRequest() {
			sending = false;
			if (IsDisposed || action.IsDisposed) return;
			action.Enabled = !submitted && offer != null && offer.OnSale && offer.PriceCents > 0;
		}

		// Só aceita um PNG quadrado, com dimensões plausíveis para um QR Code, antes de
		// decodificar a imagem que será desenhada.
		private static Bitmap PixImage(string encoded) {
			// Caps the base64 text before decoding, so an oversized field is rejected without
			// allocating its decoded bytes.
			const int maxEncodedCharacters = 250000;
			if (string.IsNullOrEmpty(encoded) || encoded.Length > maxEncodedCharacters) return null;
			byte[] bytes;
			try {
				// Malformed base64 yields null, and ShowPix treats a null image like a missing
				// one.
				bytes = Convert.FromBase64String(encoded);
			} catch (FormatException) {
				return null;
			}
			// Expected first sixteen bytes of the decoded data; any difference rejects the image
			// before GDI+ sees it.
			byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0x0D, (byte)'I', (byte)'H', (byte)'D', (byte)'R' };
			// The 29-byte floor is the 16-byte prefix plus 13 more bytes; it keeps the width and
			// height reads at offsets 16 and 20 inside the array.
			if (bytes.Length < 8 + 4 + 4 + 13) return null;
			for (int index = 0; index < signature.Length; index++) if (bytes[index] != signature[index]) return null;
			int width = ReadBigEndian32(bytes, 16);
			int height = ReadBigEndian32(bytes, 20);
			// Only square images from 21 to 2048 pixels per side pass; for example a 300 by 300
			// image is accepted and 300 by 299 is rejected.
			if (width < 21 || height != width || width > 2048) return null;
			try {
				// new Bitmap(decoded) draws a separate copy, so the returned bitmap stays usable
				// after the using blocks dispose the stream and the decoded image. Decoder errors
				// surface as ArgumentException or OutOfMemoryException and become null.
				using (MemoryStream stream = new MemoryStream(bytes, false)) using (Image decoded = Image.FromStream(stream, false, true)) return new Bitmap(decoded);
			} catch (ArgumentException) { return null; } catch (OutOfMemoryException) { return null; }
		}
		/// <summary>
		/// Reads four bytes most significant first; for example 00 00 01 2C gives 300.
		/// </summary>
		private static int ReadBigEndian32(byte[] bytes, int offset) {
			return (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
		}

		/// <summary>
		/// Checks that the answer is a pending Pix order from one of the two accepted providers,
		/// with a well-formed id that matches any id already known; otherwise it throws. It then
		/// shows the QR page, or a waiting page when neither the image nor the copy code is usable
		/// yet.
		/// </summary>
		private void ShowPix(Dictionary<string, object> result) {
			string id = Store.Text(result, "id");
			string provider = Store.Text(result, "provider");
			if (
				Store.Text(result, "mode") != "pix" ||
				Store.Text(result, "status") != "pending" ||
				((provider != "asaas" && provider != "mercadopago") || id == null || !Regex.IsMatch(id, @"\Acs_[0-9a-f]{32}\z")) ||
				(orderId != null && orderId != id)
			) {
				throw new InvalidDataException("O código recebido não corresponde ao pedido.");
			}
			// The id is stored before any rendering, so the following polls ask about this exact
			// order.
			orderId = id;
			string payload = Store.Text(result, "pix_code");
			// Um código copia e cola vazio, longo demais ou com caracteres de controle é descartado.
			if (string.IsNullOrWhiteSpace(payload) || payload.Length > 4096 || Regex.IsMatch(payload, @"[\p{Cc}\p{Cf}]")) {
				payload = null;
			}
			// A null image is allowed: the page then offers only the copy-and-paste code and its
			// steps mention pasting instead of scanning.
			Bitmap qr = PixImage(Store.Text(result, "qr_base64"));
			// Picks up the server total and e-mail before the page is built, because PixSummary
			// reads orderTotal when it is created.
			UpdateOrderPresentation(result);
			if (qr == null && payload == null) {
				// O provedor pode responder ao pedido antes de o código ficar pronto.
				// Aguardaremos o código nesse mesmo pedido em vez de exigir que o
				// usuário refaça a compra.
				awaitingCode = true;
				ShowLoading("Preparando seu Pix…");
				note.Text = "O provedor está preparando o código deste pedido.";
				return;
			}
			awaitingCode = false;
			// The simulation argument is false on this path, so the QR page shows the real-payment
			// texts.
			ShowPixPage(qr, payload, false, result);
		}

		/// <summary>
		/// Shows the receipt for a paid order that matches the known id. An answer that is not
		/// paid, has no valid id, or names another order closes the dialog with OK instead, leaving
		/// the caller to show the library state.
		/// </summary>
		private void FinishOwned(Dictionary<string, object> result) {
			string id = Store.Text(result, "order_id") ?? Store.Text(result, "id");
			if (
				Store.Text(result, "status") != "paid" ||
				id == null ||
				!Regex.IsMatch(id, @"\Acs_[0-9a-f]{32}\z") ||
				(orderId != null && orderId != id)
			) {
				DialogResult = DialogResult.OK;
				return;
			}
			// Polling stops before the receipt replaces the page, so a late tick cannot move the
			// user away from it.
			timer.Stop();
			orderId = id;
			UpdateOrderPresentation(result);
			ShowReceipt(result);
			note.Text = "";
		}

		/// <summary>
		/// One polling pass. For a native Pix order it first asks about the order itself, and a 409
		/// from that request falls through to the library. Otherwise it reads the library state,
		/// closes with OK when the game is available or coming, and hides the page for any state
		/// other than pending.
		/// </summary>
		private async Task CheckAccount() {
			if (checking || IsDisposed) return;
			checking = true;
			try {
				if (nativePix) {
					// Pedido de Pix: a situação vem do próprio pedido.
					try {
						// While awaitingCode is true the second argument is false; the answer is
						// then passed to ShowPix once the order is still pending.
						Dictionary<string, object> order = await Task.Run(delegate { return store.PendingPix(orderId, !awaitingCode, null); });
						if (IsDisposed) return;
						if (Store.Flag(order, "owned")) {
							FinishOwned(order);
							return;
						}
						// Only answers for the same id are acted on; an answer for another order
						// falls through to the library check below.
						if (Store.Text(order, "id") == orderId) {
							// Se o código ainda estava sendo preparado, esta conferência o mostra.
							if (Store.Text(order, "status") == "pending") { if (awaitingCode) ShowPix(order); }
							else {
								// Cancelado, expirado ou confirmado por outro caminho: não
								// adivinhamos o desfecho, apenas seguimos o que a nuvem diz.
								timer.Stop();
								body.Visible = false;
								note.Text = "O pedido foi atualizado. Consulte a situação em Meus pedidos.";
							}
							return;
						}
					} catch (StoreError error) {
						// Conflito: a conferência segue pela biblioteca.
						if (error.Status != 409) throw;
					}
				}
				LibraryState state = await Task.Run(delegate { return store.Library(); });
				if (IsDisposed) return;
				// Available and Coming both count as a finished purchase; closing with OK lets the
				// caller refresh the library.
				if (state == LibraryState.Available || state == LibraryState.Coming) {
					DialogResult = DialogResult.OK;
				} else if (state != LibraryState.Pending) {
					timer.Stop();
					body.Visible = false;
					note.Text = "O pedido foi atualizado. Feche esta janela para ver a situação do jogo.";
				}
			} catch (StoreError error) {
				if (!IsDisposed) note.Text = error.Message;
			} catch (Exception) {
				// Network and parsing failures only change the note; the timer keeps running, so
				// the next tick tries again.
				if (!IsDisposed) note.Text = "Aguardando conexão para conferir o pedido.";
			} finally {
				checking = false;
			}
		}

		/// <summary>
		/// Reads the DPI once, fits the window to the working area of the screen under the cursor,
		/// and wires the note bar, relayout and animation. At 144 dpi the scale is 1.5, so the
		/// preferred 1180 by 864 client area becomes 1770 by 1296 pixels, capped by the screen.
		/// </summary>
		private void ConfigureCheckoutWindow() {
			using (Graphics ruler = CreateGraphics()) scale = ruler.DpiX / 96f;
			// The static ui copies this window's scale for the nested controls, which have no
			// reference to the form.
			ui = scale;
			Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
			// The chrome is the difference between window size and client size; subtracting it
			// keeps the client area inside the working area.
			int horizontalChrome = Size.Width - ClientSize.Width;
			int verticalChrome = Size.Height - ClientSize.Height;
			MinimumSize = new Size(Math.Min(Px(440), work.Width), Math.Min(Px(420), work.Height));
			ClientSize = new Size(Math.Min(Px(1180), work.Width - horizontalChrome), Math.Min(Px(864), work.Height - verticalChrome));
			body.BackColor = Ground;
			note.BackColor = Color.FromArgb(17, 21, 20);
			note.ForeColor = Soft;
			note.Font = StudioDesign.Face(9.5f);
			note.Height = Px(36);
			note.Visible = false;
			// The note bar shows itself only while it has text, so assigning an empty string hides
			// it.
			note.TextChanged += delegate { note.Visible = note.Text.Length > 0; };
			// Any change of the scroll area's size reruns the current page's layout closure.
			body.SizeChanged += delegate { LayoutCheckout(); };
			motion.Tick += delegate { Animate(); };
			FormClosed += delegate { motion.Stop(); motion.Dispose(); tips.Dispose(); };
			DarkFrame();
			// The frame attribute belongs to the window handle, so it is applied again whenever a
			// new handle is created.
			HandleCreated += delegate { DarkFrame(); };
		}

		// A borda da janela nativa acompanha o tema do Windows: sem isto, sobre o topo
		// escuro aparece uma lâmina clara. O atributo decide apenas a cor da moldura;
		// o conteúdo continua desenhado pela própria aplicação.
		private void DarkFrame() {
			if (!IsHandleCreated) return;
			try {
				int enabled = 1;
				// Tries the first attribute id and, if the call returns a nonzero result, sets the
				// second id with the same value; the return of the second call is ignored.
				if (DwmSetWindowAttribute(Handle, 20, ref enabled, 4) != 0) {
					DwmSetWindowAttribute(Handle, 19, ref enabled, 4);
				}
			} catch (DllNotFoundException) {
			} catch (EntryPointNotFoundException) {
			}
		}

		/// <summary>
		/// Converts logical units to pixels with Math.Round, which rounds halves to even; at scale
		/// 1.25, 46 becomes 57.5 and rounds to 58.
		/// </summary>
		private int Px(int n) { return (int)Math.Round(n * scale); }
		/// <summary>
		/// Width and height are raised to at least 1 before scaling, so a closure that computes a
		/// zero or negative size still gives a valid bounds.
		/// </summary>
		private void Place(Control c, int x, int y, int w, int h) { c.SetBounds(Px(x), Px(y), Px(Math.Max(1, w)), Px(Math.Max(1, h))); }
		/// <summary>
		/// Inverse of Px for measured widths; the ceiling keeps the result from being one unit too
		/// narrow, for example 121 px at 1.5 gives 81, not 80.
		/// </summary>
		private int Natural(Control control) { return (int)Math.Ceiling(control.PreferredSize.Width / scale); }
		/// <summary>
		/// Side margin by logical width: below 600 it is 16, from 600 to 899 it is 24, from 900 it
		/// is 32.
		/// </summary>
		private static int Gutter(int w) { return w < 600 ? 16 : (w < 900 ? 24 : 32); }

		/// <summary>
		/// Base for painted, see-through, non-focusable shapes; double buffering and transparent
		/// back color let them sit on the drawn page background without flicker.
		/// </summary>
		internal abstract class Clear : Control {
			protected Clear() {
				SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
				BackColor = Color.Transparent;
				TabStop = false;
				Margin = Padding.Empty;
			}
		}

		/// <summary>
		/// Scrollable page surface whose background paints the façade art into a cached bitmap. The
		/// hero variant spans the full width with a top glow; the other variant starts the art at
		/// 34 percent of the width and fades its left edge into the ground color.
		/// </summary>
		internal sealed class Surface : Panel {
			private readonly bool hero;
			private int artHeight;
			private Bitmap cache;

			internal Surface(bool fullWidth) {
				hero = fullWidth;
				BackColor = Ground;
				SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			}

			internal int ArtHeight {
				// Only a real change drops the cache; layout closures set this on every pass, so
				// equal values cost nothing.
				set { if (value != artHeight) { artHeight = value; Drop(); Invalidate(); } }
			}

			/// <summary>
			/// The cached bitmap matches the old size, so it is dropped on resize and rebuilt on
			/// the next paint.
			/// </summary>
			protected override void OnSizeChanged(EventArgs e) {
				Drop();
				base.OnSizeChanged(e);
			}

			protected override void Dispose(bool disposing) {
				if (disposing) Drop();
				base.Dispose(disposing);
			}

			private void Drop() {
				if (cache != null) { cache.Dispose(); cache = null; }
			}

			protected override void OnPaintBackground(PaintEventArgs e) {
				Graphics g = e.Graphics;
				using (SolidBrush floor = new SolidBrush(Ground)) g.FillRectangle(floor, ClientRectangle);
				// Without an art height the surface stays a flat ground color; the cached art is
				// painted only over the top artHeight pixels.
				if (artHeight < 1 || Width < 1 || Height < 1) return;
				// O fundo é desenhado uma vez num bitmap e reaproveitado até mudar o tamanho.
				if (cache == null) cache = Render();
				GraphicsState state = g.Save();
				// The cache is already at device size, so nearest-neighbour with half pixel offset
				// copies it one to one without blurring.
				g.InterpolationMode = InterpolationMode.NearestNeighbor;
				g.PixelOffsetMode = PixelOffsetMode.Half;
				g.DrawImage(cache, new Rectangle(0, 0, cache.Width, cache.Height), 0, 0, cache.Width, cache.Height, GraphicsUnit.Pixel);
				g.Restore(state);
			}

			/// <summary>
			/// Height is clamped to both artHeight and the control height. Scaling, veiling and
			/// fading the art into a bitmap once avoids redoing the bicubic scaling on every paint.
			/// </summary>
			private Bitmap Render() {
				int width = Math.Max(1, Width);
				int height = Math.Max(1, Math.Min(artHeight, Height));
				Bitmap buffer = new Bitmap(width, height);
				using (Graphics g = Graphics.FromImage(buffer)) {
					g.Clear(Ground);
					Image art = StudioDesign.Art("painel-fachada");
					// For the non-hero page the art starts at 34 percent of the width; at 1000 px
					// it covers x from 340 to 1000.
					int left = hero ? 0 : (int)(width * 0.34);
					Rectangle target = new Rectangle(left, 0, width - left, height);
					if (art != null && target.Width > 1) {
						g.InterpolationMode = InterpolationMode.HighQualityBicubic;
						StudioDesign.Cover(g, art, target, 0.62f);
						using (SolidBrush veil = new SolidBrush(Color.FromArgb(hero ? 118 : 100, Ground))) g.FillRectangle(veil, target);
						if (!hero) {
							Rectangle fade = new Rectangle(target.X, 0, (int)(target.Width * 0.55) + 1, height);
							// Angle 0 runs left to right, from opaque ground to transparent; the
							// brush rectangle is one pixel wider on each side, so no seam shows at
							// the edges of the fill.
							using (LinearGradientBrush bleed = new LinearGradientBrush(new Rectangle(fade.X - 1, 0, fade.Width + 2, height), Ground, Color.FromArgb(0, Ground), (float)0)) {
								g.FillRectangle(bleed, fade);
							}
						}
						// The lower fade starts at 28 percent of the height on the hero and 22
						// percent otherwise, and reaches solid ground at the bottom.
						int lower = (int)(height * (hero ? 0.28 : 0.22));
						using (LinearGradientBrush ground = new LinearGradientBrush(new Rectangle(0, lower - 1, width, height - lower + 2), Color.FromArgb(0, Ground), Ground, 90)) {
							g.FillRectangle(ground, new Rectangle(0, lower, width, height - lower));
						}
					}
					if (hero) {
						// The glow ellipse is centred horizontally and starts above the top edge,
						// so only its lower part shows as a soft light.
						Rectangle glow = new Rectangle(width / 2 - (int)(280 * ui), -(int)(150 * ui), (int)(560 * ui), (int)(380 * ui));
						using (GraphicsPath path = new GraphicsPath()) {
							path.AddEllipse(glow);
							PathGradientBrush light = new PathGradientBrush(path) { CenterColor = Color.FromArgb(44, Lime), SurroundColors = new Color[] { Color.FromArgb(0, Lime) } };
							using (light) g.FillEllipse(light, glow);
						}
					}
				}
				return buffer;
			}
		}

		/// <summary>
		/// Rounded card painted over the parent's real background. Look picks the fill, the border
		/// and an optional inner halo; Lit switches Input cards to the focused border.
		/// </summary>
		internal sealed class Plate : Panel {
			internal enum Look { Glass, Accent, Selected, Glow, Solid, Input, Inset, Alert }

			private readonly Look look;
			private bool lit;

			internal Plate(Look kind) {
				look = kind;
				SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
				BackColor = Color.Transparent;
				Margin = Padding.Empty;
			}

			internal bool Lit { set { if (lit != value) { lit = value; Invalidate(); } } }
			/// <summary>
			/// Updates the accessible name and, once a handle exists, raises name-change and alert
			/// events so screen readers announce the new text.
			/// </summary>
			internal void Announce(string text) {
				AccessibleName = text;
				if (!IsHandleCreated) return;
				AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
				AccessibilityNotifyClients(AccessibleEvents.SystemAlert, -1);
			}

			protected override void OnPaintBackground(PaintEventArgs e) {
				Graphics g = e.Graphics;
				// O fundo real do pai é desenhado primeiro; o cartão arredondado vem por cima.
				ButtonRenderer.DrawParentBackground(g, ClientRectangle, this);
				if (Width < 4 || Height < 4) return;
				g.SmoothingMode = SmoothingMode.AntiAlias;
				// Corner radius by look: 10 for Input, 12 for Inset, 16 for the rest, all scaled
				// by ui.
				float corner = (look == Look.Input ? 10 : (look == Look.Inset ? 12 : 16)) * ui;
				using (GraphicsPath path = Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), corner)) {
					Brush fill;
					switch (look) {
						case Look.Solid: fill = new SolidBrush(Raised); break;
						case Look.Input: fill = new SolidBrush(InputFill); break;
						case Look.Inset: fill = new SolidBrush(Color.FromArgb(14, 18, 17)); break;
						case Look.Glass: fill = new LinearGradientBrush(ClientRectangle, Color.FromArgb(236, 29, 34, 33), Color.FromArgb(240, 16, 19, 19), 90); break;
						case Look.Alert: fill = new SolidBrush(Color.FromArgb(242, 44, 20, 18)); break;
						default: fill = new LinearGradientBrush(ClientRectangle, Color.FromArgb(240, 27, 42, 26), Color.FromArgb(244, 14, 20, 16), 90); break;
					}
					using (fill) g.FillPath(fill, path);
					if (look == Look.Selected || look == Look.Glow) {
						// Halo em três passadas transparentes por dentro da borda.
						for (int pass = 1; pass <= 3; pass++) {
							// Each pass moves 1.7 units further inward; the alpha 46 - pass * 12
							// gives 34, 22 and 10, so the glow fades toward the inside.
							float offset = pass * 1.7f * ui;
							using (GraphicsPath outer = Round(new RectangleF(0.5f + offset, 0.5f + offset, Width - 1 - 2 * offset, Height - 1 - 2 * offset), Math.Max(2, corner - offset))) {
								using (Pen halo = new Pen(Color.FromArgb(46 - pass * 12, Lime), 1.7f * ui)) g.DrawPath(halo, outer);
							}
						}
					}
					// The border is 1 unit wide unless a case below widens it; Selected, Glow and
					// a focused Input use 1.6.
					float edge = 1;
					Color line;
					switch (look) {
						case Look.Accent: line = Color.FromArgb(150, 120, 190, 72); break;
						case Look.Selected:
						case Look.Glow: line = Color.FromArgb(225, Lime); edge = 1.6f; break;
						case Look.Input: line = lit ? Lime : Color.FromArgb(66, 74, 70); edge = lit ? 1.6f : 1; break;
						case Look.Inset: line = Color.FromArgb(70, 79, 74); break;
						case Look.Alert: line = Color.FromArgb(206, 96, 80); break;
						default: line = Color.FromArgb(52, 59, 56); break;
					}
					using (Pen border = new Pen(line, edge * ui)) g.DrawPath(border, path);
				}
			}
		}

		/// <summary>
		/// Draws a named icon from Icons in its tint. The tint setter repaints only on a change;
		/// Field uses it to light the icon while its text box has focus.
		/// </summary>
		internal sealed class Glyph : Clear {
			private readonly string shape;
			private Color tint;

			internal Glyph(string name, Color color) {
				shape = name;
				tint = color;
				AccessibleRole = AccessibleRole.Graphic;
			}

			internal Color Tint { set { if (tint != value) { tint = value; Invalidate(); } } }

			protected override void OnPaint(PaintEventArgs e) {
				Icons.Draw(e.Graphics, shape, ClientRectangle, tint);
			}
		}

		/// <summary>
		/// Two-word title painted in two colors on one baseline, optionally centred; the accessible
		/// name keeps both words.
		/// </summary>
		internal sealed class Heading : Clear {
			private readonly string first;
			private readonly string second;
			private readonly Color firstColor;
			private readonly Color secondColor;
			private readonly bool centered;
			private const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

			internal Heading(string a, Color ca, string b, Color cb, bool center) {
				first = a;
				second = b;
				firstColor = ca;
				secondColor = cb;
				centered = center;
				Text = AccessibleName = a + " " + b;
				AccessibleRole = AccessibleRole.StaticText;
			}

			/// <summary>
			/// Returns the sizes of the first word, the second word and the space between them. The
			/// third entry comes from a subtraction, so only its width is meaningful.
			/// </summary>
			private Size[] Measure(Graphics g) {
				return new Size[] {
					TextRenderer.MeasureText(g, first, Font, Size.Empty, Flags),
					TextRenderer.MeasureText(g, second, Font, Size.Empty, Flags),
					TextRenderer.MeasureText(g, "M M", Font, Size.Empty, Flags) - TextRenderer.MeasureText(g, "MM", Font, Size.Empty, Flags)
				};
			}

			protected override void OnFontChanged(EventArgs e) {
				base.OnFontChanged(e);
				Invalidate();
			}

			protected override void OnPaint(PaintEventArgs e) {
				Size[] units = Measure(e.Graphics);
				// Total width is first word, then space, then second word; centring uses it, so
				// both words move together.
				int width = units[0].Width + units[2].Width + units[1].Width;
				int line = Math.Max(units[0].Height, units[1].Height);
				int left = centered ? (Width - width) / 2 : 0;
				int top = (Height - line) / 2;
				// O espaço entre as palavras é medido como "M M" menos "MM".
				TextRenderer.DrawText(e.Graphics, first, Font, new Point(left, top), firstColor, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
				TextRenderer.DrawText(e.Graphics, second, Font, new Point(left + units[0].Width + units[2].Width, top), secondColor, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
			}
		}

		/// <summary>
		/// Rounded badge with optional icon. Red and Green use a small corner and bold text;
		/// Outline is fully rounded with larger regular text.
		/// </summary>
		internal sealed class Pill : Clear {
			internal enum Tone { Red, Green, Outline }

			private const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
			private readonly Tone tone;
			private readonly string mark;

			internal Pill(string text, Tone kind, string glyph) {
				tone = kind;
				mark = glyph;
				Text = AccessibleName = text;
				AccessibleRole = AccessibleRole.StaticText;
				Font = StudioDesign.Face(kind == Tone.Outline ? 10.5f : 9.5f, kind != Tone.Outline);
			}

			/// <summary>
			/// Preferred width is text plus icon room plus padding. With an icon, a 20 px high text
			/// at ui 1 adds 25 + 8 = 33 px; the padding is 34 for Outline and 20 for the others.
			/// </summary>
			public override Size GetPreferredSize(Size proposedSize) {
				Size units = TextRenderer.MeasureText(Text, Font, Size.Empty, Flags);
				int gap = mark == null ? 0 : (int)(units.Height * 1.25f) + (int)(8 * ui);
				return new Size(units.Width + gap + (int)((tone == Tone.Outline ? 34 : 20) * ui), units.Height + (int)(12 * ui));
			}

			protected override void OnPaint(PaintEventArgs e) {
				Graphics g = e.Graphics;
				g.SmoothingMode = SmoothingMode.AntiAlias;
				Color back;
				Color border;
				Color ink;
				switch (tone) {
					case Tone.Red: back = Color.FromArgb(146, 25, 23); border = Color.FromArgb(200, 56, 50); ink = Color.FromArgb(255, 234, 230); break;
					case Tone.Green: back = Color.FromArgb(38, 70, 25); border = Color.FromArgb(94, 158, 56); ink = Lime; break;
					default: back = Color.FromArgb(28, 44, 23); border = Color.FromArgb(170, Lime); ink = White; break;
				}
				// Outline uses half the height as radius, which Round caps at a full semicircle on
				// each end.
				float corner = tone == Tone.Outline ? (Height - 1) / 2f : 6 * ui;
				using (GraphicsPath path = Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), corner)) {
					using (SolidBrush fill = new SolidBrush(back)) using (Pen line = new Pen(border, ui)) {
						g.FillPath(fill, path);
						g.DrawPath(line, path);
					}
				}
				Size content = TextRenderer.MeasureText(g, Text, Font, Size.Empty, Flags);
				int icon = mark == null ? 0 : (int)(content.Height * 1.25f);
				int gap = mark == null ? 0 : (int)(8 * ui);
				int left = (Width - (content.Width + icon + gap)) / 2;
				if (icon > 0) {
					Icons.Draw(g, mark, new Rectangle(left, (Height - icon) / 2, icon, icon), Lime);
					left += icon + gap;
				}
				TextRenderer.DrawText(g, Text, Font, new Point(left, (Height - content.Height) / 2), ink, Flags);
			}
		}

		/// <summary>
		/// Always drawn as the selected radio, because Pix is the only payment method on the form.
		/// </summary>
		private sealed class Radio : Clear {
			internal Radio() {
				AccessibleRole = AccessibleRole.RadioButton;
				AccessibleName = "Pix selecionado";
			}

			protected override void OnPaint(PaintEventArgs e) {
				Graphics g = e.Graphics;
				g.SmoothingMode = SmoothingMode.AntiAlias;
				float size = Math.Min(Width, Height) - 2 * ui - 2;
				float left = (Width - size) / 2f;
				float top = (Height - size) / 2f;
				using (Pen ring = new Pen(Lime, 2 * ui)) g.DrawEllipse(ring, left, top, size, size);
				float dot = size * 0.5f;
				using (SolidBrush fill = new SolidBrush(Lime)) g.FillEllipse(fill, left + (size - dot) / 2f, top + (size - dot) / 2f, dot, dot);
			}
		}

		/// <summary>
		/// Indeterminate ring whose 110-degree arc turns 9 degrees per Step; at the 40 ms animation
		/// tick a full turn takes 40 steps, about 1.6 seconds.
		/// </summary>
		internal sealed class Spinner : Clear {
			private float angle;

			internal Spinner() {
				AccessibleRole = AccessibleRole.Animation;
				AccessibleName = "Aguardando a confirmação";
			}

			internal void Step() {
				angle = (angle + 9) % 360;
				Invalidate();
			}

			protected override void OnPaint(PaintEventArgs e) {
				Graphics g = e.Graphics;
				g.SmoothingMode = SmoothingMode.AntiAlias;
				float size = Math.Min(Width, Height);
				float stroke = Math.Max(2, size * 0.1f);
				RectangleF ring = new RectangleF((Width - size) / 2f + stroke / 2f + 1, (Height - size) / 2f + stroke / 2f + 1, size - stroke - 2, size - stroke - 2);
				using (Pen track = new Pen(Color.FromArgb(60, Leaf), stroke)) g.DrawEllipse(track, ring);
				using (Pen arc = new Pen(Lime, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawArc(arc, ring, angle, 110);
			}
		}

		/// <summary>
		/// Large check badge for the receipt, drawn inside 68 percent of the smaller side.
		/// </summary>
		internal sealed class SuccessMark : Clear {
			internal SuccessMark() {
				AccessibleRole = AccessibleRole.Graphic;
				AccessibleName = "Pagamento confirmado";
			}

			protected override void OnPaint(PaintEventArgs e) {
				Graphics g = e.Graphics;
				g.SmoothingMode = SmoothingMode.AntiAlias;
				float size = Math.Min(Width, Height) * 0.68f;
				float left = (Width - size) / 2f;
				float top = (Height - size) / 2f;
				float corner = size * 0.24f;
				// Six halo rings are drawn from the outermost inward, with alpha 34 - pass * 5: 4
				// at the outside up to 29 next to the box.
				for (int pass = 6; pass >= 1; pass--) {
					float offset = pass * 2.6f * ui;
					using (GraphicsPath outer = Round(new RectangleF(left - offset, top - offset, size + 2 * offset, size + 2 * offset), corner + offset)) {
						using (Pen halo = new Pen(Color.FromArgb(34 - pass * 5, Lime), 2.6f * ui)) g.DrawPath(halo, outer);
					}
				}
				RectangleF box = new RectangleF(left, top, size, size);
				using (GraphicsPath path = Round(box, corner))
				using (LinearGradientBrush fill = new LinearGradientBrush(Rectangle.Round(box), Color.FromArgb(34, 58, 24), Color.FromArgb(13, 24, 12), 90))
				using (Pen border = new Pen(Lime, 2.6f * ui)) {
					g.FillPath(fill, path);
					g.DrawPath(border, path);
				}
				using (Pen check = new Pen(Lime, size * 0.09f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
					g.DrawLines(check, new PointF[] {
						new PointF(left + size * 0.27f, top + size * 0.52f),
						new PointF(left + size * 0.44f, top + size * 0.68f),
						new PointF(left + size * 0.74f, top + size * 0.34f)
					});
				}
			}
		}

		/// <summary>
		/// Studio logo scaled to fit and aligned left; when the art cannot be loaded, bold text is
		/// drawn instead.
		/// </summary>
		private sealed class Logo : Clear {
			internal Logo() {
				AccessibleRole = AccessibleRole.Graphic;
				AccessibleName = "Eltavan Studio";
			}

			protected override void OnPaint(PaintEventArgs e) {
				Image art = StudioDesign.Art("painel-eltavan");
				if (art == null) {
					TextRenderer.DrawText(e.Graphics, "ELTAVAN STUDIO", StudioDesign.Face(12f, true), ClientRectangle, White, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
					return;
				}
				// The smaller of the two ratios keeps the aspect ratio; the image is vertically
				// centred but stays at the left edge.
				float fit = Math.Min((float)Width / art.Width, (float)Height / art.Height);
				int width = (int)(art.Width * fit);
				int height = (int)(art.Height * fit);
				e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
				e.Graphics.DrawImage(art, new Rectangle(0, (Height - height) / 2, width, height));
			}
		}

		/// <summary>
		/// Rounded game cover. The art, shading and title are rendered once into a cached bitmap at
		/// the control size and painted through a texture brush.
		/// </summary>
		internal sealed class Poster : Clear {
			private readonly bool facade;
			private Bitmap cache;

			internal Poster(bool hospital) {
				facade = hospital;
				AccessibleRole = AccessibleRole.Graphic;
				AccessibleName = "Capa de HOSPZU";
			}

			protected override void OnSizeChanged(EventArgs e) {
				Drop();
				base.OnSizeChanged(e);
			}

			protected override void Dispose(bool disposing) {
				if (disposing) Drop();
				base.Dispose(disposing);
			}

			private void Drop() {
				if (cache != null) { cache.Dispose(); cache = null; }
			}

			private Bitmap Render() {
				Bitmap buffer = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
				Rectangle area = new Rectangle(0, 0, buffer.Width, buffer.Height);
				using (Graphics g = Graphics.FromImage(buffer)) {
					g.InterpolationMode = InterpolationMode.HighQualityBicubic;
					g.SmoothingMode = SmoothingMode.AntiAlias;
					// The façade or poster art is tried first, the corridor art second; without
					// either, a dark gradient is used.
					Image art = StudioDesign.Art(facade ? "painel-fachada" : "hospzu-corredor-poster") ?? StudioDesign.Art("painel-corredor");
					Image title = StudioDesign.Art("painel-hospzu-inicio");
					if (art == null) {
						using (LinearGradientBrush fallback = new LinearGradientBrush(area, Color.FromArgb(48, 22, 20), Color.FromArgb(12, 12, 12), 90)) g.FillRectangle(fallback, area);
					} else {
						StudioDesign.Cover(g, art, area, facade ? 0.55f : 0.5f);
					}
					using (SolidBrush shade = new SolidBrush(Color.FromArgb(facade ? 70 : 95, 0, 0, 0))) g.FillRectangle(shade, area);
					using (LinearGradientBrush lower = new LinearGradientBrush(new Rectangle(0, area.Height / 3 - 1, area.Width, area.Height - area.Height / 3 + 2), Color.FromArgb(0, 0, 0, 0), Color.FromArgb(150, 0, 0, 0), 90)) {
						g.FillRectangle(lower, new Rectangle(0, area.Height / 3, area.Width, area.Height - area.Height / 3));
					}
					if (title != null) {
						float width = area.Width * 0.8f;
						float height = width * title.Height / title.Width;
						// The title is sized to 80 percent of the width unless that makes it
						// taller than half the height; then the height is capped and the width
						// follows the aspect ratio.
						if (height > area.Height * 0.5f) {
							height = area.Height * 0.5f;
							width = height * title.Width / title.Height;
						}
						RectangleF place = new RectangleF((area.Width - width) / 2f, (area.Height - height) / 2f - (facade ? area.Height * 0.04f : 0f), width, height);
						using (SolidBrush shadow = new SolidBrush(Color.FromArgb(90, 0, 0, 0))) g.FillEllipse(shadow, place.X - width * 0.06f, place.Y - height * 0.5f, width * 1.12f, height * 2f);
						g.DrawImage(title, place);
					} else {
						TextRenderer.DrawText(g, "HOSPZU", StudioDesign.Face(Math.Max(9f, area.Height / (4.5f * ui)), true), area, White, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
					}
				}
				return buffer;
			}

			/// <summary>
			/// The cache is created lazily here and dropped on resize, so its size always matches
			/// the control when it is painted.
			/// </summary>
			protected override void OnPaint(PaintEventArgs e) {
				if (Width < 4 || Height < 4) return;
				if (cache == null) cache = Render();
				Graphics g = e.Graphics;
				g.SmoothingMode = SmoothingMode.AntiAlias;
				using (GraphicsPath path = Round(new RectangleF(0, 0, Width, Height), 12 * ui))
				using (TextureBrush fill = new TextureBrush(cache, WrapMode.Clamp))
				using (Pen border = new Pen(Color.FromArgb(44, 255, 255, 255), ui)) {
					g.FillPath(fill, path);
					g.DrawPath(border, path);
				}
			}
		}

		/// <summary>
		/// White card with four lime corner brackets around the QR code; the card is inset 10 units
		/// so the brackets sit outside the white area.
		/// </summary>
		private sealed class QrFrame : Panel {
			internal QrFrame() {
				SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
				BackColor = Color.Transparent;
				Margin = Padding.Empty;
			}

			protected override void OnPaintBackground(PaintEventArgs e) {
				Graphics g = e.Graphics;
				ButtonRenderer.DrawParentBackground(g, ClientRectangle, this);
				g.SmoothingMode = SmoothingMode.AntiAlias;
				float inset = 10 * ui;
				using (GraphicsPath card = Round(new RectangleF(inset, inset, Width - 2 * inset - 1, Height - 2 * inset - 1), 14 * ui))
				using (SolidBrush paper = new SolidBrush(Color.White)) g.FillPath(paper, card);
				float stroke = 3.2f * ui;
				float half = stroke / 2f;
				float length = Math.Min(Width, Height) * 0.2f;
				float radius = 14 * ui;
				using (Pen pen = new Pen(Lime, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
					Bracket(g, pen, half, half, 1, 1, length, radius);
					Bracket(g, pen, Width - 1 - half, half, -1, 1, length, radius);
					Bracket(g, pen, Width - 1 - half, Height - 1 - half, -1, -1, length, radius);
					Bracket(g, pen, half, Height - 1 - half, 1, -1, length, radius);
				}
			}

			/// <summary>
			/// Draws one L-shaped bracket with a rounded corner at (x, y); sx and sy are +1 or -1
			/// and choose which way its arms point. The call for (1, 1) draws the top-left corner
			/// with arms going right and down.
			/// </summary>
			private static void Bracket(Graphics g, Pen pen, float x, float y, int sx, int sy, float len, float r) {
				using (GraphicsPath path = new GraphicsPath()) {
					path.AddLine(x, y + sy * len, x, y + sy * r);
					path.AddArc(sx > 0 ? x : x - 2 * r, sy > 0 ? y : y - 2 * r, 2 * r, 2 * r, sx > 0 ? 180 : 0, sx * sy > 0 ? 90 : -90);
					path.AddLine(x + sx * r, y, x + sx * len, y);
					g.DrawPath(pen, path);
				}
			}
		}

		/// <summary>
		/// Nearest-neighbour scaling with half pixel offset keeps the QR modules sharp when Zoom
		/// enlarges the image.
		/// </summary>
		private sealed class CrispPicture : PictureBox {
			protected override void OnPaint(PaintEventArgs pe) {
				pe.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
				pe.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
				base.OnPaint(pe);
			}
		}

		/// <summary>
		/// Focusable footer link with an icon that opens its target in the shell; it turns lime on
		/// hover or focus and is underlined on hover.
		/// </summary>
		private sealed class FooterLink : Clear {
			private const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
			private readonly string shape;
			private readonly string target;
			private bool hot;

			internal FooterLink(string text, string glyph, string url) {
				shape = glyph;
				target = url;
				Text = AccessibleName = text;
				AccessibleRole = AccessibleRole.Link;
				Font = StudioDesign.Face(10f);
				Cursor = Cursors.Hand;
				TabStop = true;
			}

			/// <summary>
			/// The width reserves a square icon as tall as the text, a 10-unit gap and two spare
			/// pixels so the text is not clipped.
			/// </summary>
			public override Size GetPreferredSize(Size proposedSize) {
				Size units = TextRenderer.MeasureText(Text, Font, Size.Empty, Flags);
				return new Size(units.Height + (int)(10 * ui) + units.Width + 2, units.Height + (int)(8 * ui));
			}

			protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hot = true; Invalidate(); }
			protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = false; Invalidate(); }
			protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
			protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

			protected override void OnClick(EventArgs e) {
				base.OnClick(e);
				Open(target);
			}

			// Enter is an input key here, so a focused link gets it instead of the dialog's
			// accept button.
			protected override bool IsInputKey(Keys keyData) {
				return keyData == Keys.Return || base.IsInputKey(keyData);
			}

			/// <summary>
			/// Enter and Space both open the link, matching the mouse click; Handled keeps the key
			/// from going further.
			/// </summary>
			protected override void OnKeyDown(KeyEventArgs e) {
				base.OnKeyDown(e);
				if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) {
					Open(target);
					e.Handled = true;
				}
			}

			protected override void OnPaint(PaintEventArgs e) {
				Graphics g = e.Graphics;
				Size content = TextRenderer.MeasureText(g, Text, Font, Size.Empty, Flags);
				int icon = content.Height;
				int top = (Height - content.Height) / 2;
				Color ink = hot || Focused ? Lime : Soft;
				Icons.Draw(g, shape, new Rectangle(0, (Height - icon) / 2, icon, icon), ink);
				int left = icon + (int)(10 * ui);
				TextRenderer.DrawText(g, Text, Font, new Point(left, top), ink, Flags);
				if (hot) {
					using (Pen underline = new Pen(ink)) g.DrawLine(underline, left, top + content.Height, left + content.Width, top + content.Height);
				}
				if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, ClientRectangle, Lime, Ground);
			}
		}

		/// <summary>
		/// Owner-drawn button in four kinds. Primary is a lime gradient with text, Secondary is a
		/// translucent outlined text button, Icon shows a bare glyph that gets a background only on
		/// hover, and Square is an outlined glyph tile.
		/// </summary>
		internal sealed class CheckoutButton : Button {
			internal enum Kind { Primary, Secondary, Icon, Square }
			private readonly Kind kind;
			private bool hot;
			private bool pressed;
			private bool confirmed;
			/// <summary>
			/// Name of the icon drawn before the text, or inside Icon and Square buttons; for those
			/// two kinds a null value falls back to the copy icon.
			/// </summary>
			internal string Lead;
			/// <summary>
			/// When true a chevron is drawn at the right edge and 44 units are reserved for it.
			/// </summary>
			internal bool Trail;

			internal CheckoutButton(Kind style) {
				kind = style;
				Font = StudioDesign.Face(style == Kind.Primary ? 12 : 11, true);
				Cursor = Cursors.Hand;
				FlatStyle = FlatStyle.Flat;
				FlatAppearance.BorderSize = 0;
				UseVisualStyleBackColor = false;
				BackColor = Ground;
				SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			}

			/// <summary>
			/// Shows a check for 1.6 seconds after a successful copy. The one-shot timer stops and
			/// disposes itself, and skips the repaint if the button is gone by then.
			/// </summary>
			internal void Confirm() {
				confirmed = true;
				Invalidate();
				Timer reset = new Timer { Interval = 1600 };
				reset.Tick += delegate { reset.Stop(); reset.Dispose(); if (!IsDisposed) { confirmed = false; Invalidate(); } };
				reset.Start();
			}

			protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hot = true; Invalidate(); }
			protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = false; pressed = false; Invalidate(); }
			protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); pressed = true; Invalidate(); }
			protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); pressed = false; Invalidate(); }
			protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

			protected override void OnPaint(PaintEventArgs e) {
				Graphics g = e.Graphics;
				ButtonRenderer.DrawParentBackground(g, ClientRectangle, this);
				if (Width < 4 || Height < 4) return;
				g.SmoothingMode = SmoothingMode.AntiAlias;
				float corner = (kind == Kind.Icon ? 8 : 11) * ui;
				using (GraphicsPath path = Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), corner)) {
					if (kind == Kind.Primary) {
						// The primary gradient follows the state in this order: disabled, pressed,
						// hovered, then normal; only the top color has a separate hovered shade.
						Color top = !Enabled ? Color.FromArgb(78, 96, 66) : pressed ? Color.FromArgb(132, 196, 78) : hot ? Color.FromArgb(206, 252, 150) : Color.FromArgb(190, 244, 128);
						Color bottom = !Enabled ? Color.FromArgb(58, 72, 50) : pressed ? Color.FromArgb(112, 176, 62) : Color.FromArgb(124, 198, 70);
						using (LinearGradientBrush fill = new LinearGradientBrush(ClientRectangle, top, bottom, 90)) g.FillPath(fill, path);
						using (Pen line = new Pen(Enabled ? Color.FromArgb(214, 255, 170) : Color.FromArgb(90, 106, 82), ui)) g.DrawPath(line, path);
					} else if (kind != Kind.Icon || hot) {
						using (SolidBrush fill = new SolidBrush(Color.FromArgb(pressed ? 48 : hot ? 34 : 16, 255, 255, 255))) g.FillPath(fill, path);
						if (kind != Kind.Icon) using (Pen line = new Pen(hot ? Color.FromArgb(200, Lime) : Color.FromArgb(120, 206, 214, 208), ui)) g.DrawPath(line, path);
					}
				}
				Color ink = kind == Kind.Primary
					? (Enabled ? Color.FromArgb(14, 24, 10) : Color.FromArgb(150, 166, 140))
					: (Enabled ? White : Muted);
				// Icon and Square buttons draw only a glyph, sized to 56 or 50 percent of the
				// smaller side; the text is used for the accessible name and tooltip.
				if (kind == Kind.Icon || kind == Kind.Square) {
					int box = (int)(Math.Min(Width, Height) * (kind == Kind.Icon ? 0.56f : 0.5f));
					Icons.Draw(g, confirmed ? "check" : (Lead ?? "copy"), new Rectangle((Width - box) / 2, (Height - box) / 2, box, box), confirmed || hot ? Lime : (kind == Kind.Icon ? Soft : White));
				} else {
					Size content = TextRenderer.MeasureText(g, Text, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
					int lead = Lead == null ? 0 : (int)(content.Height * 1.15f);
					int gap = Lead == null ? 0 : (int)(12 * ui);
					int trail = Trail ? (int)(44 * ui) : 0;
					// O texto nunca estoura o botão: sem espaço, o ícone some e o
					// conteúdo volta a ser centralizado sobre o próprio texto.
					if (lead + gap + content.Width + 2 * trail + (int)(16 * ui) > Width) { lead = 0; gap = 0; }
					int left = (Width - (lead + gap + content.Width)) / 2;
					if (lead > 0) {
						Icons.Draw(g, Lead, new Rectangle(left, (Height - lead) / 2, lead, lead), ink);
					}
					// The text box is clipped at the reserved trail, and EndEllipsis shortens text
					// that still does not fit.
					Rectangle text = new Rectangle(left + lead + gap, 0, Math.Min(content.Width, Math.Max(1, Width - (left + lead + gap) - trail)), Height);
					TextRenderer.DrawText(g, Text, Font, text, ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
					if (Trail && trail > 0) {
						int size = (int)(20 * ui);
						Icons.Draw(g, "chevron", new Rectangle(Width - (int)(22 * ui) - size, (Height - size) / 2, size, size), ink);
					}
				}
				// The dotted focus ring is inset 3.5 units; on the lime primary button it is dark
				// so it stays visible.
				if (Focused && ShowFocusCues) {
					using (GraphicsPath ring = Round(new RectangleF(3.5f * ui, 3.5f * ui, Width - 1 - 7 * ui, Height - 1 - 7 * ui), Math.Max(2, corner - 3 * ui)))
					using (Pen focus = new Pen(kind == Kind.Primary ? Color.FromArgb(14, 24, 10) : Lime, ui) { DashStyle = DashStyle.Dot }) g.DrawPath(focus, ring);
				}
			}
		}

		/// <summary>
		/// Creates an icon, a bold title and a detail line on parent and returns a placer. The
		/// placer takes x, y and width and returns the height used, 68 for tall perks and 58
		/// otherwise, so callers can stack perks.
		/// </summary>
		private Func<int, int, int, int> Perk(Control parent, string shape, string heading, string text, bool tall, string link = null, string url = null) {
			Glyph icon = GlyphIn(parent, shape, Lime);
			Label title = LabelIn(parent, heading, 11.5f, true);
			Label detail = link == null ? LabelIn(parent, text, tall ? 10 : 9.5f, false, Soft, ContentAlignment.TopLeft) : LinkIn(parent, text, tall ? 10 : 9.5f, Soft, ContentAlignment.TopLeft, link, url);
			// The detail is indented to 46 instead of 44 when it is a link label.
			int indent = link == null ? 44 : 46;
			return delegate(int x, int y, int width) {
				Place(icon, x + 2, y + (tall ? 4 : 8), 28, 28);
				Place(title, x + 44, y, width - 44, 25);
				Place(detail, x + indent, y + 26, width - indent, tall ? 38 : 24);
				return tall ? 68 : 58;
			};
		}

		/// <summary>
		/// Builds a captioned input: a label over an Input plate holding an icon and a borderless
		/// TextBox. It registers the box in inputs under key, which also becomes the customer field
		/// name in Submit, and returns a placer that takes 82 logical units of height.
		/// </summary>
		private Action<int, int, int> Field(Control parent, string key, string caption, string hint, string shape) {
			Label name = LabelIn(parent, caption, 10.5f, true);
			Plate box = PlateIn(parent, Plate.Look.Input);
			Glyph glyph = GlyphIn(box, shape, Muted);
			TextBox input = new TextBox {
				AccessibleName = caption,
				BackColor = InputFill,
				ForeColor = White,
				BorderStyle = BorderStyle.None,
				Font = StudioDesign.Face(12f),
				MaxLength = key == "cpf" ? 14 : 160
			};
			box.Controls.Add(input);
			inputs.Add(key, input);
			// Sends the hint text to the box through a window message; it runs again on
			// HandleCreated because the text belongs to the handle and is lost when the handle is
			// recreated.
			EventHandler cue = delegate { try { SendMessage(input.Handle, 0x1501, new IntPtr(1), hint); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { } };
			if (input.IsHandleCreated) cue(input, EventArgs.Empty);
			input.HandleCreated += cue;
			input.Enter += delegate { box.Lit = true; glyph.Tint = Lime; };
			input.Leave += delegate { box.Lit = false; glyph.Tint = Muted; };
			// O cartão e o ícone não são pintados pelo TextBox: empurrar o clique deles para
			// dentro do campo é que dá a sensação de um controle só.
			box.Cursor = glyph.Cursor = Cursors.IBeam;
			box.Click += delegate { input.Focus(); };
			glyph.Click += delegate { input.Focus(); };
			// Only the CPF field gets the live mask; the name field keeps what is typed.
			if (key == "cpf") input.TextChanged += delegate { MaskCpf(input); };
			return delegate(int left, int top, int width) {
				Place(name, left, top, width, 24);
				Place(box, left, top + 30, width, 52);
				Place(glyph, 16, 15, 22, 22);
				// O TextBox tem a altura do seu texto e fica centralizado no cartão.
				int define = (int)Math.Ceiling(input.PreferredHeight / scale);
				// The box starts 50 units in, after the icon, and leaves 16 units free on the
				// right inside the plate.
				Place(input, 50, (52 - define) / 2, width - 66, define);
			};
		}

		/// <summary>
		/// Reformats the CPF while typing. It keeps at most eleven digits, inserts dots after the
		/// 3rd and 6th and a hyphen after the 9th, and puts the caret back after the same count of
		/// digits it followed before. For example, 1234567 with the caret at the end becomes
		/// 123.456.7 with the caret at position 9.
		/// </summary>
		private void MaskCpf(TextBox input) {
			if (masking) return;
			string text = input.Text;
			int caret = input.SelectionStart;
			int before = 0;
			StringBuilder digits = new StringBuilder();
			for (int index = 0; index < text.Length; index++) {
				// Non-digits are dropped and digits past the eleventh are ignored; before counts
				// only the kept digits that were left of the caret.
				if (text[index] >= '0' && text[index] <= '9' && digits.Length < 11) {
					digits.Append(text[index]);
					if (index < caret) before++;
				}
			}
			string value = digits.ToString();
			string shown = value;
			if (value.Length > 9) shown = value.Substring(0, 3) + "." + value.Substring(3, 3) + "." + value.Substring(6, 3) + "-" + value.Substring(9);
			else if (value.Length > 6) shown = value.Substring(0, 3) + "." + value.Substring(3, 3) + "." + value.Substring(6);
			else if (value.Length > 3) shown = value.Substring(0, 3) + "." + value.Substring(3);
			// Leaving an already-formatted value alone avoids a Text assignment that would raise
			// TextChanged and move the caret.
			if (shown == text) return;
			// O cursor volta para depois do mesmo número de algarismos que havia antes dele.
			masking = true;
			try {
				input.Text = shown;
				int moved = 0;
				int position = 0;
				// Walks the new text until as many digits as before have been passed, so a
				// separator just inserted is stepped over.
				while (position < shown.Length && moved < before) {
					if (shown[position] >= '0' && shown[position] <= '9') moved++;
					position++;
				}
				input.SelectionStart = position;
			} finally {
				masking = false;
			}
		}

		// Ícones nomeados: paths vetoriais GDI+, todos na grade de 24px.
		internal static class Icons {
			/// <summary>
			/// Turns a flat list of alternating x and y values into points; an odd trailing value
			/// is ignored.
			/// </summary>
			private static PointF[] Points(params float[] xy) {
				PointF[] points = new PointF[xy.Length / 2];
				for (int index = 0; index < points.Length; index++) points[index] = new PointF(xy[2 * index], xy[2 * index + 1]);
				return points;
			}

			private static void Lines(Graphics g, Pen pen, params float[] xy) { g.DrawLines(pen, Points(xy)); }

			private static void Box(Graphics g, Pen pen, float x, float y, float w, float h, float r) {
				using (GraphicsPath path = Round(new RectangleF(x, y, w, h), r)) g.DrawPath(pen, path);
			}

			/// <summary>
			/// Draws a named icon designed on a 24 by 24 grid into the largest centred square of
			/// box. It saves and restores the Graphics state so the transform and quality settings
			/// do not leak to the caller. Boxes smaller than 2 pixels are skipped.
			/// </summary>
			internal static void Draw(Graphics g, string name, RectangleF box, Color color) {
				if (box.Width < 2 || box.Height < 2) return;
				GraphicsState state = g.Save();
				g.SmoothingMode = SmoothingMode.AntiAlias;
				g.PixelOffsetMode = PixelOffsetMode.HighQuality;
				float size = Math.Min(box.Width, box.Height);
				g.TranslateTransform(box.X + (box.Width - size) / 2, box.Y + (box.Height - size) / 2);
				g.ScaleTransform(size / 24f, size / 24f);
				// The pen width of 1.9 is in grid units, so it scales with the icon; a 48 px icon
				// gets a stroke of about 3.8 px.
				using (Pen pen = new Pen(color, 1.9f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
				using (SolidBrush fill = new SolidBrush(color)) {
					switch (name) {
						case "back":
							Lines(g, pen, 19, 12, 5, 12); Lines(g, pen, 11, 6, 5, 12, 11, 18); break;
						case "chevron":
							Lines(g, pen, 9, 5.5f, 15.5f, 12, 9, 18.5f); break;
						case "chevron-left":
							Lines(g, pen, 15, 5.5f, 8.5f, 12, 15, 18.5f); break;
						case "check":
							Lines(g, pen, 4.5f, 12.5f, 9.5f, 17.5f, 19.5f, 6.5f); break;
						case "user":
							g.DrawEllipse(pen, 8, 3.5f, 8, 8); g.DrawArc(pen, 4.5f, 14, 15, 14, 180, 180); break;
						case "usercircle":
							g.DrawEllipse(pen, 2.5f, 2.5f, 19, 19); g.DrawEllipse(pen, 9, 6.5f, 6, 6); g.DrawArc(pen, 6.5f, 14.5f, 11, 9, 205, 130); break;
						case "idcard":
							Box(g, pen, 2.5f, 5, 19, 14, 2.5f); g.DrawEllipse(pen, 6, 8.3f, 4.4f, 4.4f); g.DrawArc(pen, 5, 13.6f, 6.4f, 5, 180, 180);
							Lines(g, pen, 13.5f, 10, 18, 10); Lines(g, pen, 13.5f, 14, 16.5f, 14); break;
						case "card":
							Box(g, pen, 2.5f, 5, 19, 14, 2.5f); Lines(g, pen, 2.5f, 9.5f, 21.5f, 9.5f); Lines(g, pen, 6, 15, 9.5f, 15); break;
						case "cart":
							Lines(g, pen, 2, 3.5f, 4.8f, 3.5f, 7.2f, 15, 18.2f, 15, 20.6f, 7, 5.6f, 7);
							g.DrawEllipse(pen, 7.6f, 18.2f, 2.8f, 2.8f); g.DrawEllipse(pen, 15.6f, 18.2f, 2.8f, 2.8f); break;
						case "bolt":
							g.DrawPolygon(pen, Points(13.5f, 2.5f, 4.5f, 13.5f, 11.5f, 13.5f, 10.5f, 21.5f, 19.5f, 10.5f, 12.5f, 10.5f)); break;
						case "shield": case "shieldcheck":
							using (GraphicsPath shield = new GraphicsPath()) {
								shield.AddLine(12, 2.5f, 20, 5.5f); shield.AddLine(20, 5.5f, 20, 12); shield.AddBezier(20, 12, 20, 17, 16, 20.2f, 12, 21.8f);
								shield.AddBezier(12, 21.8f, 8, 20.2f, 4, 17, 4, 12); shield.AddLine(4, 12, 4, 5.5f); shield.CloseFigure();
								g.DrawPath(pen, shield);
							}
							if (name == "shieldcheck") Lines(g, pen, 8.7f, 12.2f, 11.1f, 14.6f, 15.6f, 9.8f);
							break;
						case "qr":
							Box(g, pen, 3, 3, 7, 7, 1.2f); Box(g, pen, 14, 3, 7, 7, 1.2f); Box(g, pen, 3, 14, 7, 7, 1.2f);
							g.FillRectangle(fill, new RectangleF(5.4f, 5.4f, 2.2f, 2.2f)); g.FillRectangle(fill, new RectangleF(16.4f, 5.4f, 2.2f, 2.2f));
							g.FillRectangle(fill, new RectangleF(5.4f, 16.4f, 2.2f, 2.2f)); g.FillRectangle(fill, new RectangleF(13.6f, 13.6f, 3, 3));
							g.FillRectangle(fill, new RectangleF(18.4f, 13.6f, 3, 3)); g.FillRectangle(fill, new RectangleF(16, 16, 3, 3));
							g.FillRectangle(fill, new RectangleF(13.6f, 18.4f, 3, 3)); g.FillRectangle(fill, new RectangleF(18.4f, 18.4f, 3, 3)); break;
						case "scan":
							Lines(g, pen, 3, 8.5f, 3, 3, 8.5f, 3); Lines(g, pen, 15.5f, 3, 21, 3, 21, 8.5f); Lines(g, pen, 21, 15.5f, 21, 21, 15.5f, 21);
							Lines(g, pen, 8.5f, 21, 3, 21, 3, 15.5f); Box(g, pen, 7.5f, 7.5f, 9, 9, 1.5f); Lines(g, pen, 5.5f, 12, 18.5f, 12); break;
						case "phone":
							Box(g, pen, 6.5f, 2.5f, 11, 19, 2.5f); Lines(g, pen, 10.5f, 18.2f, 13.5f, 18.2f); break;
						case "checkcircle":
							g.DrawEllipse(pen, 2.5f, 2.5f, 19, 19); Lines(g, pen, 7.8f, 12.3f, 10.8f, 15.3f, 16.4f, 9.3f); break;
						case "checkfill":
							g.FillEllipse(fill, 2, 2, 20, 20);
							using (Pen knockout = new Pen(Ground, 2.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
								Lines(g, knockout, 7.2f, 12.4f, 10.6f, 15.6f, 16.8f, 9.2f);
							break;
						case "gamepad":
							Box(g, pen, 2, 7, 20, 11, 5.2f); Lines(g, pen, 6.8f, 10.3f, 6.8f, 14.7f); Lines(g, pen, 4.6f, 12.5f, 9, 12.5f);
							g.FillEllipse(fill, 14.4f, 10, 2.4f, 2.4f); g.FillEllipse(fill, 16.9f, 12.6f, 2.4f, 2.4f); break;
						case "copy":
							Box(g, pen, 8.5f, 8.5f, 12.5f, 12.5f, 2.2f); Lines(g, pen, 15.5f, 7.6f, 15.5f, 3, 3, 3, 3, 15.5f, 7.6f, 15.5f); break;
						case "clock":
							g.DrawEllipse(pen, 2.5f, 2.5f, 19, 19); Lines(g, pen, 12, 6.6f, 12, 12, 15.8f, 14.2f); break;
						case "calendar":
							Box(g, pen, 3, 4.5f, 18, 16.5f, 2.5f); Lines(g, pen, 3, 9.8f, 21, 9.8f); Lines(g, pen, 8, 2.5f, 8, 6.5f); Lines(g, pen, 16, 2.5f, 16, 6.5f); break;
						case "receipt":
							Lines(g, pen, 5, 21.5f, 5, 2.5f, 19, 2.5f, 19, 21.5f, 16.67f, 20, 14.33f, 21.5f, 12, 20, 9.67f, 21.5f, 7.33f, 20, 5, 21.5f);
							Lines(g, pen, 8.5f, 7.5f, 15.5f, 7.5f); Lines(g, pen, 8.5f, 11.5f, 15.5f, 11.5f); Lines(g, pen, 8.5f, 15.5f, 12.5f, 15.5f); break;
						case "mail":
							Box(g, pen, 2.5f, 4.5f, 19, 15, 2.5f); Lines(g, pen, 3, 6.5f, 12, 13, 21, 6.5f); break;
						case "mailcheck":
							Box(g, pen, 1.5f, 3.5f, 17.5f, 13, 2.2f); Lines(g, pen, 2, 5.4f, 10.25f, 11.2f, 18.5f, 5.4f);
							g.FillEllipse(fill, 13.4f, 12.4f, 9.8f, 9.8f);
							using (Pen knockout = new Pen(Ground, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
								Lines(g, knockout, 15.8f, 17.4f, 17.6f, 19.1f, 20.8f, 15.8f);
							break;
						case "windows":
							g.FillPolygon(fill, Points(3, 5.6f, 10.6f, 4.5f, 10.6f, 11.4f, 3, 11.4f));
							g.FillPolygon(fill, Points(11.6f, 4.35f, 21, 3, 21, 11.4f, 11.6f, 11.4f));
							g.FillPolygon(fill, Points(3, 12.6f, 10.6f, 12.6f, 10.6f, 19.5f, 3, 18.4f));
							g.FillPolygon(fill, Points(11.6f, 12.6f, 21, 12.6f, 21, 21, 11.6f, 19.65f)); break;
						case "pix":
							// Four rounded squares are each rotated 45 degrees around one of these
							// centres, forming the diamond mark.
							PointF[] rhombus = { new PointF(12, 5.6f), new PointF(18.4f, 12), new PointF(12, 18.4f), new PointF(5.6f, 12) };
							for (int index = 0; index < rhombus.Length; index++) {
								PointF at = rhombus[index];
								using (GraphicsPath facet = Round(new RectangleF(-3.6f, -3.6f, 7.2f, 7.2f), 1.7f))
								using (Matrix model = new Matrix()) {
									model.Translate(at.X, at.Y);
									model.Rotate(45);
									facet.Transform(model);
									g.FillPath(fill, facet);
								}
							}
							break;
						case "globe":
							g.DrawEllipse(pen, 2.5f, 2.5f, 19, 19); g.DrawEllipse(pen, 8, 2.5f, 8, 19); Lines(g, pen, 2.5f, 12, 21.5f, 12); break;
						case "headset":
							g.DrawArc(pen, 3, 2.5f, 18, 18, 180, 180); Box(g, pen, 3, 11.5f, 4.6f, 7, 1.8f); Box(g, pen, 16.4f, 11.5f, 4.6f, 7, 1.8f);
							using (GraphicsPath boom = new GraphicsPath()) {
								boom.AddLine(21, 17.5f, 21, 18.5f); boom.AddArc(15, 15, 6, 6, 0, 90); boom.AddLine(18, 21, 12.5f, 21);
								g.DrawPath(pen, boom);
							}
							break;
						case "help":
							g.DrawEllipse(pen, 2.5f, 2.5f, 19, 19);
							using (GraphicsPath mark = new GraphicsPath()) {
								mark.AddBezier(9.2f, 9.4f, 9.4f, 6.2f, 14.8f, 6.2f, 14.8f, 9.6f); mark.AddBezier(14.8f, 9.6f, 14.8f, 11.8f, 12, 12, 12, 14.2f);
								g.DrawPath(pen, mark);
							}
							g.FillEllipse(fill, 10.8f, 16.2f, 2.4f, 2.4f); break;
						case "refund":
							using (GraphicsPath loop = new GraphicsPath()) {
								loop.AddArc(3.5f, 3.5f, 17, 17, 180, -315); loop.AddLine(6, 6, 3.6f, 8.6f);
								g.DrawPath(pen, loop);
							}
							Lines(g, pen, 3.6f, 3.4f, 3.6f, 8.6f, 8.8f, 8.6f); break;
						case "alert":
							g.DrawPolygon(pen, Points(12, 3.2f, 21.8f, 20.2f, 2.2f, 20.2f)); Lines(g, pen, 12, 9.4f, 12, 14);
							g.FillEllipse(fill, 10.85f, 16.1f, 2.3f, 2.3f); break;
						case "send":
							g.DrawPolygon(pen, Points(21.5f, 2.5f, 14.6f, 21.2f, 11, 13, 2.8f, 9.4f)); Lines(g, pen, 21.5f, 2.5f, 11, 13); break;
						case "list":
							Lines(g, pen, 8.5f, 6, 21, 6); Lines(g, pen, 8.5f, 12, 21, 12); Lines(g, pen, 8.5f, 18, 21, 18);
							g.FillEllipse(fill, 2.6f, 4.6f, 2.8f, 2.8f); g.FillEllipse(fill, 2.6f, 10.6f, 2.8f, 2.8f); g.FillEllipse(fill, 2.6f, 16.6f, 2.8f, 2.8f); break;
						case "pencil":
							g.DrawPolygon(pen, Points(16.6f, 3.4f, 20.6f, 7.4f, 8.2f, 19.8f, 3.2f, 20.8f, 4.2f, 15.8f)); Lines(g, pen, 14.2f, 5.8f, 18.2f, 9.8f); break;
						// An unknown name draws a plain circle instead of failing, so a misspelled
						// icon is visible but harmless.
						default:
							g.DrawEllipse(pen, 4, 4, 16, 16); break;
					}
				}
				g.Restore(state);
			}
		}

		/// <summary>
		/// Temporary page with the logo, a spinning indicator and a status line; the animation
		/// timer is started here and stopped by the next ClearCheckoutPage.
		/// </summary>
		private void ShowLoading(string status) {
			BeginPage(false);
			Logo logo = new Logo();
			page.Controls.Add(logo);
			spinner = new Spinner();
			page.Controls.Add(spinner);
			Label text = LabelIn(page, status, 13, true, White, ContentAlignment.MiddleCenter);
			Label sub = LabelIn(page, "Conexão segura com a Eltavan Studio", 10, false, Muted, ContentAlignment.MiddleCenter);
			motion.Start();
			FinishPage(delegate(int w) {
				int gutter = Gutter(w);
				page.ArtHeight = Px(320);
				Place(logo, gutter, 20, 176, 40);
				Place(spinner, w / 2 - 32, 190, 64, 64);
				Place(text, gutter, 270, w - 2 * gutter, 32);
				Place(sub, gutter, 304, w - 2 * gutter, 24);
				return 360;
			});
		}

		/// <summary>
		/// Removes everything tied to the current page: the layout closure, dialog buttons,
		/// animation, countdown, tooltips and inputs, then disposes the page surface with its
		/// children. The shared action button is taken out first so it survives, and the scroll
		/// position is reset for the next page.
		/// </summary>
		private void ClearCheckoutPage() {
			arrange = null;
			AcceptButton = null;
			CancelButton = null;
			motion.Stop();
			spinner = null;
			countdown = null;
			deadline = null;
			shownSecond = int.MinValue;
			tips.RemoveAll();
			// Without this, disposing the page would dispose the action button along with it.
			if (action.Parent != null) action.Parent.Controls.Remove(action);
			// Cleared so the next form can register the same keys and Submit never reads boxes
			// that were disposed.
			inputs.Clear();
			if (page != null) {
				page.Dispose();
				page = null;
			}
			body.AutoScrollPosition = Point.Empty;
		}

		// Página troca inteira: a área rolável é descartada e a seguinte é montada do zero.
		private void BeginPage(bool hero) {
			// A new page also empties the note, which hides the note bar until something new is
			// said.
			ClearCheckoutPage();
			note.Text = "";
			page = new Surface(hero) { Margin = Padding.Empty };
			body.Controls.Add(page);
		}

		/// <summary>
		/// Stores the closure and lays it out at once, so the page is sized before it is first
		/// painted.
		/// </summary>
		private void FinishPage(Func<int, int> layout) {
			arrange = layout;
			LayoutCheckout();
		}

		/// <summary>
		/// Animation tick: turns the spinner and refreshes the countdown only when its rounded-up
		/// second changes, so the label is not rewritten 25 times a second.
		/// </summary>
		private void Animate() {
			// Minimizada, a janela não gasta pintura.
			if (WindowState == FormWindowState.Minimized) return;
			if (spinner != null && !spinner.IsDisposed) spinner.Step();
			if (countdown != null && deadline != null && !countdown.IsDisposed) {
				TimeSpan left = deadline.Value - DateTime.UtcNow;
				// Rounded up, so 0.2 seconds left still shows 00:01 and Expirado appears only at
				// or past the deadline.
				int second = (int)Math.Ceiling(left.TotalSeconds);
				if (second != shownSecond) { shownSecond = second; countdown.Text = Remaining(left, deadline.Value); }
			}
		}

		/// <summary>
		/// Formats what is left before the deadline. Zero or less gives Expirado. A day or more
		/// gives the end time shifted three hours back and written as day/month with hours. Under
		/// an hour gives mm:ss, for example 125 seconds gives 02:05. Otherwise it gives h:mm:ss,
		/// for example 3725 seconds gives 1:02:05.
		/// </summary>
		private static string Remaining(TimeSpan left, DateTime end) {
			if (left <= TimeSpan.Zero) return "Expirado";
			if (left.TotalHours >= 24) return "Até " + end.AddHours(-3).ToString("dd/MM, HH:mm", Brazil);
			int seconds = (int)Math.Ceiling(left.TotalSeconds);
			return seconds < 3600 ? ((seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00")) : ((seconds / 3600).ToString(CultureInfo.InvariantCulture) + ":" + (seconds / 60 % 60).ToString("00") + ":" + (seconds % 60).ToString("00"));
		}

		/// <summary>
		/// Creates a styled label, adds it to parent and returns it; the color defaults to White
		/// and the alignment to middle-left.
		/// </summary>
		internal static Label LabelIn(Control parent, string text, float size, bool bold = false, Color? color = null, ContentAlignment align = ContentAlignment.MiddleLeft) {
			Label label = StudioDesign.Text(text, size, bold);
			label.ForeColor = color ?? White;
			label.Margin = Padding.Empty;
			label.TextAlign = align;
			parent.Controls.Add(label);
			return label;
		}

		/// <summary>
		/// Creates a link label whose links are given as pairs of visible text and target. Each
		/// pair marks the first ordinal occurrence of its text; a text that is absent is skipped,
		/// and an unpaired last element is ignored.
		/// </summary>
		internal static LinkLabel LinkIn(Control parent, string text, float size, Color ink, ContentAlignment align, params string[] links) {
			InlineLink link = new InlineLink {
				Text = text,
				Font = StudioDesign.Face(size),
				ForeColor = ink,
				BackColor = Color.Transparent,
				AutoSize = false,
				UseMnemonic = false,
				TextAlign = align,
				Margin = Padding.Empty,
				LinkBehavior = LinkBehavior.HoverUnderline,
				LinkColor = Lime,
				ActiveLinkColor = White,
				VisitedLinkColor = Lime,
				DisabledLinkColor = Muted,
			};
			// The default link covering the whole text is removed, so only the listed phrases
			// react to clicks.
			link.Links.Clear();
			for (int index = 0; index + 1 < links.Length; index += 2) {
				int start = text.IndexOf(links[index], StringComparison.Ordinal);
				if (start >= 0) link.Links.Add(start, links[index].Length, links[index + 1]);
			}
			link.LinkClicked += delegate(object sender, LinkLabelLinkClickedEventArgs e) {
				string target = e.Link.LinkData as string;
				if (target != null) Open(target);
			};
			parent.Controls.Add(link);
			return link;
		}

		internal static Glyph GlyphIn(Control parent, string shape, Color tint) {
			Glyph glyph = new Glyph(shape, tint);
			parent.Controls.Add(glyph);
			return glyph;
		}

		internal static Plate PlateIn(Control parent, Plate.Look look) {
			Plate plate = new Plate(look);
			parent.Controls.Add(plate);
			return plate;
		}

		internal static Panel Rule(Control parent) {
			Panel line = new Panel { BackColor = Line, Margin = Padding.Empty };
			parent.Controls.Add(line);
			return line;
		}

		/// <summary>
		/// Maps the primary flag onto the Primary and Secondary kinds, without a lead icon.
		/// </summary>
		private static Button CheckoutAction(string caption, bool primary) {
			return CheckoutAction(caption, primary ? CheckoutButton.Kind.Primary : CheckoutButton.Kind.Secondary, null);
		}

		internal static CheckoutButton CheckoutAction(string caption, CheckoutButton.Kind kind, string lead = null) {
			CheckoutButton button = new CheckoutButton(kind) { Lead = lead };
			button.Text = button.AccessibleName = caption;
			return button;
		}

		/// <summary>
		/// Builds a closed rounded rectangle. r is the corner diameter, capped by the smaller side,
		/// so radius 16 in a 20-unit-high box gives r 20 and fully round ends. A diameter of 1 or
		/// less falls back to a square-cornered rectangle.
		/// </summary>
		internal static GraphicsPath Round(RectangleF box, float radius) {
			GraphicsPath path = new GraphicsPath();
			float r = Math.Min(radius * 2, Math.Min(box.Width, box.Height));
			if (r <= 1) { path.AddRectangle(box); return path; }
			path.AddArc(box.X, box.Y, r, r, 180, 90);
			path.AddArc(box.Right - r, box.Y, r, r, 270, 90);
			path.AddArc(box.Right - r, box.Bottom - r, r, r, 0, 90);
			path.AddArc(box.X, box.Bottom - r, r, r, 90, 90);
			path.CloseFigure();
			return path;
		}

		/// <summary>
		/// Opens the target with the shell's default handler and disposes the process handle at
		/// once; launch failures of these two exception types are swallowed, so a click simply does
		/// nothing.
		/// </summary>
		internal static void Open(string url) {
			try {
				ProcessStartInfo link = new ProcessStartInfo(url);
				link.UseShellExecute = true;
				using (Process.Start(link)) { }
			} catch (Win32Exception) {
			} catch (InvalidOperationException) {
			}
		}

		/// <summary>
		/// Lays out the current page at the width of the scroll area in logical units, with a
		/// minimum of 260. If the result is taller than the viewport, it lays out again without the
		/// vertical scrollbar's width. For example, with a scale of 1.5, a body 1200 px wide and a
		/// 17 px scrollbar, 800 logical units become 788. The page is never shorter than the
		/// viewport, so the background art fills it.
		/// </summary>
		private void LayoutCheckout() {
			if (layingOut || arrange == null || page == null || body.ClientSize.Width < 1) return;
			layingOut = true;
			try {
				int clientWidth = body.Width;
				int logical = Math.Max(260, (int)(clientWidth / scale));
				int height = arrange(logical);
				if (Px(height) > body.ClientSize.Height) {
					logical = Math.Max(260, (int)((clientWidth - SystemInformation.VerticalScrollBarWidth) / scale));
					height = arrange(logical);
				}
				page.Size = new Size(Px(logical), Math.Max(body.ClientSize.Height, Px(height)));
			} finally {
				layingOut = false;
			}
		}

		/// <summary>
		/// Builds the order summary card of the buyer form: product line, subtotal, optional
		/// discount, total, promotion end, three perks, the shared action button and the consent
		/// text. Returns a placer that takes the card width and returns its height.
		/// </summary>
		private Func<int, int> BuyerSummary(Plate box) {
			Glyph cart = GlyphIn(box, "cart", White);
			Label title = LabelIn(box, "Resumo do pedido", 16, true);
			Panel rule1 = Rule(box);
			Poster thumb = new Poster(false);
			box.Controls.Add(thumb);
			Label name = LabelIn(box, "HOSPZU", 13.5f, true);
			Label kind = LabelIn(box, "Jogo Base", 10.5f, false, Soft);
			Label price = LabelIn(box, priceText ?? "—", 13.5f, true, White, ContentAlignment.MiddleRight);
			Panel rule2 = Rule(box);
			// Uma oferta mais cara que a tabela (ou um preço que já não é leitura decimal)
			// não inventa desconto: mostra o valor cru do mesmo jeito, sem linha extra.
			decimal listed;
			decimal charged;
			// The single & evaluates both parses, so listed and charged are both definitely
			// assigned. A discount row appears only when both are positive numbers and the list
			// price is higher; for example 59,90 against 39,90 shows a discount of R$ 20,00.
			bool onSale = TryMoney(offer.ListPrice, out listed) & TryMoney(priceText, out charged) && listed > charged;
			Label subtotalLabel = LabelIn(box, "Subtotal", 11, false, Soft);
			Label subtotal = LabelIn(box, onSale ? Money(listed) : priceText ?? "—", 11, false, Soft, ContentAlignment.MiddleRight);
			Label offLabel = null;
			Label off = null;
			if (onSale) {
				offLabel = LabelIn(box, "Desconto da oferta", 11, false, Soft);
				off = LabelIn(box, "− " + Money(listed - charged), 11, true, Lime, ContentAlignment.MiddleRight);
			}
			Label totalLabel = LabelIn(box, "Total a pagar", 15, true);
			Label total = LabelIn(box, priceText ?? "—", 22, true, Lime, ContentAlignment.MiddleRight);
			// A promotion end of zero or one out of range gives null, and the line is not created.
			DateTime? offerEnds = Brasilia(offer.PromotionEndsAt);
			Label promotion = offerEnds.HasValue ? LabelIn(box, "Oferta válida até " + offerEnds.Value.ToString("dd/MM 'às' HH:mm", Brazil) + " (Brasília)", 9.5f, true, Lime) : null;
			Panel rule3 = Rule(box);
			Func<int, int, int, int>[] perks = {
				Perk(box, "bolt", "Entrega imediata", "O jogo é adicionado à sua conta assim que o Pix é confirmado.", true),
				Perk(box, "shieldcheck", "Compra segura", "Conexão criptografada e Pix processado pelo Asaas.", true),
				Perk(box, "headset", "Suporte dedicado", "Precisa de ajuda? Fale com nosso suporte.", true, "Fale com nosso suporte", "https://loja.example/suporte/")
			};
			// This cast holds because the constructor creates the action through CheckoutAction,
			// which returns a CheckoutButton.
			CheckoutButton button = (CheckoutButton)action;
			button.Lead = "qr";
			button.Trail = true;
			// Adding the action here makes this card its parent until ClearCheckoutPage takes it
			// out again.
			box.Controls.Add(action);
			LinkLabel consent = LinkIn(box, "Ao continuar, você concorda com os Termos de uso\ne a Política de privacidade.", 9, Muted, ContentAlignment.TopCenter, "Termos de uso", "https://loja.example/termos/", "Política de privacidade", "https://loja.example/privacidade/");
			return delegate(int width) {
				// Narrow cards below 360 units use 18 units of padding instead of 26.
				int pad = width >= 360 ? 26 : 18;
				int span = width - 2 * pad;
				Place(cart, pad, 24, 26, 26); Place(title, pad + 38, 20, span - 38, 34);
				Place(rule1, pad, 70, span, 1);
				int poster = Math.Min(118, span / 3);
				int reserve = Math.Min(110, span / 3);
				Place(thumb, pad, 88, poster, 68);
				Place(name, pad + poster + 14, 92, span - poster - 14 - reserve, 28); Place(kind, pad + poster + 14, 122, span - poster - 14 - reserve, 24);
				Place(price, width - pad - reserve, 92, reserve, 28);
				Place(rule2, pad, 174, span, 1);
				int top = 190;
				int amount = Math.Min(150, span / 2);
				Place(subtotalLabel, pad, top, span - amount, 26); Place(subtotal, width - pad - amount, top, amount, 26);
				top += 32;
				if (offLabel != null) {
					Place(offLabel, pad, top, span - amount, 26); Place(off, width - pad - amount, top, amount, 26);
					top += 32;
				}
				top += 4;
				int money = Math.Min(190, span / 2 + 20);
				Place(totalLabel, pad, top, span - money, 44); Place(total, width - pad - money, top - 2, money, 48);
				top += 52;
				if (promotion != null) { Place(promotion, pad, top, span, 24); top += 30; }
				Place(rule3, pad, top + 4, span, 1);
				top += 24;
				foreach (Func<int, int, int, int> perk in perks) top += perk(pad, top, span);
				top += 6;
				Place(action, pad, top, span, 58);
				top += 70;
				// The consent text is measured at this width, so its wrapped height is reserved
				// and the card grows when the text needs more lines.
				int consentHeight = Wrapped(consent, span);
				Place(consent, pad, top, span, consentHeight);
				return top + consentHeight + pad - 6;
			};
		}

		/// <summary>
		/// Read-only monospace field with a copy button inside an Input plate, with an optional
		/// caption above. Returns a placer that returns the height used: 46, or 71 with the
		/// caption.
		/// </summary>
		private Func<int, int, int, int> CopyBox(Control parent, string caption, string value, string buttonText, bool showCaption) {
			Label label = showCaption ? LabelIn(parent, caption, 9.5f, false, Soft) : null;
			Plate wrap = PlateIn(parent, Plate.Look.Input);
			TextBox field = new TextBox { ReadOnly = true, AccessibleName = caption, Text = value ?? "", BorderStyle = BorderStyle.None, Font = StudioDesign.Face(10.5f, false, "Consolas"), ForeColor = White, BackColor = InputFill, TabStop = true };
			wrap.Controls.Add(field);
			CheckoutButton copy = CopyButton(caption, value, buttonText, field);
			wrap.Controls.Add(copy);
			return delegate(int x, int y, int width) {
				int at = y;
				if (label != null) { Place(label, x, y, width, 22); at += 25; }
				Place(wrap, x, at, width, 46);
				int define = (int)Math.Ceiling(field.PreferredHeight / scale);
				Place(field, 14, (46 - define) / 2, width - 14 - 54, define);
				Place(copy, width - 46, 5, 36, 36);
				return at + 46 - y;
			};
		}

		/// <summary>
		/// Icon button that copies value to the clipboard and confirms with a check and a note. If
		/// the clipboard is busy it selects the field's text and asks for Ctrl+C instead; an empty
		/// value makes the click do nothing.
		/// </summary>
		private CheckoutButton CopyButton(string caption, string value, string buttonText, TextBox field) {
			CheckoutButton copy = CheckoutAction(buttonText, CheckoutButton.Kind.Icon, "copy");
			// A button text of exactly Copiar gets the caption appended for its accessible name
			// and tooltip; any other text is used as is.
			copy.AccessibleName = buttonText == "Copiar" ? "Copiar " + caption : buttonText;
			tips.SetToolTip(copy, copy.AccessibleName);
			copy.Click += delegate {
				if (String.IsNullOrEmpty(value)) return;
				try {
					Clipboard.SetText(value);
					note.Text = caption + " copiado.";
					copy.Confirm();
				} catch (ExternalException) {
					field.Focus();
					field.SelectAll();
					note.Text = "Pressione Ctrl+C para copiar.";
				}
			};
			return copy;
		}

		/// <summary>
		/// Builds the buyer form: back button, product card, the name and CPF fields when the offer
		/// requires them, the Pix method card, and the summary card holding the action. Values
		/// already typed are read before BeginPage clears inputs and written back afterwards, so
		/// rebuilding after a price change keeps them.
		/// </summary>
		private void ShowBuyer() {
			string saved = inputs.ContainsKey("full_name") ? inputs["full_name"].Text : "";
			string cpf = inputs.ContainsKey("cpf") ? inputs["cpf"].Text : "";
			BeginPage(false);
			Text = "Eltavan Studio · Finalizar compra";
			CheckoutButton back = CheckoutAction("Voltar para a loja", CheckoutButton.Kind.Square, "back");
			back.Click += delegate { Close(); };
			page.Controls.Add(back);
			tips.SetToolTip(back, "Voltar para a loja");
			Label title = LabelIn(page, "Finalizar Compra", 26, true);
			Label subtitle = LabelIn(page, "Preencha os dados e conclua sua compra com segurança.", 11.5f, false, Soft);
			// Produto, capa e plataforma pintados no mesmo cartão.
			Plate product = PlateIn(page, Plate.Look.Glass);
			Poster cover = new Poster(true);
			product.Controls.Add(cover);
			Pill tag = new Pill("Jogo Base", Pill.Tone.Red, null);
			product.Controls.Add(tag);
			Label productTitle = LabelIn(product, "HOSPZU", 24, true);
			Label description = LabelIn(product, "Um terror psicológico em um hospital psiquiátrico de 1979.", 11.5f, false, Soft, ContentAlignment.TopLeft);
			Glyph windows = GlyphIn(product, "windows", Soft);
			Label windowsText = LabelIn(product, "PC (Windows)", 10.5f, false, Soft);
			Glyph pad = GlyphIn(product, "gamepad", Soft);
			Label padText = LabelIn(product, "Jogo completo", 10.5f, false, Soft);
			Glyph detailsIcon = null;
			Label details = null;
			Action<int, int, int> nameField = null;
			Action<int, int, int> cpfField = null;
			// Without this flag no fields exist and Submit sends an empty customer object.
			if (offer.CheckoutRequiresBuyer) {
				detailsIcon = GlyphIn(page, "user", White); details = LabelIn(page, "Seus dados", 16, true);
				nameField = Field(page, "full_name", "Nome completo", "Digite seu nome completo", "user");
				cpfField = Field(page, "cpf", "CPF", "000.000.000-00", "idcard");
				inputs["full_name"].Text = saved;
				inputs["cpf"].Text = cpf;
			}
			Glyph payIcon = GlyphIn(page, "card", White); Label payTitle = LabelIn(page, "Forma de pagamento", 16, true);
			Plate method = PlateIn(page, Plate.Look.Selected);
			Glyph pixMark = GlyphIn(method, "pix", PixTeal);
			Label pixTitle = LabelIn(method, "Pix", 16, true);
			Pill recommended = new Pill("Recomendado", Pill.Tone.Green, null);
			method.Controls.Add(recommended);
			Label pixHelp = LabelIn(method, "Pagamento instantâneo via Pix: QR Code ou copia e cola.", 10.5f, false, Soft);
			Radio radio = new Radio();
			method.Controls.Add(radio);
			Plate summary = PlateIn(page, Plate.Look.Glass);
			Func<int, int> summaryLayout = BuyerSummary(summary);
			// Enter anywhere on the form presses the action, unless a focused control such as an
			// inline link claims the key first.
			AcceptButton = action;
			FinishPage(delegate(int w) {
				int gutter = Gutter(w);
				int span = w - 2 * gutter;
				int gap = 24;
				// Two columns from 900 logical units, with the form taking 60 percent of the space
				// after the gap; at 1000 units, span 936 and a 24 gap give a 547-unit form and a
				// 365-unit summary.
				bool columns = w >= 900;
				int formWidth = columns ? (int)((span - gap) * 0.6) : span;
				int summaryWidth = columns ? span - formWidth - gap : span;
				page.ArtHeight = Px(320);
				Place(back, gutter, 24, 46, 46);
				title.Font = StudioDesign.Face(w < 520 ? 20 : 26, true);
				Place(title, gutter + 64, 16, span - 64, 46);
				Place(subtitle, gutter + 66, 62, span - 66, 26);
				int y = 116;
				int height;
				// From 620 units the product card puts the cover on the left half; narrower cards
				// stack the cover above the text and grow to art + 180 units.
				if (formWidth >= 620) {
					height = 224;
					int media = (int)(formWidth * 0.5);
					Place(product, gutter, y, formWidth, height);
					Place(cover, 8, 8, media - 8, height - 16);
					int left = media + 24;
					int reach = formWidth - left - 20;
					Place(tag, left, 30, Natural(tag), 28);
					Place(productTitle, left - 5, 66, reach + 5, 44); Place(description, left, 114, reach, 52);
					Place(windows, left, height - 48, 20, 20); Place(windowsText, left + 28, height - 51, 116, 26);
					Place(pad, left + 150, height - 49, 24, 24); Place(padText, left + 182, height - 51, Math.Max(10, reach - 182), 26);
				} else {
					int art = (int)Math.Min(190, formWidth * 0.46);
					int left = art + 24;
					int width = formWidth - 44;
					height = left + 156;
					Place(product, gutter, y, formWidth, height);
					Place(cover, 8, 8, formWidth - 16, art);
					Place(tag, 22, left, Natural(tag), 28);
					Place(productTitle, 17, left + 32, width + 5, 42); Place(description, 22, left + 76, width, 46);
					Place(windows, 22, left + 126, 20, 20); Place(windowsText, 50, left + 123, 116, 26);
					Place(pad, 172, left + 125, 24, 24); Place(padText, 204, left + 123, Math.Max(10, width - 182), 26);
				}
				y += height + 28;
				if (details != null) {
					Place(detailsIcon, gutter, y + 3, 26, 26); Place(details, gutter + 36, y, formWidth - 36, 32); y += 44;
					// From 500 units the name field takes 56 percent of the row and the CPF field
					// the rest, minus a 20-unit gap; narrower forms stack the two fields.
					if (formWidth >= 500) {
						// Nome e CPF na mesma linha quando há largura.
						int nameWidth = (int)((formWidth - 20) * 0.56);
						nameField(gutter, y, nameWidth); cpfField(gutter + nameWidth + 20, y, formWidth - nameWidth - 20); y += 90;
					} else {
						nameField(gutter, y, formWidth); y += 90;
						cpfField(gutter, y, formWidth); y += 90;
					}
					y += 6;
				}
				Place(payIcon, gutter, y + 3, 26, 26); Place(payTitle, gutter + 36, y, formWidth - 36, 32); y += 46;
				Place(method, gutter, y, formWidth, 88);
				Place(pixMark, 22, 22, 44, 44);
				int pixName = Natural(pixTitle);
				Place(pixTitle, 82, 14, pixName, 32);
				Place(recommended, 82 + pixName + 10, 18, Natural(recommended), 26);
				Place(pixHelp, 84, 48, Math.Max(10, formWidth - 84 - 72), 26);
				Place(radio, formWidth - 54, 28, 32, 32);
				y += 88;
				// In columns the summary starts level with the product card; otherwise it follows
				// below the payment method.
				int summaryTop = columns ? 116 : y + 28;
				int summaryHeight = summaryLayout(summaryWidth);
				Place(summary, columns ? gutter + formWidth + gap : gutter, summaryTop, summaryWidth, summaryHeight);
				return Math.Max(y, summaryTop + summaryHeight) + 32;
			});
		}

		/// <summary>
		/// Measures the height a word-wrapped text needs at a logical width and converts it back to
		/// logical units, with 4 units of slack.
		/// </summary>
		private int Wrapped(Control label, int width) {
			Size measured = TextRenderer.MeasureText(label.Text, label.Font, new Size(Math.Max(1, Px(width)), Int32.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
			return (int)Math.Ceiling(measured.Height / scale) + 4;
		}

		/// <summary>
		/// Builds the Pix payment page. A framed QR code appears when an image exists, and a copy
		/// box when a code exists. Below them come four steps, the order summary, a waiting card
		/// with an optional countdown, three perks and a back button. The layout shows the QR code
		/// beside the texts when the card is wide enough and stacks everything otherwise.
		/// </summary>
		private void ShowPixPage(Bitmap image, string code, bool simulation, Dictionary<string, object> result) {
			BeginPage(false);
			Text = "Eltavan Studio · Pagamento via Pix";
			Logo logo = new Logo();
			page.Controls.Add(logo);
			Glyph shield = GlyphIn(page, "shieldcheck", Lime);
			Label secure = LabelIn(page, "Compra segura", 10.5f, true);
			Label secureSub = LabelIn(page, "Ambiente criptografado", 9.5f, false, Soft);
			Glyph mark = GlyphIn(page, "pix", Lime);
			Heading heading = new Heading("Pagamento via", White, "Pix", Lime, false);
			page.Controls.Add(heading);
			Label subtitle = LabelIn(page, "Finalize seu pedido de forma rápida e segura.", 12, false, Soft);
			Plate box = PlateIn(page, Plate.Look.Accent);
			// O QR Code fica numa moldura branca e é desenhado sem suavização.
			QrFrame frame = null;
			PictureBox qr = null;
			if (image != null) {
				frame = new QrFrame();
				box.Controls.Add(frame);
				qr = new CrispPicture { BackColor = Color.White, SizeMode = PictureBoxSizeMode.Zoom, Image = image, AccessibleName = simulation ? "QR Code de simulação" : "QR Code Pix" };
				// The bitmap passed in is owned by this page: it is disposed together with the
				// picture box when the page is cleared.
				qr.Disposed += delegate { image.Dispose(); };
				frame.Controls.Add(qr);
			}
			Label scanTitle = LabelIn(box, image == null ? "Pague com o Pix copia e cola" : "Escaneie o QR Code com o app do seu banco", 16.5f, true, White, ContentAlignment.TopLeft);
			Label scanSub = LabelIn(box, simulation ? "Simulação local · sem cobrança." : (image == null ? "Copie o código abaixo e cole na área Pix do app do seu banco." : "ou copie e cole o código Pix"), 11, false, simulation ? Lime : Soft, ContentAlignment.TopLeft);
			Func<int, int, int, int> copy = code == null ? null : CopyBox(box, "Pix copia e cola", code, "Copiar código Pix", false);
			string[,] steps = {
				{ "phone", "1. Abra o app\ndo seu banco" },
				{ image == null ? "copy" : "scan", image == null ? "2. Cole o\ncódigo Pix" : "2. Escaneie o\nQR Code" },
				{ "checkcircle", "3. Confirme\no pagamento" },
				{ "gamepad", "4. O jogo é liberado\nna sua conta" }
			};
			Glyph[] stepIcons = new Glyph[4];
			Label[] stepLabels = new Label[4];
			Glyph[] arrows = new Glyph[3];
			for (int index = 0; index < 4; index++) {
				stepIcons[index] = GlyphIn(box, steps[index, 0], Lime);
				stepLabels[index] = LabelIn(box, steps[index, 1], 9.5f, false, Soft, ContentAlignment.TopCenter);
				if (index < 3) arrows[index] = GlyphIn(box, "chevron", Muted);
			}
			Plate summary = PlateIn(page, Plate.Look.Glass);
			Func<int, int> summaryLayout = PixSummary(summary);
			Plate status = PlateIn(page, Plate.Look.Glow);
			spinner = new Spinner();
			status.Controls.Add(spinner);
			Label waiting = LabelIn(status, "Aguardando pagamento…", 17, true);
			Label detail = LabelIn(status, simulation ? "Este QR Code é só para teste local: nenhum valor será cobrado." : "Assim que o banco confirmar o Pix, o HOSPZU é liberado na sua conta e você recebe o recibo por e-mail.", 10.5f, false, Soft, ContentAlignment.TopLeft);
			// Read from the same answer as the code; a missing or invalid expires_at leaves the
			// countdown out.
			deadline = Deadline(result);
			Plate limit = null;
			Glyph clock = null;
			Label limitTitle = null;
			if (deadline != null) {
				limit = PlateIn(status, Plate.Look.Inset);
				clock = GlyphIn(limit, "clock", White);
				limitTitle = LabelIn(limit, "Tempo limite do Pix", 10, false, Soft);
				// Deadlines an hour or more away use a smaller font, because the text then has
				// hours or a date.
				countdown = LabelIn(limit, "", deadline.Value - DateTime.UtcNow >= TimeSpan.FromHours(1) ? 16f : 22f, true, Lime);
			}
			Func<int, int, int, int>[] features = {
				Perk(page, "bolt", "Aprovação imediata", "O jogo é liberado assim que o banco confirma.", false),
				Perk(page, "shieldcheck", "Pagamento seguro", "Pix processado pelo Asaas, sem taxa extra.", false),
				Perk(page, "mail", "Recibo por e-mail", "Você recebe a confirmação da compra.", false)
			};
			Panel[] dividers = { Rule(page), Rule(page) };
			Panel bottom = Rule(page);
			CheckoutButton back = CheckoutAction("Voltar para a loja", CheckoutButton.Kind.Secondary, "chevron-left");
			back.Click += delegate { Close(); };
			page.Controls.Add(back);
			// Fills the countdown immediately instead of after the first 40 ms tick.
			Animate();
			motion.Start();
			FinishPage(delegate(int w) {
				int gutter = Gutter(w);
				int span = w - 2 * gutter;
				bool columns = w >= 900;
				bool narrow = w < 560;
				page.ArtHeight = Px(300);
				Place(logo, gutter, 20, 176, 40);
				bool stamp = span >= 560;
				shield.Visible = secure.Visible = secureSub.Visible = stamp;
				if (stamp) {
					Place(shield, w - gutter - 196, 24, 30, 30);
					Place(secure, w - gutter - 158, 18, 158, 22); Place(secureSub, w - gutter - 158, 40, 158, 20);
				}
				heading.Font = StudioDesign.Face(narrow ? 22 : 30, true);
				int first = gutter + (narrow ? 50 : 68);
				Place(mark, gutter, narrow ? 82 : 78, narrow ? 38 : 52, narrow ? 38 : 52);
				Place(heading, first, 72, span - (first - gutter), 56);
				Place(subtitle, first + 2, 126, span - (first - gutter) - 2, 26);
				const int top = 168;
				int gap = 20;
				int amount = columns ? (int)((span - gap) * 0.6) : span;
				int reserved = columns ? span - amount - gap : span;
				int pad = 22;
				int stripe = amount - 2 * pad;
				int needed = summaryLayout(reserved);
				// The QR code goes beside the texts only when there is an image and at least 470
				// units of inner width. At w 1000, gutter 32 gives span 936, a 549-unit card and a
				// 505-unit stripe, so half is true and the code is min(214, 212) = 212 units.
				bool half = frame != null && stripe >= 470;
				int stepHeight = stripe >= 520 ? 84 : 100;
				int qrSize = 0;
				if (frame != null) {
					qrSize = half ? Math.Min(214, (int)(stripe * 0.42)) : Math.Min(230, stripe);
				}
				int measuring;
				if (half) {
					Place(frame, pad, pad, qrSize, qrSize);
					Place(qr, 22, 22, qrSize - 44, qrSize - 44);
					int midway = pad + qrSize + 24;
					int test = amount - midway - pad;
					Place(scanTitle, midway, pad + 14, test, 64);
					Place(scanSub, midway, pad + 80, test, 26);
					if (copy != null) copy(midway, pad + 116, test);
					measuring = pad + qrSize;
				} else {
					int push = pad;
					if (frame != null) {
						Place(frame, (amount - qrSize) / 2, push, qrSize, qrSize);
						Place(qr, 22, 22, qrSize - 44, qrSize - 44);
						push += qrSize + 14;
					}
					int deep = stripe >= 420 ? 34 : 62;
					Place(scanTitle, pad, push, stripe, deep);
					push += deep + 2;
					Place(scanSub, pad, push, stripe, 26);
					push += 32;
					if (copy != null) push += copy(pad, push, stripe) + 4;
					measuring = push;
				}
				// The card is as tall as its content plus the steps row; in columns it is
				// stretched to the summary's height so both cards end together.
				int flow = Math.Max(measuring + 12 + stepHeight + pad, columns ? needed : 0);
				int center = flow - pad - stepHeight;
				int segment = 20;
				// Four equal step cells with three 20-unit arrow gaps; with a 505-unit stripe each
				// cell is 111 units.
				int piece = (stripe - 3 * segment) / 4;
				for (int index = 0; index < 4; index++) {
					int begin = pad + index * (piece + segment);
					Place(stepIcons[index], begin + piece / 2 - 16, center, 32, 32);
					Place(stepLabels[index], begin - 6, center + 38, piece + 12, stepHeight - 38);
					if (index < 3) Place(arrows[index], begin + piece, center + 8, segment, 18);
				}
				Place(box, gutter, top, amount, flow);
				if (columns) Place(summary, gutter + amount + gap, top, reserved, Math.Max(needed, flow));
				else Place(summary, gutter, top + flow + 18, reserved, needed);
				int after = columns ? top + flow + 18 : top + flow + 18 + needed + 18;
				// The countdown sits at the right of the status card from 640 units; otherwise it
				// goes below the text and the card grows from 108 to 196 units.
				bool lateral = limit != null && span >= 640;
				int startup = narrow ? 88 : 104;
				int side = limit == null || lateral ? 108 : 196;
				Place(status, gutter, after, span, side);
				Place(spinner, narrow ? 20 : 24, 24, narrow ? 52 : 60, narrow ? 52 : 60);
				int width = lateral ? span - startup - 24 - 252 : span - startup - 24;
				Place(waiting, startup, 20, width, 34);
				Place(detail, startup, 56, width, 44);
				if (limit != null) {
					if (lateral) Place(limit, span - 24 - 236, 16, 236, 76);
					else Place(limit, startup, 108, Math.Min(260, span - startup - 24), 76);
					Place(clock, 16, 24, 28, 28);
					Place(limitTitle, 56, 12, 170, 22);
					Place(countdown, 56, 34, 172, 36);
				}
				after += side + 18;
				// From 720 units the three perks share one row split by two dividers; below that
				// they stack and the dividers are hidden.
				if (span >= 720) {
					int cell = span / 3;
					for (int index = 0; index < 3; index++) features[index](gutter + index * cell + (index > 0 ? 26 : 0), after, cell - (index > 0 ? 38 : 12));
					Place(dividers[0], gutter + cell, after + 4, 1, 48);
					Place(dividers[1], gutter + 2 * cell, after + 4, 1, 48);
					dividers[0].Visible = dividers[1].Visible = true;
					after += 58;
				} else {
					dividers[0].Visible = dividers[1].Visible = false;
					for (int index = 0; index < 3; index++) after += features[index](gutter, after, span);
				}
				after += 8; Place(bottom, gutter, after, span, 1);
				after += 16; Place(back, w / 2 - 125, after, 250, 50);
				return after + 50 + 18;
			});
		}

		// Resumo do pedido ao lado do Pix: produto, total e ID do pedido.
		private Func<int, int> PixSummary(Plate box) {
			Glyph cart = GlyphIn(box, "cart", White);
			Label title = LabelIn(box, "Resumo do pedido", 16, true);
			Panel rule1 = Rule(box);
			Poster thumb = new Poster(false);
			box.Controls.Add(thumb);
			Label name = LabelIn(box, "HOSPZU", 13.5f, true);
			Label kind = LabelIn(box, "Jogo Base", 10.5f, false, Soft);
			Glyph windows = GlyphIn(box, "windows", Soft);
			Label windowsText = LabelIn(box, "PC (Windows)", 10, false, Soft);
			Panel rule2 = Rule(box);
			// The amount prefers the order's server total and falls back to the catalog price. It
			// is read once when the summary is built, so ShowPix updates orderTotal before
			// building the page.
			string amount = orderTotal ?? priceText ?? "—";
			Label subtotalLabel = LabelIn(box, "Subtotal", 11, false, Soft);
			Label subtotal = LabelIn(box, amount, 11, false, Soft, ContentAlignment.MiddleRight);
			Label feeLabel = LabelIn(box, "Taxa de transação", 11, false, Soft);
			Label fee = LabelIn(box, "R$ 0,00", 11, false, Soft, ContentAlignment.MiddleRight);
			Plate totalBox = PlateIn(box, Plate.Look.Inset);
			Label totalLabel = LabelIn(totalBox, "Total a pagar", 14, true);
			Label total = LabelIn(totalBox, amount, 20, true, Lime, ContentAlignment.MiddleRight);
			// The order id is copied in now; a later change to orderId does not update this box.
			Func<int, int, int, int> id = CopyBox(box, "ID do pedido", orderId, "Copiar", true);
			return delegate(int width) {
				// Narrow summaries below 360 units use 18 units of padding instead of 24.
				int pad = width >= 360 ? 24 : 18;
				int span = width - 2 * pad;
				int poster = Math.Min(110, span / 3);
				int beside = pad + poster + 14;
				int reserve = Math.Min(150, span / 2);
				Place(cart, pad, 22, 26, 26); Place(title, pad + 38, 18, span - 38, 34);
				Place(rule1, pad, 64, span, 1);
				Place(thumb, pad, 78, poster, 60);
				Place(name, beside, 78, span - poster - 14, 26); Place(kind, beside, 104, span - poster - 14, 22);
				Place(windows, beside, 129, 16, 16); Place(windowsText, beside + 24, 126, span - poster - 38, 22);
				Place(rule2, pad, 154, span, 1);
				Place(subtotalLabel, pad, 166, span - reserve, 26); Place(subtotal, width - pad - reserve, 166, reserve, 26);
				Place(feeLabel, pad, 194, span - reserve, 26); Place(fee, width - pad - reserve, 194, reserve, 26);
				Place(totalBox, pad, 228, span, 56);
				int charge = Math.Min(170, span / 2);
				Place(totalLabel, 16, 6, span - charge - 24, 44);
				Place(total, span - charge - 14, 4, charge, 48);
				int top = 298;
				top += id(pad, top, span);
				return top + pad;
			};
		}

		/// <summary>
		/// Builds the confirmation page: success mark, order id with a copy button, purchase date
		/// and time, the payment id when valid, the product card with the paid amount, the e-mail
		/// note, the library and close buttons, and footer links. The library button sets
		/// openLibrary and closes with OK; Enter presses it and Escape presses close.
		/// </summary>
		private void ShowReceipt(Dictionary<string, object> result) {
			BeginPage(true);
			Text = "Eltavan Studio · Compra confirmada";
			Logo logo = new Logo();
			page.Controls.Add(logo);
			SuccessMark mark = new SuccessMark();
			page.Controls.Add(mark);
			Heading heading = new Heading("Obrigado pela sua", White, "compra!", Lime, true);
			page.Controls.Add(heading);
			Label subtitle = LabelIn(page, "HOSPZU já está liberado na sua biblioteca. A confirmação e os detalhes da compra foram enviados para o seu e-mail.", 12, false, Soft, ContentAlignment.TopCenter);
			Plate meta = PlateIn(page, Plate.Look.Solid);
			Glyph receiptIcon = GlyphIn(meta, "receipt", White);
			Label idCaption = LabelIn(meta, "Número do pedido", 10, false, Soft);
			TextBox idField = new TextBox { ReadOnly = true, AccessibleName = "ID do pedido", Text = orderId ?? "", BorderStyle = BorderStyle.None, Font = StudioDesign.Face(11, true, "Consolas"), ForeColor = White, BackColor = Raised, TabStop = true };
			meta.Controls.Add(idField);
			CheckoutButton idCopy = CopyButton("ID do pedido", orderId, "Copiar", idField);
			meta.Controls.Add(idCopy);
			// A missing or invalid confirmed_at shows a dash for both the date and the time.
			DateTime? purchased = ServerTime(result, "confirmed_at");
			Panel line1 = Rule(meta);
			Panel line2 = Rule(meta);
			Glyph dateIcon = GlyphIn(meta, "calendar", White);
			Label dateCaption = LabelIn(meta, "Data da compra", 10, false, Soft);
			Label date = LabelIn(meta, purchased == null ? "—" : purchased.Value.ToString("dd 'de' MMM'.' 'de' yyyy", Brazil), 13.5f, true);
			Glyph timeIcon = GlyphIn(meta, "clock", White);
			Label timeCaption = LabelIn(meta, "Horário", 10, false, Soft);
			Label time = LabelIn(meta, purchased == null ? "—" : purchased.Value.ToString("HH:mm", Brazil) + " (Brasília)", 13.5f, true);
			// A cobrança do Asaas só aparece quando o pedido traz um identificador válido.
			string sender = Store.Text(result, "asaas_payment_id");
			// The payment row is created only for ids that start with pay_ and have 1 to 100
			// letters, digits, underscores or hyphens.
			bool bank = sender != null && Regex.IsMatch(sender, @"\Apay_[A-Za-z0-9_-]{1,100}\z");
			Panel bankLine = null;
			Label bankCaption = null;
			TextBox bankField = null;
			CheckoutButton bankCopy = null;
			if (bank) {
				bankLine = Rule(meta);
				bankCaption = LabelIn(meta, "Cobrança Asaas", 9.5f, false, Soft);
				bankField = new TextBox { ReadOnly = true, AccessibleName = "ID da cobrança Asaas", Text = sender, BorderStyle = BorderStyle.None, Font = StudioDesign.Face(10, false, "Consolas"), ForeColor = Soft, BackColor = Raised, TabStop = true };
				meta.Controls.Add(bankField);
				bankCopy = CopyButton("ID da cobrança Asaas", sender, "Copiar", bankField);
				meta.Controls.Add(bankCopy);
			}
			Plate product = PlateIn(page, Plate.Look.Glass);
			Poster cover = new Poster(false);
			product.Controls.Add(cover);
			Pill tag = new Pill("Jogo Base", Pill.Tone.Green, null);
			product.Controls.Add(tag);
			Label name = LabelIn(product, "HOSPZU", 24, true);
			Label type = LabelIn(product, "Franquia principal", 11.5f, false, Soft);
			Glyph windows = GlyphIn(product, "windows", Soft);
			Label windowsText = LabelIn(product, "PC (Windows)", 10.5f, false, Soft);
			// Without a server total the card shows a confirmation phrase instead of a price.
			Label paid = LabelIn(product, orderTotal ?? "Pix confirmado", 24, true, White, ContentAlignment.MiddleRight);
			Pill approved = new Pill("Pagamento aprovado", Pill.Tone.Outline, "checkfill");
			product.Controls.Add(approved);
			Glyph pix = GlyphIn(product, "pix", PixTeal);
			Label pixText = LabelIn(product, "PIX", 13, true);
			Plate mail = PlateIn(page, Plate.Look.Accent);
			Glyph envelope = GlyphIn(mail, "mailcheck", Lime);
			Label mailTitle = LabelIn(mail, "Detalhes enviados por e-mail", 14.5f, true);
			Label mailText = LabelIn(mail, String.IsNullOrWhiteSpace(accountEmail) ? "Você receberá o recibo e as instruções de acesso no e-mail da sua conta." : "Você receberá o recibo e as instruções de acesso em " + accountEmail + ".", 11, false, Soft, ContentAlignment.TopLeft);
			CheckoutButton library = CheckoutAction("Ir para a minha biblioteca", CheckoutButton.Kind.Primary, "gamepad");
			library.Click += delegate { openLibrary = true; DialogResult = DialogResult.OK; };
			CheckoutButton close = CheckoutAction("Voltar para a loja", CheckoutButton.Kind.Secondary, "chevron-left");
			close.DialogResult = DialogResult.OK;
			page.Controls.Add(library);
			page.Controls.Add(close);
			AcceptButton = library;
			CancelButton = close;
			Panel footerLine = Rule(page);
			Logo footerLogo = new Logo();
			page.Controls.Add(footerLogo);
			FooterLink[] links = {
				new FooterLink("Suporte", "headset", "https://loja.example/suporte/"),
				new FooterLink("Política de reembolso", "refund", "https://loja.example/termos/#reembolso"),
				new FooterLink("Fale conosco", "mail", "https://loja.example/suporte/#contato")
			};
			foreach (FooterLink link in links) page.Controls.Add(link);
			Panel[] separators = new Panel[links.Length - 1];
			for (int index = 0; index < separators.Length; index++) separators[index] = Rule(page);
			FinishPage(delegate(int w) {
				int gutter = Gutter(w);
				int span = w - 2 * gutter;
				// From 720 units the order id, date and time share one row of 44, 28 and 28
				// percent; narrower cards stack them and grow from 100 to 222 units.
				bool drawn = span >= 720;
				page.ArtHeight = Px(390);    // Só a fachada: a capa do jogo fica no cartão.
				Place(logo, gutter, 20, 176, 40);
				Place(mark, w / 2 - 54, 18, 108, 108);
				heading.Font = StudioDesign.Face(w < 640 ? 24 : 32, true);
				Place(heading, gutter, 128, span, 58);
				Place(subtitle, gutter + 24, 186, span - 48, 52);
				int y = 246;
				int top;
				// The id field's height comes from its font, so it is measured in logical units
				// before placing.
				int form = (int)Math.Ceiling(idField.PreferredHeight / scale);
				if (drawn) {
					int proof = (int)(span * 0.44);
					int rest = (span - proof) / 2;
					int column = span - proof - rest;
					Place(receiptIcon, 26, 31, 34, 34);
					Place(idCaption, 76, 20, proof - 96, 22);
					Place(idField, 76, 48, proof - 140, form);
					Place(idCopy, proof - 58, 40, 36, 36);
					Place(line1, proof, 24, 1, 52);
					Place(line2, proof + rest, 24, 1, 52);
					Place(dateIcon, proof + 26, 33, 30, 30);
					Place(dateCaption, proof + 70, 20, rest - 84, 22);
					Place(date, proof + 70, 44, rest - 84, 32);
					Place(timeIcon, proof + rest + 26, 33, 30, 30);
					Place(timeCaption, proof + rest + 70, 20, column - 84, 22);
					Place(time, proof + rest + 70, 44, column - 84, 32);
					top = 100;
				} else {
					Place(receiptIcon, 22, 24, 30, 30);
					Place(idCaption, 66, 14, span - 66 - 70, 22);
					Place(idField, 66, 40, span - 66 - 70, form);
					Place(idCopy, span - 56, 30, 36, 36);
					Place(line1, 22, 76, span - 44, 1);
					Place(dateIcon, 22, 96, 30, 30);
					Place(dateCaption, 66, 86, span - 88, 22);
					Place(date, 66, 108, span - 88, 30);
					Place(line2, 22, 148, span - 44, 1);
					Place(timeIcon, 22, 168, 30, 30);
					Place(timeCaption, 66, 158, span - 88, 22);
					Place(time, 66, 180, span - 88, 30);
					top = 222;
				}
				if (bankField != null) {
					form = (int)Math.Ceiling(bankField.PreferredHeight / scale);
					Place(bankLine, 22, top, span - 44, 1);
					Place(bankCaption, 26, top + 12, 140, 26);
					Place(bankField, 170, top + 15 + (22 - form) / 2, span - 170 - 70, form);
					Place(bankCopy, span - 56, top + 7, 36, 36);
					// The payment row adds 52 units to the card and is placed after the layout
					// branch, so it works for both arrangements.
					top += 52;
				}
				Place(meta, gutter, y, span, top);
				y += top + 16;
				int pane;
				if (drawn) {
					pane = 152;
					int art = Math.Min(250, (int)(span * 0.27));
					Place(product, gutter, y, span, pane);
					Place(cover, 12, 12, art, pane - 24);
					int left = art + 34;
					int width = 240;
					int reach = span - left - width - 24;
					Place(tag, left, 18, Natural(tag), 28);
					Place(name, left - 5, 48, reach + 5, 42);
					Place(type, left, 88, reach, 26);
					Place(windows, left, pane - 38, 18, 18);
					Place(windowsText, left + 28, pane - 42, 150, 26);
					paid.TextAlign = ContentAlignment.MiddleRight;
					Place(paid, span - 24 - width, 18, width, 46);
					int stamp = Natural(approved);
					Place(approved, span - 24 - stamp, 70, stamp, 36);
					pix.Visible = pixText.Visible = true;
					Place(pix, span - 24 - 82, pane - 44, 26, 26);
					Place(pixText, span - 24 - 50, pane - 46, 50, 30);
				} else {
					int art = (int)Math.Min(170, (span - 24) * 0.45);
					int left = art + 24;
					int width = span - 44;
					pane = left + 178;
					Place(product, gutter, y, span, pane);
					Place(cover, 12, 12, span - 24, art);
					Place(tag, 22, left, Natural(tag), 28);
					Place(name, 17, left + 32, width + 5, 40); Place(type, 22, left + 72, width, 26);
					Place(windows, 22, left + 106, 18, 18); Place(windowsText, 50, left + 102, 150, 26);
					paid.TextAlign = ContentAlignment.MiddleLeft;
					Place(paid, 22, left + 132, Math.Max(10, width / 2), 40);
					int stamp = Natural(approved);
					Place(approved, span - 22 - stamp, left + 134, stamp, 36);
					pix.Visible = pixText.Visible = false;
				}
				y += pane + 14;
				Place(mail, gutter, y, span, 86);
				Place(envelope, 24, 16, 54, 54);
				Place(mailTitle, 98, 12, span - 120, 32);
				Place(mailText, 98, 46, span - 120, 36);
				y += 108;
				if (span >= 640) {
					const int libraryWidth = 320;
					const int closeWidth = 280;
					int left = gutter + (span - libraryWidth - closeWidth - 20) / 2;
					Place(library, left, y, libraryWidth, 58);
					Place(close, left + libraryWidth + 20, y, closeWidth, 58);
					y += 58;
				} else {
					Place(library, gutter, y, span, 56);
					Place(close, gutter, y + 68, span, 56);
					y += 124;
				}
				y += 22; Place(footerLine, gutter, y, span, 1);
				y += 14;
				Place(footerLogo, gutter, y, 150, 34);
				// As palavras curtas do rodapé formam sempre a mesma fileira: se sobrar
				// largura ela fica colada à direita, senão voltam na ordem de leitura.
				int needed = 0;
				foreach (FooterLink link in links) needed += Natural(link);
				needed += separators.Length * 48;
				// The footer row stays on one line, aligned right, only if the links plus 48 units
				// per separator fit in the span minus 160 units reserved for the logo.
				bool joined = span - 160 >= needed;
				foreach (Panel bar in separators) bar.Visible = joined;
				if (joined) {
					int right = w - gutter;
					// Links are placed from the right edge backwards, so the last link ends at the
					// gutter; a separator sits 24 units from each neighbour.
					for (int index = links.Length - 1; index >= 0; index--) {
						int wide = Natural(links[index]);
						right -= wide;
						Place(links[index], right, y + 3, wide, 28);
						if (index > 0) { right -= 24; Place(separators[index - 1], right, y + 4, 1, 26); right -= 24; }
					}
					return y + 34 + 16;
				}
				// Otherwise the links start on a new line below the logo and wrap to another
				// 34-unit line when the next one would cross the right gutter.
				int x = gutter;
				y += 46;
				foreach (FooterLink link in links) {
					int wide = Natural(link);
					if (x + wide > w - gutter) { x = gutter; y += 34; }
					Place(link, x, y, wide, 28);
					x += wide + 24;
				}
				return y + 28 + 24;
			});
		}

		/// <summary>
		/// Converts server seconds to the time shown as Brasília by subtracting three hours; zero,
		/// negatives and values past the upper bound give null.
		/// </summary>
		private static DateTime? Brasilia(long seconds) {
			return seconds > 0 && seconds <= 253402300799 ? Epoch.AddSeconds(seconds).AddHours(-3) : null;
		}

		private static DateTime? ServerTime(Dictionary<string, object> data, string key) {
			object value;
			// Only int or long values are accepted, so a number that arrives as another type or as
			// text is treated as missing.
			return data.TryGetValue(key, out value) && (value is int || value is long) ? Brasilia(Convert.ToInt64(value)) : null;
		}

		/// <summary>
		/// Reads expires_at as a UTC deadline without any shift, because Animate compares it with
		/// UtcNow; the three-hour shift happens only when Remaining formats it.
		/// </summary>
		private static DateTime? Deadline(Dictionary<string, object> data) {
			object value;
			if (data != null && data.TryGetValue("expires_at", out value) && (value is int || value is long)) {
				long seconds = Convert.ToInt64(value);
				if (seconds > 0 && seconds <= 253402300799) return Epoch.AddSeconds(seconds);
			}
			return null;
		}

		// O valor do pedido chega em centavos: só vira texto quando é real e maior que zero.
		private static string Amount(Dictionary<string, object> data) {
			object value;
			// The currency must be BRL and the amount an int or long; otherwise the caller keeps
			// the total it had.
			if (Store.Text(data, "currency") != "BRL" || !data.TryGetValue("amount", out value) || !(value is int || value is long)) return null;
			long cents = Convert.ToInt64(value);
			// Cents are divided as decimal to avoid rounding; 3990 becomes R$ 39,90, while zero or
			// a negative amount gives null.
			return cents > 0 ? "R$ " + ((decimal)cents / 100).ToString("N2", Brazil) : null;
		}

		/// <summary>
		/// Parses a displayed price in pt-BR form after removing the currency sign and turning
		/// no-break spaces into plain spaces; R$ 1.234,56 gives 1234.56. Zero and negatives count
		/// as failure.
		/// </summary>
		private static bool TryMoney(string text, out decimal value) {
			value = 0;
			if (String.IsNullOrWhiteSpace(text)) return false;
			string digits = text.Replace("R$", "").Replace('\u00A0', ' ').Trim();
			return Decimal.TryParse(digits, NumberStyles.Number, Brazil, out value) && value > 0;
		}

		private static string Money(decimal value) { return "R$ " + value.ToString("N2", Brazil); }

		// O e-mail e o total que chegam do pedido aparecem no recibo e no resumo;
		// valores ausentes ou suspeitos são ignorados.
		private void UpdateOrderPresentation(Dictionary<string, object> data) {
			// Each value replaces the stored one only when it is valid, so a later answer that
			// lacks a field keeps the earlier total or e-mail.
			string amount = Amount(data);
			if (amount != null) orderTotal = amount;
			string email = Store.Text(data, "email");
			// The e-mail is taken only when it is not blank, at most 254 characters long, and free
			// of line breaks and null characters, since it is placed inside the receipt text.
			if (!String.IsNullOrWhiteSpace(email) && email.Length <= 254 && email.IndexOfAny(new char[] { '\r', '\n', '\0' }) < 0) accountEmail = email;
		}
	}
}
