/*
 * Checks the launcher's first page and the rail's switch to the store and back. It opens on home
 * (tab 5) with the catalogue loaded; the store is tab 1, with its own showcase and the rail
 * hidden; and the strip's home button returns to the home showcase.
 */
using Xunit;

namespace Eltavan.Studio.Tests;

public class LauncherPagesTests
{
    [Fact]
    public void OpensOnInicioWithTheCatalogueAndTheRailSwitchesToLojaAndBack()
    {
        StandIn.Reset();
        Ui.Run(() =>
        {
            var launcher = Ui.Open();
            Assert.Equal(5, Ui.Field<int>(launcher, "tab"));
            // The price text and the expansion names, in this order, come from the catalogue of
            // the freshly reset store.
            var catalog = Ui.Field<CatalogInfo>(launcher, "catalog");
            Assert.Equal("R$ 49,90", catalog.Price);
            Assert.Equal(new[] { "O Vigia", "Vilarém" }, catalog.Expansions);
            Assert.True(Ui.Field<ShowcasePage>(launcher, "homeShowcase").Visible);
            Ui.Click(Ui.Find<NavButton>(launcher, item => item.Text == "Loja"));
            Assert.Equal(1, Ui.Field<int>(launcher, "tab"));
            Assert.True(Ui.Field<ShowcasePage>(launcher, "shopShowcase").Visible);
            // The rail is hidden on the store page, so the only way back is the store strip's home
            // button.
            Assert.False(Ui.Field<System.Windows.Forms.Panel>(launcher, "rail").Visible);
            Ui.Click(Ui.Find<System.Windows.Forms.Button>(Ui.Field<System.Windows.Forms.Panel>(launcher, "storeStrip"), item => item.Text == "Início"));
            Assert.Equal(5, Ui.Field<int>(launcher, "tab"));
            Assert.True(Ui.Field<ShowcasePage>(launcher, "homeShowcase").Visible);
            Ui.Close(launcher);
        });
    }
}
