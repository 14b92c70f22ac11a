/*
 * Defines the main launcher window, covering sign-in, store, library, orders and the product page.
 * The constructor builds the view, then wires buttons to async actions that go through Run, and
 * hooks two timers and a tray icon. A play request from the game goes through OpenFromGame, then
 * ContinuePlayRequest, then VerifyPlayAccess, and ends in Run(PlayOrInstall). The flags busy,
 * refreshing, handlingPlay, finishingGame and the launchedGame reference together stop a new
 * action from overlapping one in progress. Failed turns store error statuses into a sign-in
 * prompt, a cleared release, slower polling or a message.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Eltavan.Studio {
  /// <summary>Launcher visual dono de: login, loja e biblioteca.</summary>
  internal sealed partial class Launcher : Form {
    private const string FolderUnavailable = "Não foi possível verificar a pasta de instalação de HOSPZU. Confira o acesso à pasta e use Atualizar.";
    /// <summary>
    /// Page index for the home page, matching the "Início" entry of navRoutes; afterSignIn starts
    /// here so a plain sign-in lands on home.
    /// </summary>
    private const int HomePage = 5;
    private const int RefundButton = 200;
    private const int RefundRowMinimum = 44;
    /// <summary>
    /// Page index used for every play request, both as the page to return to after sign-in and as
    /// the block screen that ExplainPlayBlock and Failed navigate to.
    /// </summary>
    private const int ProductPage = 4;

    /// <summary>Frequência de controle: rápida enquanto entregamos o jogo.</summary>
    internal static int PollInterval(LibraryState state, bool minimized = false) {
      // A pending library state is polled every 8 s, or every 30 s when minimized; minimized has
      // no effect on any other state. For example, Pending with minimized true returns 30000,
      // Available returns 60000, and any other state returns 12000.
      if (state == LibraryState.Pending) return minimized ? 30000 : 8000;
      return state == LibraryState.Available || state == LibraryState.Coming ? 60000 : 12000;
    }
    private readonly Store store;
    private Release release;
    private System.Diagnostics.Process launchedGame;
    private GameWindowIcon legacyGameIcon;
    private readonly Stopwatch playing = new Stopwatch();
    /// <summary>
    /// Library poll timer, starting at 60 s; Failed puts it back to 60 s after rate-limit, network
    /// or server errors.
    /// </summary>
    private readonly System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 60000 };
    /// <summary>
    /// Second timer, ticking every 15 s, handled by OnPulseTick.
    /// </summary>
    private readonly System.Windows.Forms.Timer pulse = new System.Windows.Forms.Timer { Interval = 15000 };
    /// <summary>
    /// Semaphore with one slot, so at most one holder can run the guarded activity code at a time.
    /// </summary>
    private readonly SemaphoreSlim activityLock = new SemaphoreSlim(1, 1);
    private readonly NotifyIcon tray = new NotifyIcon();
    /// <summary>
    /// Guard flags read together by ContinuePlayRequest, BackgroundRefresh and the close handler;
    /// finishInBackground is cleared whenever the window is brought back from the tray.
    /// </summary>
    private bool busy, refreshing, finishInBackground, finishingGame, readyForRequests, playPending;
    private bool handlingPlay;
    private string launchNotice = "";
    private string activityTicket = "";
    private string repairRelease = "";
    private LocalGameState localGame;
    private LibraryState lastState;
    private AccountInfo account;
    private CatalogInfo catalog;
    private DateTime catalogChecked = DateTime.MinValue;
    private string catalogProblem = "";
    private readonly Panel hubSearchBox = new Panel();
    private readonly TextBox hubQuery = new TextBox();
    private readonly Label hubSearchIcon = StudioDesign.Text("\uE721", 13, false);
    private readonly ListBox hubMatches = new ListBox();
    private readonly Button hubNews = StudioDesign.Action("\uEA8F", false);
    private readonly HubProfile hubProfile = new HubProfile();
    private readonly ToolTip hubTips = new ToolTip();
    private readonly ContextMenuStrip hubMenu = new ContextMenuStrip();
    /// <summary>
    /// hubTitles, hubKinds, hubTerms and hubRoutes are parallel arrays of four entries each, so
    /// index i in every array describes the same search result; a change to one array must be
    /// matched in the other three.
    /// </summary>
    private readonly string[] hubTitles = { "HOSPZU", "O Vigia", "Vilarém", "Novidades da Eltavan" };
    private readonly string[] hubKinds = { "Jogo base", "DLC · Tobias", "DLC · Helena", "Notícias" };
    private readonly string[] hubTerms = { "HOSPZU hospital jogo base terror", "O Vigia Tobias cemitério expansão DLC",
                                           "Vilarém Helena enfermeira expansão DLC", "Novidades notícias expansões" };
    private readonly string[] hubRoutes = { "product", "vigia", "vilarem", "news" };
    private ShowcasePage homeShowcase, shopShowcase;
    private readonly Panel storeStrip = new Panel();
    private readonly Panel railDivider = new Panel();
    private readonly Wordmark storeBrand = new Wordmark();
    private readonly Button[] storeNavigation = new Button[4];
    private readonly Button backFromLogin = StudioDesign.Action("Voltar ao launcher");
    private readonly Label railTransfer = StudioDesign.Text("", 10, true);
    private bool signingIn;
    private int afterSignIn = HomePage;

    /// <summary>
    /// Parallel to navRoutes and to the eight-slot navigation array, so all three must keep the
    /// same length and order.
    /// </summary>
    private readonly string[] navCaptions = { "Início", "Biblioteca", "Loja", "Novidades", "Downloads", "Conquistas", "Meus pedidos", "Configurações" };
    // Rótulo, página: -1 = submenu do perfil; sublinhados = indisponíveis e sem rota.
    private readonly int[] navRoutes = { 5, 0, 1, -1, -2, 3, 2, -3 };

    // TELA DE LOGIN — sidebar | barra do pôster | [topo: voltar + pôster] + formulário
    private readonly Panel loginRoot = new Panel();
    private readonly Panel signin = new Panel();
    private readonly Panel rail = new Panel();
    private readonly Panel shell = new Panel();
    private readonly Panel pages = new Panel();
    private readonly Panel library = new Panel();
    private readonly Panel ordersPage = new Panel();
    private readonly Panel achievements = new Panel();
    private readonly Panel blank = new Panel();
    private readonly Panel metrics = new Panel();
    private readonly Artwork poster = new Artwork("cela-sete", true, false);
    private readonly Artwork cover = new Artwork("cela-sete", false, true);
    private readonly Wordmark railBrand = new Wordmark();
    private readonly Wordmark loginBrand = new Wordmark();
    private readonly Label posterName = StudioDesign.Text("HOSPZU", 62, false);
    private readonly Label posterLine = StudioDesign.Text("Às 03h17, Helena acorda na Cela 7.", 12);
    private readonly Label loginTitle = StudioDesign.Text("Entrar na sua conta", 24, true);
    private readonly Label loginLead = StudioDesign.Text("Acesse sua biblioteca Eltavan Studio.", 11);
    private readonly Label mailLabel = StudioDesign.Text("E-mail", 10, true);
    private readonly Label passLabel = StudioDesign.Text("Senha", 10, true);
    private readonly Label loginMessage = StudioDesign.Text("");
    private readonly Label footer = StudioDesign.Text("", 9);
    private readonly TextBox email = new TextBox();
    private readonly TextBox password = new TextBox();
    private readonly Panel emailBox = new Panel(), passBox = new Panel();
    private readonly CheckBox remember = new CheckBox { Text = "Lembrar minha conta neste computador", AutoSize = false };
    private readonly Button enter = StudioDesign.Action("Entrar", true);
    private readonly Button website = StudioDesign.Action("Criar ou recuperar conta no site");
    private readonly Button game = StudioDesign.Action("Baixar HOSPZU", true), refresh = StudioDesign.Action("Atualizar");
    private readonly Button leave = StudioDesign.Action("Sair da conta");
    private readonly Button explore = StudioDesign.Action("Explorar loja", true);
    private readonly Button storeBuy = StudioDesign.Action("Comprar HOSPZU", true);
    private readonly Button presence = StudioDesign.Action("Presença");
    private readonly Button storeLink = StudioDesign.Action("Visitar a loja");
    private readonly ContextMenuStrip presenceMenu = new ContextMenuStrip();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Label title = StudioDesign.Text("Biblioteca", 23, true);
    private readonly Label user = StudioDesign.Text("", 10, true);
    private readonly Label status = StudioDesign.Text("");
    private readonly Label libKicker = StudioDesign.Text("JOGO BASE  /  WINDOWS", 9, true);
    private readonly Label gameName = StudioDesign.Text("HOSPZU", 53);
    private readonly Label gameGenre = StudioDesign.Text("Terror psicológico", 11);
    private readonly Label activityName = StudioDesign.Text("Atividade de jogo", 16, true);
    private readonly Label timeLabel = StudioDesign.Text("Tempo jogado");
    private readonly Label playtime = StudioDesign.Text("", 18, true);
    private readonly Label installLabel = StudioDesign.Text("Instalação");
    private readonly Label installValue = StudioDesign.Text("", 15, true);
    private readonly Label platformLabel = StudioDesign.Text("Plataforma");
    private readonly Label platformValue = StudioDesign.Text("Windows", 15, true);
    private readonly Label emptyIcon = StudioDesign.Text("\uE8F1", 30);
    private readonly Label emptyTitle = StudioDesign.Text("Sua biblioteca está vazia", 20, true);
    private readonly Label emptyText = StudioDesign.Text("Seus jogos disponíveis para baixar aparecem aqui.", 11);
    private readonly Label achIcon = StudioDesign.Text("\uE734", 34);
    private readonly Label achTitle = StudioDesign.Text("Conquistas em breve", 21, true);
    private readonly ListView history = new ListView();
    private readonly OrderReferences historyIds = new OrderReferences { Visible = false, AutoSize = false };
    private readonly Button refundAction = StudioDesign.Action("Solicitar reembolso");
    private readonly Label refundState = StudioDesign.Text("", 10.5f, true), refundNote = StudioDesign.Text("", 9.5f);
    private Rectangle refundRow;
    private Size ordersArea;
    private readonly Label ownedDlcTitle = StudioDesign.Text("Expansões adquiridas", 16, true);
    /// <summary>
    /// Indexed together with dlcIds, so button i downloads the expansion whose id is dlcIds[i].
    /// </summary>
    private readonly Button[] ownedDlc = { StudioDesign.Action("Baixar O Vigia"), StudioDesign.Action("Baixar Vilarém") };
    private readonly string[] dlcIds = { "o-vigia", "vilarem" };
    private readonly ImageList rowHeights = new ImageList();
    private readonly Label noOrders = StudioDesign.Text("Você ainda não fez pedidos nesta conta.", 12);
    private readonly Label blockReason = StudioDesign.Text("", 12, true);
    private string historySignature = "";
    private readonly string[] tabs = { "Biblioteca", "Loja", "Meus pedidos", "Conquistas" };
    private int tab;
    private bool constructed;
    private readonly NavButton[] navigation = new NavButton[8];
    private float scale = 1;

    private readonly Panel productPage = new Panel();
    private readonly Panel productInfo = new Panel();
    private readonly Label verifyingAccess = StudioDesign.Text("Verificando a licença de HOSPZU…", 19, true);
    private readonly Label detailTitle = StudioDesign.Text("HOSPZU", 34);
    private readonly Label detailCategory = StudioDesign.Text("TERROR PSICOLÓGICO   /   WINDOWS", 9, true);
    private readonly Label description = StudioDesign.Text("Helena acorda sozinha na Cela 7. Do outro lado da porta, um ruído interrompe o silêncio do hospital. Para descobrir por que está ali, ela vai ter que sair.", 11);
    private readonly Label aboutTitle = StudioDesign.Text("Sobre o jogo", 20, true);
    private readonly Label aboutText = StudioDesign.Text("13 de agosto de 1979, 03h17. O número 112 na pulseira de Helena é a primeira pista. Em uma cidade fictícia inspirada em Alagoinhas, na Bahia, as respostas estão espalhadas pelo hospital. Explore em primeira pessoa, examine os documentos deixados pelo caminho e descubra o que as portas trancadas escondem.", 11);
    private readonly Label playText = StudioDesign.Text("Uma lanterna ajuda a reconhecer a próxima passagem. As chaves abrem novos caminhos, mas nem sempre a melhor saída é correr. Ouça o que vem do corredor antes de deixar um esconderijo. Até a respiração de Helena pode denunciar onde ela está.", 11);
    private readonly Label specsTitle = StudioDesign.Text("Requisitos para Windows", 20, true);
    private readonly Label specsNote = StudioDesign.Text("Para priorizar a fluidez, prefira o perfil Ultra ao Cinematográfico. Mesmo na configuração recomendada, o Cinematográfico pode apresentar quedas na taxa de quadros.", 10);
    private readonly string[] specLabels = { "Sistema", "Processador", "Memória", "Placa de vídeo", "Gráficos", "Armazenamento" };
    /// <summary>
    /// Row 0 holds the minimum specs and row 1 the recommended ones; each row has six values in the
    /// order of specLabels, which is what the 2 by 6 specKeys and specData grids expect.
    /// </summary>
    private readonly string[][] specValues = { new[] { "Windows 10 22H2 de 64 bits", "AMD Ryzen 5 com vídeo integrado", "16 GB de RAM", "Integrada ao processador", "DirectX 12 · Shader Model 6", "5 GB livres" },
                                               new[] { "Windows 11 de 64 bits", "Intel Core i9-10900F", "64 GB de RAM", "GeForce RTX 3060 de 12 GB", "DirectX 12 · Shader Model 6", "SSD com 5 GB livres" } };
    private readonly Panel[] specCards = { new Panel(), new Panel() };
    private readonly Label[] specHeadings = { StudioDesign.Text("Mínimos", 14, true), StudioDesign.Text("Recomendados", 14, true) };
    private readonly Label[,] specKeys = new Label[2, 6];
    private readonly Label[,] specData = new Label[2, 6];
    private readonly Label detailPrice = StudioDesign.Text("", 17, true);
    private readonly Label screenshotCaption = StudioDesign.Text("");
    private readonly Button manageInstall = StudioDesign.Action("Gerenciar instalação"), openFolder = StudioDesign.Action("Abrir pasta"), uninstallGame = StudioDesign.Action("Desinstalar");
    private readonly PictureBox screenshot = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
    /// <summary>
    /// One thumbnail button per entry of the class's pictures array, so the gallery and its buttons
    /// stay the same size.
    /// </summary>
    private readonly Button[] thumbnails = new Button[Launcher.pictures.Length];
    private readonly Button playFilm = StudioDesign.Action("▶  Assistir ao vídeo", true);
    private Panel filmPlayer;
    private int galleryIndex;
    private string installedDirectory = "", verificationFailure = "";
    /// <summary>
    /// Imports SendMessageW with a string as the last argument, so text can be passed as lParam;
    /// the caller picks the message.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr SetSearchCue(IntPtr handle, int message, IntPtr includeFocused, string cue);
    /// <summary>
    /// Passes the attribute value by reference together with its byte size, as the DWM call
    /// requires.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int size);
    /// <summary>
    /// Without an argument the window makes its own Store.
    /// </summary>
    private Launcher() : this(new Store()) {}
    /// <summary>
    /// The store is assigned before BuildView, and the view is built before any handler is wired,
    /// so handlers never see missing controls; UpdateControls at the end sets the first enabled
    /// state.
    /// </summary>
    internal Launcher(Store source) {
      store = source;
      BuildView();
      enter.Click += OnSignInClick;
      // Play, reset and sign-out are passed to Run rather than called directly, so they go through
      // its shared handling.
      game.Click += async (sender, arguments) => await Run(Play);
      refresh.Click += async (sender, arguments) => await Run(ResetCatalog);
      leave.Click += async (sender, arguments) => await Run(SignOutCore);
      website.Click += (sender, arguments) => OpenAccount();
      explore.Click += (sender, arguments) => Navigate(1);
      presence.Click += (sender, arguments) => presenceMenu.Show(presence, 0, presence.Height);
      // value is a new local in each iteration, so each menu item's lambda captures its own
      // option; choosing one sets Offline and sends the new presence through ApplyActivity.
      foreach (var option in new[] { "Online", "Offline" }) {
        var value = option.ToLowerInvariant();
        presenceMenu.Items.Add(option, null, (sender, arguments) => { Offline = value == "offline"; ApplyActivity(); Notice("Sua preferência será usada quando a presença pública for ligada."); });
      }
      poll.Tick += OnPollTick;
      pulse.Tick += OnPulseTick;
      // Bootstrap waits for Shown, so startup work begins only after the window is first
      // displayed.
      Shown += (sender, arguments) => Bootstrap();
      tray.Text = "Eltavan Studio"; tray.Icon = Icon ?? SystemIcons.Application;
      // Double-clicking the tray icon leaves background mode and restores the window in normal
      // state.
      tray.DoubleClick += (sender, arguments) => {
        finishInBackground = false; tray.Visible = false; Show(); WindowState = FormWindowState.Normal; Activate();
      };
      // Only closes started by the user are changed; every other close reason passes straight
      // through. While a game runs or is being finished, closing hides the window to the tray
      // instead, and while busy it is cancelled with a notice.
      FormClosing += (sender, e) => {
        if (e.CloseReason != CloseReason.UserClosing) return;
        if (launchedGame != null || finishingGame) {
          // Jogo e conta agora pertencem ao processo em segundo plano.
          e.Cancel = true; finishInBackground = true; tray.Visible = true; Hide(); return;
        }
        if (busy) { e.Cancel = true; Notice("Aguarde a operação terminar para fechar."); }
      };
      // After the window closes, both timers stop and the tray icon is disposed so it does not
      // stay in the notification area.
      FormClosed += (sender, e) => { pulse.Stop(); poll.Stop(); tray.Dispose(); StopWatchingGame(); };
      UpdateControls();
    }

    /// <summary>
    /// The presence chosen in the presence menu; the profile shows it after the next library read.
    /// </summary>
    private bool Offline;

    /// <summary>
    /// The string is chosen on the UI thread before Task.Run, so the thread-pool work reads a local
    /// instead of the field; async void means the caller does not wait for the result.
    /// </summary>
    private async void ApplyActivity() {
      string state = Offline ? "offline" : "online";
      await Run(() => Task.Run(() => store.SetPresence(state)));
    }

    /// <summary>
    /// Shell execute opens the address in the default browser; any failure to start it only
    /// produces a notice.
    /// </summary>
    private void OpenAccount() {
      try { Process.Start(new ProcessStartInfo("https://conta-launcher.example/conta/") { UseShellExecute = true }); }
      catch (Exception) { Notice("Não foi possível abrir o navegador."); }
    }

    /// <summary>
    /// While signing in with no token, messages go to the login form, which is the only one
    /// visible; otherwise they go to the footer.
    /// </summary>
    private void Notice(string text) {
      if (signingIn && store.Token.Length == 0) { loginMessage.Text = text; return; }
      footer.Text = text;
    }

    /// <summary>Abre a janela sem esperar por carregamento do jogo ou atualizações.</summary>
    internal void ShowLauncher() {
      finishInBackground = false; tray.Visible = false;
      if (!Visible) Show();
      if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
      Activate();
    }

    /// <summary>Reabre a mesma janela quando o jogo pede o launcher.</summary>
    internal void OpenFromGame() {
      // Before readyForRequests the window is not shown, but playPending is still set so the
      // request can be taken up later. A request made while a game is running, finishing or being
      // handled returns before playPending is set.
      if (readyForRequests) ShowLauncher();
      if (launchedGame != null || finishingGame || handlingPlay) return;
      playPending = true;
      // Exibe o login na inicialização a frio; a primeira leitura terá um token.
      if (readyForRequests && store.Token.Length == 0) {
        RequestSignIn(ProductPage);
        Notice("Entre na sua conta para iniciar HOSPZU.");
      }
      ContinuePlayRequest();
    }
    /// <summary>
    /// Every guard is checked again here because this method is also reached from places other than
    /// OpenFromGame. handlingPlay is set for the whole run and cleared in finally, so a second call
    /// that arrives during the awaits returns at the first line.
    /// </summary>
    private async void ContinuePlayRequest() {
      if (!playPending || launchedGame != null || finishingGame || busy || handlingPlay) return;
      handlingPlay = true;
      try {
        await VerifyPlayAccess();
        // O login foi cancelado ou a sessão venceu; mantemos o launcher aberto.
        if (!playPending || store.Token.Length == 0) return;
        // The request is taken here; a 401 during the play sets it again (Failed).
        playPending = false;
        await Run(PlayOrInstall);
      } finally { handlingPlay = false; }
    }

    /// <summary>
    /// Only navigates to the product page, which shows the block state and its action.
    /// </summary>
    private void ExplainPlayBlock() {
      // A tela de bloqueio oferece a ação apropriada; a mensagem apenas o explica.
      Navigate(ProductPage);
    }

    /// <summary>
    /// With no token there is nothing to verify, and ContinuePlayRequest then stops at its own
    /// token check. Errors are caught here rather than thrown, so the caller always reaches its
    /// checks. A non-StoreError is treated as status 500, a 401 clears the account, and status 0
    /// gets a connection message instead of the error text.
    /// </summary>
    private async Task VerifyPlayAccess() {
      if (store.Token.Length == 0) return;
      verificationFailure = ""; Notice("Confirmando sua licença…");
      try {
        // RefreshLibrary fills account, state, release and catalog from one library read, under
        // the "Verificando a licença" cover.
        await VerifyAccountAccess();
      } catch (Exception exception) { StoreError error = exception as StoreError ?? new StoreError(500, "Falha inesperada.");
        if (error.Status == 401) ClearAccount();
        verificationFailure = error.Status == 0 ? "Não foi possível verificar a licença de HOSPZU. Confira a conexão e tente novamente." : error.Message; Notice(verificationFailure); }
    }

    /// <summary>
    /// A 401 with a token returns to the product page during a play request, otherwise to the
    /// current tab. Tabs 0, 2 and 3 and pending plays need sign-in, so for example a 401 on tab 1
    /// only navigates back to tab 1. Statuses 403, 404 and 409 drop the cached release. 429, 0 and
    /// anything from 500 up, such as 503, reset polling to 60 s.
    /// </summary>
    private void Failed(StoreError e) {
      if (e.Status == 401 && store.Token.Length > 0) {
        var stayed = handlingPlay ? ProductPage : tab;
        if (handlingPlay) playPending = true;        // O login volta ao pedido de jogar.
        ClearAccount();
        if (playPending || stayed == 0 || stayed == 2 || stayed == 3) RequestSignIn(stayed);
        else Navigate(stayed);
      }
      // A nova versão pode ser publicada antes de o arquivo estar acessível.
      if (e.Status == 403 || e.Status == 404 || e.Status == 409) release = null;
      if (e.Status == 429 || e.Status == 0 || e.Status >= 500) poll.Interval = 60000;
      // Na verificação da tela de jogo, mensagens de rede não vão aos rodapés (no fim da tela) e
      // não substituem o aviso principal; o bloqueio mantém o que havia e permite tentar de novo.
      if (handlingPlay && store.Token.Length > 0) {
        // During a play check the message is kept in verificationFailure for the block screen
        // instead of being sent through Notice.
        verificationFailure = e.Status == 0
          ? "Não foi possível verificar a licença de HOSPZU. Confira a conexão e tente novamente."
          : e.Message;
        Navigate(ProductPage);
      }
      else Notice(e.Message);
    }

    /// <summary>Atualiza dados visíveis sem sobrepor ação do player ou reset.</summary>
    private async Task BackgroundRefresh() {
      // Skips the refresh whenever a user action, another refresh, a play request or a running or
      // finishing game is in progress, so Startup never runs alongside any of them.
      if (busy || refreshing || handlingPlay || launchedGame != null || finishingGame) return;
      await Startup();
    }
  }
}
