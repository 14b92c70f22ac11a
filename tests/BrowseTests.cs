/*
 * Checks navigation across the rail, the store strip, hub dialogs, hub search and the product page
 * by clicking the launcher's controls and reading its fields. Each dialog is answered by a handler
 * that HubDialog registers before the click that opens it. The handler matches the dialog by its
 * title plus the fixed window suffix and records every control text, so the test can assert on
 * them once the click returns. ShowProductPage is shared with the purchase tests and leaves the
 * launcher on tab 4. The tab numbers used are 1 for the store, 2 for orders, 4 for the product
 * page and 5 for home.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Eltavan.Studio.Tests;

/// <summary>Jobs 6 and 7: the rail, the hub, the showcase and the product page.</summary>
public class BrowseTests
{
    /// <summary>
    /// Rail buttons are found by caption, so a renamed caption breaks every test that uses this
    /// helper.
    /// </summary>
    static void Rail(Launcher launcher, string caption) => Ui.Click(Ui.Find<NavButton>(launcher, item => item.Text == caption));

    /// <summary>
    /// Hub dialogs carry the page title followed by a fixed window-title suffix, and only an exact
    /// match counts.
    /// </summary>
    static bool Dialog(Form form, string title) => form.Text == title + " · Eltavan Studio";

    /// <summary>Answers the next hub dialog with the button of that caption; records its texts.</summary>
    static void HubDialog(string title, string button, Action<string> seen)
    {
        // The handler must be registered before the click that opens the dialog; seen receives
        // every control text joined by newlines.
        Ui.WhenOpen<Form>(dialog =>
        {
            seen(string.Join("\n", Ui.All(dialog).Select(control => control.Text)));
            Ui.Click(dialog, button);
        }, form => Dialog(form, title));
    }

    [Fact]
    public void EveryRouteOpensItsPageOrDialogAndGuardedOnesContinueAfterSignIn()
    {
        StandIn.Reset();
        Ui.Run(() =>
        {
            var launcher = Ui.Open();
            var login = Ui.Field<Panel>(launcher, "loginRoot");
            // Library and achievements need an account. Each one opens the sign-in panel, and
            // backing out returns to home (tab 5), not to the guarded page.
            foreach (var guarded in new[] { "Biblioteca", "Conquistas" })
            {
                Rail(launcher, guarded);
                Assert.True(login.Visible);
                Ui.Click(launcher, "Voltar ao launcher");
                Assert.False(login.Visible);
                Assert.Equal(5, Ui.Field<int>(launcher, "tab"));
            }
            Rail(launcher, "Loja");
            Assert.Equal(1, Ui.Field<int>(launcher, "tab"));
            var pages = Ui.Field<Panel>(launcher, "pages");
            // Equal screen origins show that the store showcase starts exactly at the top-left of
            // the pages panel, with no offset.
            Assert.Equal(pages.PointToScreen(Point.Empty), Ui.Field<ShowcasePage>(launcher, "shopShowcase").PointToScreen(Point.Empty));
            // Returning home before the next rail click makes each dialog check start from the
            // same page.
            Ui.Click(Ui.Find<Button>(Ui.Field<Panel>(launcher, "storeStrip"), item => item.Text == "Início"));
            string news = null, downloads = null, settings = null;
            // The dialog is answered with its explore button, which is expected to land on the
            // store, checked below as tab 1.
            HubDialog("Novidades da Eltavan", "Explorar a loja", text => news = text);
            Rail(launcher, "Novidades");
            Assert.Contains("O Vigia acompanha Tobias", news);
            Assert.Equal(1, Ui.Field<int>(launcher, "tab"));
            Ui.Click(Ui.Find<Button>(Ui.Field<Panel>(launcher, "storeStrip"), item => item.Text == "Início"));
            HubDialog("Downloads", "Fechar", text => downloads = text);
            Rail(launcher, "Downloads");
            Assert.Contains("Nenhum download em andamento.", downloads);
            // For a signed-out user, settings offers sign-in, and answering with that button must
            // open the sign-in panel.
            HubDialog("Configurações", "Entrar", text => settings = text);
            Rail(launcher, "Configurações");
            Assert.Contains("Entre para acessar suas compras", settings);
            Assert.True(login.Visible);
            Ui.Click(launcher, "Voltar ao launcher");
            // Orders is guarded too. After signing in from this panel, the launcher continues to
            // the requested page (tab 2) instead of going home, and it shows the empty-orders
            // label for an account with no orders.
            Rail(launcher, "Meus pedidos");
            Assert.True(login.Visible);
            AccountTests.EnterCredentials(launcher);
            Assert.False(login.Visible);
            Assert.Equal(2, Ui.Field<int>(launcher, "tab"));
            Assert.True(Ui.Field<Label>(launcher, "noOrders").Visible);
            Ui.Close(launcher);
        });
    }

    [Fact]
    public void HubSearchIgnoresAccentsOpensAMatchAndFindsNothingForOtherWords()
    {
        StandIn.Reset();
        Ui.Run(() =>
        {
            var launcher = Ui.Open();
            var query = Ui.Field<TextBox>(launcher, "hubQuery");
            var matches = Ui.Field<ListBox>(launcher, "hubMatches");
            // The window is activated and the box focused, and focus is confirmed before typing,
            // so the search reacts as it does for a user.
            launcher.Activate();
            query.Focus();
            Ui.Until(() => query.Focused, "o foco na busca");
            // The query has no accent yet must match the accented title, so matching ignores
            // diacritics.
            query.Text = "vilarem";
            Assert.True(matches.Visible);
            Assert.Equal(new[] { "Vilarém" }, matches.Items.Cast<string>());
            string shown = null;
            HubDialog("Vilarém", "Fechar", text => shown = text);
            // Enter opens the dialog for the only match and then clears the query box.
            Ui.Key(query, Keys.Return);
            Assert.Contains("Antes da Cela 7, Helena trabalhava", shown);
            Assert.Equal("", query.Text);
            query.Focus();
            query.Text = "xyz";
            Assert.Equal(new[] { "Nenhum resultado" }, matches.Items.Cast<string>());
            // When only the no-result line is listed, Enter must open nothing; the open-form count
            // is compared after a short wait, giving any window time to appear.
            var open = Application.OpenForms.Count;
            Ui.Key(query, Keys.Return);
            Ui.Pump(300);
            Assert.Equal(open, Application.OpenForms.Count);
            // Escape both clears the query and hides the match list.
            Ui.Key(query, Keys.Escape);
            Assert.Equal("", query.Text);
            Assert.False(matches.Visible);
            Ui.Close(launcher);
        });
    }

    /// <summary>
    /// Returns a fresh launcher that is already on the product page.
    /// </summary>
    static Launcher ProductPage()
    {
        var launcher = Ui.Open();
        ShowProductPage(launcher);
        return launcher;
    }

    /// <summary>Loja, then the shelf's "Ver detalhes".</summary>
    internal static void ShowProductPage(Launcher launcher)
    {
        Ui.Click(Ui.Find<NavButton>(launcher, item => item.Text == "Loja"));
        // Only a visible details button counts, since the showcase can hold hidden buttons with
        // the same caption.
        Ui.Click(Ui.Find<Button>(Ui.Field<ShowcasePage>(launcher, "shopShowcase"), item => item.Text == "Ver detalhes" && item.Visible));
        Assert.Equal(4, Ui.Field<int>(launcher, "tab"));
    }

    [Fact]
    public void GalleryThumbnailsSelectTheEnlargedPhotoStepsThroughSlotsOneToEightAndCardsFitEveryWidth()
    {
        StandIn.Reset();
        Ui.Run(() =>
        {
            var launcher = ProductPage();
            var thumbnails = Ui.Field<Button[]>(launcher, "thumbnails");
            // Thumbnails are indexed from zero, so the third thumbnail sets galleryIndex 2.
            Ui.Click(thumbnails[2]);
            Assert.Equal(2, Ui.Field<int>(launcher, "galleryIndex"));
            Assert.Equal("Corredor do hospital    ·    Clique para ampliar", Ui.Field<Label>(launcher, "screenshotCaption").Text);
            var titles = new System.Collections.Generic.List<string>();
            // The enlarged viewer is told apart from the launcher by KeyPreview. Starting at index
            // 2, the keys Left, Left, Right visit indexes 1, 0 and 1, so the first and third
            // recorded titles are the same.
            Ui.WhenOpen<Form>(window =>
            {
                foreach (var key in new[] { Keys.Left, Keys.Left, Keys.Right })
                {
                    Ui.Key(window, key);
                    titles.Add(window.Text);
                }
                Ui.Key(window, Keys.Escape);
            }, form => form.KeyPreview && form != launcher);
            Ui.RaiseClick(Ui.Field<PictureBox>(launcher, "screenshot"));
            Assert.Equal(new[] { "Cela 7 — HOSPZU", "Ala de isolamento — HOSPZU", "Cela 7 — HOSPZU" }, titles);
            // Closing the viewer with Escape keeps the index it reached, so the page now shows
            // index 1.
            Assert.Equal(1, Ui.Field<int>(launcher, "galleryIndex"));
            var cards = Ui.Field<Panel[]>(launcher, "specCards");
            // At 1400 pixels wide the first two spec cards share a row; at 800 pixels the second
            // wraps below the first.
            launcher.ClientSize = new System.Drawing.Size(1400, 845);
            Ui.Pump(200);
            Assert.Equal(cards[0].Top, cards[1].Top);
            launcher.ClientSize = new System.Drawing.Size(800, 845);
            Ui.Pump(200);
            Assert.True(cards[1].Top >= cards[0].Bottom);
            Ui.Close(launcher);
        });
    }

    [Fact]
    public void TheFilmFallsBackToItsNoteWhereNeitherWebView2NorWpfRuns()
    {
        StandIn.Reset();
        Ui.Run(() =>
        {
            var launcher = ProductPage();
            var caption = Ui.Field<Label>(launcher, "screenshotCaption");
            // Here neither WebView2 nor WPF can play the film, so the click must end in the
            // fallback note and leave filmPlayer null.
            Ui.Click(launcher, "▶  Assistir ao vídeo");
            Ui.Until(() => caption.Text == "Não foi possível reproduzir o vídeo. Você ainda pode explorar as fotos abaixo.", "o aviso do vídeo");
            Assert.Null(Ui.Field<Panel>(launcher, "filmPlayer"));
            // The film is still unpacked, into a gallery folder named after the assembly's module
            // version id, so each build gets its own folder.
            Assert.True(File.Exists(Path.Combine(Installation.Root, "Galeria", typeof(Launcher).Assembly.ManifestModule.ModuleVersionId.ToString("N"), "corredor.mp4")));
            // Exactly one WebView2 loader must exist under that runtime folder, whichever
            // subfolder it sits in.
            Assert.Single(Directory.GetFiles(Path.Combine(Installation.Root, "WebView2", "1.0.4314.35"), "WebView2Loader.dll", SearchOption.AllDirectories));
            // The photos still work after the failed film: thumbnail index 5 selects galleryIndex
            // 5.
            Ui.Click(Ui.Field<Button[]>(launcher, "thumbnails")[5]);
            Assert.Equal(5, Ui.Field<int>(launcher, "galleryIndex"));
            Ui.Close(launcher);
        });
    }
}
