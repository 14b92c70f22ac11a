/*
 * Drives the launcher's sign-in, sign-out and presence flows by clicking its controls and reading
 * its private state by field name, against the StandIn account that each test resets first. SignIn
 * and EnterCredentials are shared with the other test classes. SignIn opens the sign-in panel from
 * the profile button. EnterCredentials fills it in, submits it, and returns only once an account
 * is set and the launcher is no longer busy. Field names such as loginRoot, account, busy and tab
 * must match the launcher's own fields, so renaming one there breaks these tests.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Eltavan.Studio.Tests;

/// <summary>Jobs 3, 4 and 5: sign in, sign out and presence, through the launcher's own controls.</summary>
public class AccountTests
{
    /// <summary>
    /// The sign-in screen reports every refusal through this label, so the tests compare its exact
    /// text.
    /// </summary>
    static Label LoginMessage(Launcher launcher) => Ui.Field<Label>(launcher, "loginMessage");

    /// <summary>Opens the sign-in screen from the profile button and enters the sample account.</summary>
    internal static void SignIn(Launcher launcher, bool remember = false)
    {
        Ui.Field<Button>(launcher, "hubProfile").PerformClick();
        // The profile button opens the sign-in screen only for a signed-out launcher, so this
        // helper must not be called after signing in.
        Assert.True(Ui.Field<Panel>(launcher, "loginRoot").Visible);
        // The remember box is set before submitting because the saved-session check in the first
        // test depends on it being true at that moment.
        Ui.Field<CheckBox>(launcher, "remember").Checked = remember;
        EnterCredentials(launcher);
    }

    /// <summary>Types the sample account into the shown sign-in screen and waits for the library.</summary>
    internal static void EnterCredentials(Launcher launcher)
    {
        Ui.Field<TextBox>(launcher, "email").Text = StandIn.Email;
        Ui.Field<TextBox>(launcher, "password").Text = StandIn.Password;
        Ui.Click(Ui.Field<Button>(launcher, "enter"));
        // Waiting for busy to clear as well as for the account keeps the caller's next step from
        // running into the library load that follows sign-in.
        Ui.Until(() => Ui.Field<AccountInfo>(launcher, "account") != null && !Ui.Field<bool>(launcher, "busy"), "a biblioteca depois de entrar");
    }

    static ToolStripItem MenuItem(Launcher launcher, string text)
    {
        // Once signed in, the profile button opens the hub menu instead of the sign-in screen; the
        // item must match the caption exactly, and First throws if none does.
        Ui.Field<Button>(launcher, "hubProfile").PerformClick();
        return Ui.Field<ContextMenuStrip>(launcher, "hubMenu").Items.Cast<ToolStripItem>().First(item => item.Text == text);
    }

    [Fact]
    public void SignInRefusesEmptyAndWrongCredentialsThenRemembersTheSessionForTheNextStart()
    {
        StandIn.Reset();
        Ui.Run(() =>
        {
            var launcher = Ui.Open();
            Ui.Field<Button>(launcher, "hubProfile").PerformClick();
            // Submitting with both fields empty must produce the empty-fields notice before any
            // credentials are tried.
            Ui.Click(Ui.Field<Button>(launcher, "enter"));
            Ui.Until(() => LoginMessage(launcher).Text == "Preencha o e-mail e a senha.", "o aviso de campos vazios");
            Ui.Field<TextBox>(launcher, "email").Text = StandIn.Email;
            Ui.Field<TextBox>(launcher, "password").Text = "senha-errada";
            Ui.Click(Ui.Field<Button>(launcher, "enter"));
            Ui.Until(() => LoginMessage(launcher).Text == "Entre novamente com o e-mail e a senha da loja.", "a recusa da senha errada");
            // A refused password must leave the store token empty, so no half-signed-in state
            // survives the refusal.
            Assert.Equal("", Ui.Field<Store>(launcher, "store").Token);
            SignIn(launcher, true);
            Assert.False(Ui.Field<Panel>(launcher, "loginRoot").Visible);
            // Tab 5 is the home page, and a plain sign-in from the profile button returns there.
            Assert.Equal(5, Ui.Field<int>(launcher, "tab"));
            Assert.Equal(StandIn.Email, Ui.Field<AccountInfo>(launcher, "account").Email);
            Ui.Close(launcher);

            // A second launcher, opened after the first has closed, must restore the account from
            // the saved session without any typing.
            var next = Ui.Open();
            Ui.Until(() => Ui.Field<AccountInfo>(next, "account") != null, "a sessão lembrada");
            Assert.Equal(StandIn.Email, Ui.Field<AccountInfo>(next, "account").Email);
            Ui.Close(next);
        });
        // Checked after the UI run has ended, the saved session must still hold a token.
        Assert.NotEqual("", SavedSession.Load());
    }

    [Fact]
    public void SignOutEndsTheStoreSessionForgetsItAndReturnsToInicio()
    {
        StandIn.Reset();
        Ui.Run(() =>
        {
            var launcher = Ui.Open();
            SignIn(launcher, true);
            var store = Ui.Field<Store>(launcher, "store");
            // The token is kept so that, after sign-out, it can be tried again on a fresh Store.
            var token = store.Token;
            // Moving to the orders page first shows that sign-out returns to home (tab 5) even
            // from another page.
            Ui.Click(Ui.Find<NavButton>(launcher, item => item.Text == "Meus pedidos"));
            MenuItem(launcher, "Sair da conta").PerformClick();
            Ui.Until(() => store.Token.Length == 0 && !Ui.Field<bool>(launcher, "busy"), "a saída da conta");
            Assert.Equal(5, Ui.Field<int>(launcher, "tab"));
            Assert.Null(Ui.Field<AccountInfo>(launcher, "account"));
            Assert.Equal("Você saiu da conta.", Ui.Field<Label>(launcher, "footer").Text);
            // Sign-out must also clear the saved session, so the next start begins signed out.
            Assert.Equal("", SavedSession.Load());
            var old = new Store { Token = token };
            // A 401 from the old token shows the store itself ended the session, not only the
            // launcher forgetting it.
            Assert.Equal(401, Assert.Throws<StoreError>(() => old.Account()).Status);
            Ui.Close(launcher);
        });
    }

    [Fact]
    public void PresenceChoiceGoesToTheStoreAndShowsAfterTheNextRead()
    {
        StandIn.Reset();
        Ui.Run(() =>
        {
            var launcher = Ui.Open();
            SignIn(launcher);
            var profile = Ui.Field<Button>(launcher, "hubProfile");
            // Subline is read by field name on the profile button, so the presence shown there is
            // checked directly.
            Assert.Equal("Online", Ui.Field<string>(profile, "Subline"));
            var item = MenuItem(launcher, "Aparecer offline");
            Assert.True(item.Enabled);
            item.PerformClick();
            // A separate Store signed in with the same account reads presence from the store,
            // independent of the launcher's own copy.
            var check = new Store();
            check.Login(StandIn.Email, StandIn.Password);
            Ui.Until(() => check.Account().Presence == "offline", "a presença na loja");
            // The profile changes only after the next read, so the test first waits for the send
            // to finish and then presses refresh.
            Ui.Until(() => !Ui.Field<bool>(launcher, "busy"), "o fim do envio");
            Ui.Click(Ui.Field<Button>(launcher, "refresh"));
            Ui.Until(() => Ui.Field<string>(profile, "Subline") == "Offline", "a presença no perfil");
            Ui.Close(launcher);
        });
    }
}
