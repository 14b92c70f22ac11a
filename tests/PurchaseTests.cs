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

    static Button Shown(Control root, string text) => Ui.All(root).OfType<Button>().FirstOrDefault(item => item.Text == text && item.Visible && item.Enabled);

    /// <summary>Fills the buyer page of the open checkout and sends it; returns the order id once the Pix shows.</summary>
    static void Buy(LauncherCheckout checkout, System.Action<string> shown)
    {
        Ui.During(() =>
        {
            var send = Shown(checkout, "Continuar com o Pix");
            if (send == null) return false;
            var inputs = Ui.Field<Dictionary<string, TextBox>>(checkout, "inputs");
            inputs["full_name"].Text = "Helena Duarte";
            inputs["cpf"].Text = "12345678909";
            Assert.Equal("123.456.789-09", inputs["cpf"].Text);
            send.PerformClick();
            Ui.During(() =>
            {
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
            string order = null;
            bool receipt = false;
            Ui.WhenOpen<LauncherCheckout>(checkout => Buy(checkout, id =>
            {
                order = id;
                Assert.Contains(Ui.All(checkout).OfType<PictureBox>(), picture => picture.AccessibleName == "QR Code Pix" && picture.Image != null);
                StandIn.Admin("orders/" + id + "/paid");
                Ui.During(() =>
                {
                    var library = Shown(checkout, "Ir para a minha biblioteca");
                    if (library == null) return false;
                    receipt = true;
                    library.PerformClick();
                    return true;
                });
            }));
            Ui.Click(Ui.Field<ShowcasePage>(launcher, "homeShowcase").Controls.Cast<Control>().SelectMany(Ui.All).OfType<Button>().First(item => item.Text == "Comprar agora"));
            Ui.Until(() => receipt && !Ui.Field<bool>(launcher, "busy"), "o recibo e a biblioteca", 90);
            Assert.StartsWith("cs_", order);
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
        var order = System.Threading.Tasks.Task.Run(() => store.Json("checkout", new { product = "hospzu", billing_type = "PIX", pix_checkout = true, customer = new { full_name = "Helena Duarte", cpf = "123.456.789-09" }, expected_amount_cents = 4990 })).Result;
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
            Ui.Until(() => Ui.Field<LibraryState>(launcher, "lastState") == LibraryState.Pending && !Ui.Field<bool>(launcher, "busy"), "o pedido pendente");
            Assert.Equal("Ver Pix do pedido", Ui.Field<Button>(launcher, "storeBuy").Text);
            StandIn.Admin("orders/" + order + "/paid");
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
            StandIn.Admin("orders/" + PendingOrder(launcher) + "/paid");
            Ui.Click(Ui.Find<NavButton>(launcher, item => item.Text == "Meus pedidos"));
            Ui.Click(Ui.Field<Button>(launcher, "refresh"));
            var action = Ui.Field<Button>(launcher, "refundAction");
            Ui.Until(() => action.Visible && action.Enabled, "o botão de reembolso");
            string number = null;
            Ui.WhenOpen<RefundRequestDialog>(dialog =>
            {
                var card = Ui.All(dialog).OfType<ReasonCard>().First(item => item.Code == "engano");
                typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(card, new object[] { System.EventArgs.Empty });
                Ui.Field<TextBox>(dialog, "details").Text = "Comprei sem querer pelo launcher.";
                Shown(dialog, "Enviar solicitação").PerformClick();
                Ui.During(() =>
                {
                    var close = Shown(dialog, "Fechar");
                    if (close == null) return false;
                    number = Ui.All(dialog).OfType<TextBox>().Select(box => box.Text).FirstOrDefault(text => text.StartsWith("REE-"));
                    close.PerformClick();
                    return true;
                });
            });
            Ui.Click(action);
            Ui.Until(() => number != null && !Ui.Field<bool>(launcher, "busy"), "o número da solicitação", 60);
            Assert.Matches(@"\AREE-[0-9A-F]{8}\z", number);
            Ui.Until(() => Ui.Field<Label>(launcher, "refundState").Text == "Reembolso em análise", "a linha em análise");
            Assert.False(action.Visible);
            Ui.Close(launcher);
        });
    }

    [Fact]
    public void AnOwnedExpansionInstallsFromItsLibraryButton()
    {
        StandIn.Reset();
        StandIn.Grant("o-vigia");
        Ui.Run(() =>
        {
            var launcher = GameTests.OwnedLibrary();
            var button = Ui.Button(launcher, "Baixar O Vigia");
            Ui.Until(() => button.Enabled, "o botão da expansão");
            Ui.Click(button);
            Ui.Until(() => Ui.Field<Label>(launcher, "footer").Text == "O Vigia instalado.", "a expansão instalada", 90);
            var folder = System.IO.Path.Combine(Installation.Root, "games", "o-vigia");
            Assert.Single(System.IO.Directory.GetDirectories(folder), path => System.IO.File.Exists(System.IO.Path.Combine(path, ".eltavan-installed")));
            Ui.Close(launcher);
        });
    }
}
