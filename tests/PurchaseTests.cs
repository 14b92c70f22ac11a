/*
 * Drives buying, order polling, refunds and expansion installs through the launcher's checkout and
 * refund dialogs. Each dialog is handled by code registered before the click that opens it. That
 * code uses nested waits, first for the page to be ready and then for the next state, and records
 * what it saw in locals. The outer test asserts on those locals after the launcher goes idle.
 * Orders are made through the launcher's own Store, and StandIn admin calls mark them paid or
 * change the price, so the launcher meets these changes as a user would.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Eltavan.Studio.Tests;

/// <summary>Jobs 8, 9, 12 and 16: buying by Pix, the background refresh, refunds and expansions.</summary>
public class PurchaseTests
{
    static Launcher SignedIn()
    {
        var launcher = Ui.Open();
        AccountTests.SignIn(launcher);
        return launcher;
    }

    /// <summary>
    /// Only a visible, enabled button with the exact caption counts. Null means the page is not
    /// ready yet, which lets callers use the result as a wait condition.
    /// </summary>
    static Button Shown(Control root, string text) => Ui.All(root).OfType<Button>().FirstOrDefault(item => item.Text == text && item.Visible && item.Enabled);

    /// <summary>Fills the buyer page of the open checkout and sends it; calls shown with the order id once the Pix shows.</summary>
    static void Buy(LauncherCheckout checkout, Action<string> shown)
    {
        Ui.During(() =>
        {
            // Returning false while the send button is missing keeps waiting for the buyer page.
            var send = Shown(checkout, "Continuar com o Pix");
            if (send == null) return false;
            var inputs = Ui.Field<Dictionary<string, TextBox>>(checkout, "inputs");
            inputs["full_name"].Text = "Helena Duarte";
            inputs["cpf"].Text = "12345678909";
            // The CPF box formats the eleven typed digits, so they read back with dots and a dash.
            Assert.Equal("123.456.789-09", inputs["cpf"].Text);
            send.PerformClick();
            Ui.During(() =>
            {
                // orderId becomes non-null only once the Pix is shown, so it is the signal to hand
                // over to shown.
                var id = Ui.Field<string>(checkout, "orderId");
                if (id == null) return false;
                shown(id);
                return true;
            });
            return true;
        });
    }

    [Fact]
    public void APixPurchaseEndsInTheReceiptAndTheOwnedLibrary()
    {
        StandIn.Reset();
        Ui.Run(() =>
        {
            var launcher = SignedIn();
            bool receipt = false, enterOnLink = false;
            Ui.WhenOpen<LauncherCheckout>(checkout => Buy(checkout, id =>
            {
                // The Pix page must show a QR image, found by its accessible name.
                Assert.Contains(Ui.All(checkout).OfType<PictureBox>(), picture => picture.AccessibleName == "QR Code Pix" && picture.Image != null);
                // Marking the order paid in the store should move the open checkout on to its
                // receipt page.
                StandIn.Admin("orders/" + id + "/paid");
                Ui.During(() =>
                {
                    var library = Shown(checkout, "Ir para a minha biblioteca");
                    if (library == null) return false;
                    // Enter on a focused footer link is the link's, not the accept button's.
                    var link = Ui.Find<Control>(checkout, item => item.Text == "Suporte");
                    link.Focus();
                    var enter = Message.Create(link.Handle, 0x100, (IntPtr)Keys.Return, IntPtr.Zero);
                    // The Return message built for the focused link goes through its
                    // preprocessing. The check passes only if the message is not consumed there
                    // and openLibrary stays false.
                    enterOnLink = link.PreProcessControlMessage(ref enter) != PreProcessControlState.MessageProcessed && !Ui.Field<bool>(checkout, "openLibrary");
                    receipt = true;
                    // The library button is clicked only after the link check, so openLibrary was
                    // still false when it was read.
                    library.PerformClick();
                    return true;
                });
            }));
            // The buy button sits below the home showcase's direct children, so every nested
            // control is searched.
            Ui.Click(Ui.Field<ShowcasePage>(launcher, "homeShowcase").Controls.Cast<Control>().SelectMany(Ui.All).OfType<Button>().First(item => item.Text == "Comprar agora"));
            Ui.Until(() => receipt && !Ui.Field<bool>(launcher, "busy"), "o recibo e a biblioteca", 90);
            Assert.True(enterOnLink);
            // The purchase ends on the library page (tab 0), with the game available and its
            // button offering the download.
            Assert.Equal(LibraryState.Available, Ui.Field<LibraryState>(launcher, "lastState"));
            Assert.Equal(0, Ui.Field<int>(launcher, "tab"));
            Assert.Equal("Baixar HOSPZU", Ui.Field<Button>(launcher, "game").Text);
            Ui.Close(launcher);
        });
    }

    /// <summary>A pending Pix order made through the launcher's own store session.</summary>
    static string PendingOrder(Launcher launcher)
    {
        var store = Ui.Field<Store>(launcher, "store");
        // The checkout call runs on a worker task and its result is awaited. The expected amount
        // of 4990 cents matches the R$ 49,90 catalogue price.
        var order = System.Threading.Tasks.Task.Run(() => store.Json("checkout", new { product = "hospzu", billing_type = "PIX", pix_checkout = true, customer = new { full_name = "Helena Duarte", cpf = "123.456.789-09" }, expected_amount_cents = 4990 })).Result;
        // The new order's id is read from the response's id field.
        return (string)order["id"];
    }

    [Fact]
    public void ThePollTimerTurnsAPaidPendingOrderIntoTheOwnedGame()
    {
        StandIn.Reset();
        Ui.Run(() =>
        {
            var launcher = SignedIn();
            var order = PendingOrder(launcher);
            Ui.Click(Ui.Field<Button>(launcher, "refresh"));
            // A pending order turns the product page's buy button into a way back to its Pix.
            Ui.Until(() => Ui.Field<LibraryState>(launcher, "lastState") == LibraryState.Pending && !Ui.Field<bool>(launcher, "busy"), "o pedido pendente");
            Assert.Equal("Ver Pix do pedido", Ui.Field<Button>(launcher, "storeBuy").Text);
            string resumed = null;
            Ui.WhenOpen<LauncherCheckout>(checkout => Ui.During(() =>
            {
                resumed = Ui.Field<string>(checkout, "orderId");
                if (resumed == null) return false;
                // Closing as soon as the id is known leaves the order pending for the polling step
                // that follows.
                checkout.Close();
                return true;
            }));
            BrowseTests.ShowProductPage(launcher);
            Ui.Click(Ui.Field<Button>(launcher, "storeBuy"));
            Ui.Until(() => resumed != null && !Ui.Field<bool>(launcher, "busy"), "o Pix do pedido retomado");
            Assert.Equal(order, resumed);
            StandIn.Admin("orders/" + order + "/paid");
            // Nothing is clicked after the payment, so only the background poll can notice it; it
            // has 60 seconds.
            Ui.Until(() => Ui.Field<LibraryState>(launcher, "lastState") == LibraryState.Available, "a atualização em segundo plano", 60);
            Ui.Close(launcher);
        });
    }

    [Fact]
    public void ARefundFromTheOrdersPageGivesTheRequestNumberAndTheRowShowsItInReview()
    {
        StandIn.Reset();
        Ui.Run(() =>
        {
            var launcher = SignedIn();
            // The order is paid at once, so the orders page can offer a refund for it.
            StandIn.Admin("orders/" + PendingOrder(launcher) + "/paid");
            Ui.Click(Ui.Find<NavButton>(launcher, item => item.Text == "Meus pedidos"));
            Ui.Click(Ui.Field<Button>(launcher, "refresh"));
            var action = Ui.Field<Button>(launcher, "refundAction");
            Ui.Until(() => action.Visible && action.Enabled, "o botão de reembolso");
            // The first reference box holds the checkout session id and the second the payment id,
            // told apart by their prefixes.
            var ids = Ui.All(Ui.Field<OrderReferences>(launcher, "historyIds")).OfType<TextBox>().Select(box => box.Text).ToArray();
            Assert.StartsWith("cs_", ids[0]);
            Assert.StartsWith("pay_", ids[1]);
            string number = null;
            Ui.WhenOpen<RefundRequestDialog>(dialog =>
            {
                Ui.RaiseClick(Ui.All(dialog).OfType<ReasonCard>().First(item => item.Code == "engano"));
                Ui.Field<TextBox>(dialog, "details").Text = "Comprei sem querer pelo launcher.";
                Shown(dialog, "Enviar solicitação").PerformClick();
                Ui.During(() =>
                {
                    var close = Shown(dialog, "Fechar");
                    if (close == null) return false;
                    // The request number is the first text box that starts with REE-, and the
                    // pattern below requires exactly eight upper-case hex digits after it.
                    number = Ui.All(dialog).OfType<TextBox>().Select(box => box.Text).FirstOrDefault(text => text.StartsWith("REE-"));
                    close.PerformClick();
                    return true;
                });
            });
            Ui.Click(action);
            Ui.Until(() => number != null && !Ui.Field<bool>(launcher, "busy"), "o número da solicitação", 60);
            Assert.Matches(@"\AREE-[0-9A-F]{8}\z", number);
            Ui.Until(() => Ui.Field<Label>(launcher, "refundState").Text == "Reembolso em análise", "a linha em análise");
            // Once a request is under review, the refund button is hidden.
            Assert.False(action.Visible);
            Ui.Close(launcher);
        });
    }

    [Fact]
    public void AnOwnedExpansionInstallsFromItsLibraryButton()
    {
        StandIn.Reset();
        // The expansion grant adds to the game that OwnedLibrary grants.
        StandIn.Grant("o-vigia");
        Ui.Run(() =>
        {
            var launcher = GameTests.OwnedLibrary();
            var button = Ui.Button(launcher, "Baixar O Vigia");
            Ui.Until(() => button.Enabled, "o botão da expansão");
            Ui.Click(button);
            Ui.Until(() => Ui.Field<Label>(launcher, "footer").Text == "O Vigia instalado.", "a expansão instalada", 90);
            var folder = System.IO.Path.Combine(Installation.Root, "games", "o-vigia");
            // The expansion's folder holds exactly one version folder, and that folder carries the
            // installed marker file.
            Assert.Single(System.IO.Directory.GetDirectories(folder), path => System.IO.File.Exists(System.IO.Path.Combine(path, ".eltavan-installed")));
            Ui.Close(launcher);
        });
    }

    [Fact]
    public void AChangedPriceReloadsTheBuyerPageWithTheNewTotal()
    {
        StandIn.Reset();
        Ui.Run(() =>
        {
            var launcher = SignedIn();
            string note = null, name = null, price = null;
            Ui.WhenOpen<LauncherCheckout>(checkout => Ui.During(() =>
            {
                var send = Shown(checkout, "Continuar com o Pix");
                if (send == null) return false;
                // The price changes after the buyer page is shown but before sending, so the send
                // meets a different total.
                StandIn.Admin("price", new { price_cents = 5490 });
                var inputs = Ui.Field<Dictionary<string, TextBox>>(checkout, "inputs");
                inputs["full_name"].Text = "Helena Duarte";
                inputs["cpf"].Text = "12345678909";
                send.PerformClick();
                Ui.During(() =>
                {
                    // Once sending is false, the send attempt is over and the buyer page has been
                    // loaded again.
                    if (Ui.Field<bool>(checkout, "sending")) return false;
                    note = Ui.Field<Label>(checkout, "note").Text;
                    name = Ui.Field<Dictionary<string, TextBox>>(checkout, "inputs")["full_name"].Text;
                    price = Ui.Field<string>(checkout, "priceText");
                    checkout.Close();
                    return true;
                });
                return true;
            }));
            Ui.Click(Ui.Field<ShowcasePage>(launcher, "homeShowcase").Controls.Cast<Control>().SelectMany(Ui.All).OfType<Button>().First(item => item.Text == "Comprar agora"));
            Ui.Until(() => note != null && !Ui.Field<bool>(launcher, "busy"), "o aviso do preço", 60);
            Assert.Equal("O preço mudou. Confira o novo total antes de continuar.", note);
            // The typed name survives the reload, and the new 5490 cents show as R$ 54,90.
            Assert.Equal("Helena Duarte", name);
            Assert.Equal("R$ 54,90", price);
            // No order was placed, so the library stays Missing.
            Assert.Equal(LibraryState.Missing, Ui.Field<LibraryState>(launcher, "lastState"));
            Ui.Close(launcher);
        });
    }

    [Fact]
    public void TheRefundDialogShowsTheStoresRefusalsAndLocksWhereARetryCannotHelp()
    {
        StandIn.Reset();
        Ui.Run(() =>
        {
            var launcher = SignedIn();
            var store = Ui.Field<Store>(launcher, "store");
            // Two orders are made: this one stays unpaid, and the next is paid and gets a refund
            // request before any dialog opens.
            var canceled = PendingOrder(launcher);
            var paid = PendingOrder(launcher);
            StandIn.Admin("orders/" + paid + "/paid");
            // The refund request runs on a worker task and is waited for, so the paid order
            // already has a request when the dialog tries again.
            System.Threading.Tasks.Task.Run(() => store.RequestRefund(paid, "engano", "Comprei sem querer pelo launcher.")).Wait();

            (string Problem, bool Send, bool Refresh) Attempt(Store client, string id)
            {
                // Attempt opens the dialog for an order through the given client and submits a
                // reason. It returns the problem text, whether send is still enabled, and the
                // refresh flag that ShowFor sets.
                string problem = null;
                bool send = false;
                Ui.WhenOpen<RefundRequestDialog>(dialog =>
                {
                    Ui.RaiseClick(Ui.All(dialog).OfType<ReasonCard>().First(card => card.Code == "engano"));
                    Ui.Field<TextBox>(dialog, "details").Text = "Comprei sem querer pelo launcher.";
                    Shown(dialog, "Enviar solicitação").PerformClick();
                    Ui.During(() =>
                    {
                        if (Ui.Field<bool>(dialog, "sending")) return false;
                        problem = Ui.Field<Label>(dialog, "problem").Text;
                        send = Ui.Field<Control>(dialog, "send").Enabled;
                        dialog.Close();
                        return true;
                    });
                });
                // The handler closes the dialog before ShowFor returns, so problem and send
                // already hold their values here.
                RefundRequestDialog.ShowFor(launcher, client, new StoreOrder { Id = id, Product = "hospzu", Status = "paid" }, out var refresh);
                return (problem, send, refresh);
            }

            // Refusals that a retry cannot change disable send, while an expired session leaves it
            // enabled because signing in again can help; every case asks the caller to refresh.
            Assert.Equal(("Já existe uma solicitação de reembolso para este pedido.", false, true), Attempt(store, paid));
            Assert.Equal(("Este pedido não pode ser reembolsado.", false, true), Attempt(store, canceled));
            // An id of the right shape that matches no order gives the not-found message.
            Assert.Equal(("Pedido não encontrado nesta conta.", false, true), Attempt(store, "cs_" + new string('0', 32)));
            Assert.Equal(("Entre novamente com o e-mail e a senha da loja.", true, true), Attempt(new Store { Token = "expirado" }, paid));
            Ui.Close(launcher);
        });
    }
}
