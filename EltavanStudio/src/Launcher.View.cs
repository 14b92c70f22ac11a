/*
 * Builds the launcher window and keeps it in step with session, account, catalog and install
 * state. BuildView creates the control tree once and calls BuildProductPage and BuildShowcase. It
 * sets constructed and opens the home page; LayoutView and UpdateControls do nothing before that
 * flag is set. Navigate records the current tab, then calls LayoutView and UpdateControls, and
 * UpdateControls ends in RefreshShowcase. Geometry is written in 96-DPI design units and turned
 * into pixels by S and At with the scale measured in BuildView.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;

namespace Eltavan.Studio {
internal sealed partial class Launcher : Form {
  /// <summary>
  /// Each loop copies its route into a local so every Click delegate keeps its own value rather
  /// than the shared loop counter. The icon array has eight entries, so navCaptions must not be
  /// longer. The store strip maps its four labels to routes 5, 1, 0 and 2, and only the route 1
  /// button is bold and in the accent colour; storeNavigation needs room for four buttons.
  /// </summary>
  private void BuildShowcase(){homeShowcase=new ShowcasePage(false,Hub);shopShowcase=new ShowcasePage(true,Hub);Add(pages,homeShowcase,shopShowcase);string[] icons=new[]{"\uE80F","\uE8F1","\uE719","\uE789","\uE896","\uE734","\uE8A1","\uE713"};for(int i=0;i<navCaptions.Length;i++){int route=navRoutes[i];NavButton item=new NavButton(navCaptions[i],icons[i]);navigation[i]=item;item.Click+=delegate{OpenRoute(route);};rail.Controls.Add(item);}railDivider.BackColor=StudioDesign.Edge;railTransfer.ForeColor=StudioDesign.Accent;railTransfer.Cursor=Cursors.Hand;railTransfer.Click+=delegate{OpenHubItem("downloads");};Add(rail,railDivider,railTransfer);Add(shell,storeStrip);storeStrip.BackColor=StudioDesign.Bg;storeStrip.Controls.Add(storeBrand);string[] labels={"Início","Loja","Biblioteca","Meus pedidos"};int[] routes={5,1,0,2};for(int i=0;i<labels.Length;i++){int route=routes[i];Button item=StudioDesign.Action(labels[i],false);item.Font=StudioDesign.Face(10,route==1,"Segoe UI");item.BackColor=StudioDesign.Bg;item.ForeColor=route==1?StudioDesign.Accent:StudioDesign.Ink;item.FlatAppearance.BorderSize=0;
    // backFromLogin is added to loginRoot after the other login children and brought to the front
    // so it stays clickable above them.
    item.Click+=delegate{OpenRoute(route);};storeStrip.Controls.Add(item);storeNavigation[i]=item;}Add(loginRoot,backFromLogin);backFromLogin.BringToFront();
    // Leaving the sign-in screen drops any pending play request and resets afterSignIn to
    // HomePage, so a later sign-in does not jump to a page asked for earlier.
    backFromLogin.Click+=delegate{signingIn=false;playPending=false;afterSignIn=HomePage;password.Clear();loginMessage.Text="";Navigate(HomePage);};BuildHubHeader();}
  /// <summary>
  /// Negative routes open hub items: -1 is news, -2 is downloads and any other negative value is
  /// settings. Routes 0, 2 and 3 need a session token; with an empty token, OpenRoute(2) becomes
  /// RequestSignIn(2) and the orders page opens only after sign-in.
  /// </summary>
  private void OpenRoute(int route){if(route<0){OpenHubItem(route==-1?"news":route==-2?"downloads":"settings");return;}if((route==0||route==2||route==3)&&store.Token.Length==0){RequestSignIn(route);return;}Navigate(route);}
  /// <summary>
  /// Asks for sign-in and returns to whatever tab is current afterwards.
  /// </summary>
  private void ShowSignIn(){RequestSignIn(tab);}
  /// <summary>
  /// UpdateControls shows loginRoot because signingIn is now set and no token exists yet, so the
  /// email box is visible when it takes focus.
  /// </summary>
  private void RequestSignIn(int destination){afterSignIn=destination;signingIn=true;UpdateControls();email.Focus();}
  /// <summary>
  /// Width is in design units, and below 990 the strip leaves 205 instead of 280 on the right.
  /// Button widths are 66, 66, 89 and 105 (each 6 less when narrow), with 4-unit gaps. Wide
  /// example: brand 170 makes the buttons start at 205, 275, 345 and 438.
  /// </summary>
  private void LayoutStoreStrip(int width){bool narrow=width<990;At(storeStrip,0,0,width-(narrow?205:280),61);int brand=narrow?120:170;At(storeBrand,18,9,brand,41);int left=brand+35;for(int index=0;index<storeNavigation.Length;index++){int item=(index==3?105:index==2?89:66)-(narrow?6:0);At(storeNavigation[index],left,12,item,36);left+=item+4;}}
  /// <summary>
  /// Picks the caption of the main showcase button, checking cases in order. Guests see a buy
  /// action only when the catalog is on sale. A signed-in user whose account is still loading sees
  /// a disabled checking caption. Owners get play, repair, update or install. An unavailable folder
  /// or a running game replaces that caption and disables the button. Then come a pending Pix order
  /// and a purchasable on-sale state. Otherwise the button shows details and is enabled unless
  /// busy.
  /// </summary>
  private void RefreshShowcase(){bool guest=store.Token.Length==0;bool own=account!=null&&lastState==LibraryState.Available;bool installed=own&&localGame==LocalGameState.Current;string action="Ver detalhes";bool enabled=!busy;
    if(guest)action=catalog!=null&&catalog.OnSale?"Comprar agora":"Ver detalhes";else if(account==null&&(busy||refreshing)){action="Verificando acesso";enabled=false;}
    else if(own&&release!=null){action=installed?"Jogar":repairRelease==release.Key?"Reparar":localGame==LocalGameState.Previous?"Atualizar":"Instalar";if(localGame==LocalGameState.Unavailable){action="Pasta indisponível";enabled=false;}if(launchedGame!=null||finishingGame){action="Em execução";enabled=false;}}else if(lastState==LibraryState.Pending)action="Ver pedido Pix";else if(CanPurchase(lastState)&&catalog!=null&&catalog.OnSale)action="Comprar agora";
    // With no catalog the price is empty and both expansions are treated as listed. Home and shop
    // showcases get the same state, so switching between them needs no extra refresh.
    string price=catalog==null?"":catalog.Price;bool vigiaOwned=account!=null&&account.OwnedExpansions.Contains("o-vigia");bool vilaremOwned=account!=null&&account.OwnedExpansions.Contains("vilarem");foreach(ShowcasePage page in new[]{homeShowcase,shopShowcase}){page.SetGuest(guest);page.SetCatalogue(catalog==null||catalog.Products.Contains("o-vigia"),catalog==null||catalog.Products.Contains("vilarem"),catalogProblem);page.SetState(action,enabled,own,installed,vigiaOwned,vilaremOwned,price);}
    // The rail transfer link shows the status text only while the progress bar is visible and is
    // blank otherwise.
    railTransfer.Text=progress.Visible?status.Text:"";RefreshHubHeader();}
  private static void Add(Control parent, params Control[] children) {
    parent.Controls.AddRange(children);
  }

  /// <summary>
  /// Converts design units to pixels with Math.Round; at scale 1.5, S(10) gives 15.
  /// </summary>
  private int S(float n) {
    return (int)Math.Round(n * scale);
  }

  /// <summary>
  /// Width and height are clamped to at least one pixel, so sizes that come out zero or negative in
  /// a very small window still give valid bounds; x and y are not clamped.
  /// </summary>
  private void At(Control c, int x, int y, int w, int h) {
    c.SetBounds(S(x), S(y), Math.Max(1, S(w)), Math.Max(1, S(h)));
  }

  /// <summary>
  /// The text box has no border and takes the panel's colour, so the panel draws the visible field.
  /// AccessibleName gives screen readers the field's name.
  /// </summary>
  private static void Field(TextBox input, Panel box, string name) {
    box.BackColor = Color.FromArgb(45, 46, 46); input.BorderStyle = BorderStyle.None;
    input.BackColor = box.BackColor; input.ForeColor = StudioDesign.Ink;
    input.Font = StudioDesign.Face(12F, false, "Segoe UI");
    input.AccessibleName = name; box.Controls.Add(input);
  }

  private static void Tint(Color c, params Label[] labels) {
    foreach (var label in labels) label.ForeColor = c;
  }

  /// <summary>
  /// scale must be set before the first S call, and MinimumSize and ClientSize already use it.
  /// constructed is set only at the end, so layout and control updates triggered while the tree is
  /// being built are skipped.
  /// </summary>
  private void BuildView() {
    Text = "Eltavan Studio"; StartPosition = FormStartPosition.CenterScreen;
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    // Runs once the window handle exists. A missing DLL or entry point is swallowed, so the window
    // still opens where the call is unsupported.
    HandleCreated += delegate {try {int enabled = 1;DwmSetWindowAttribute(Handle, 20, ref enabled, 4);} catch (DllNotFoundException) {} catch (EntryPointNotFoundException) {}};
    AutoScaleMode = AutoScaleMode.None; BackColor = StudioDesign.Bg;
    ForeColor = StudioDesign.Ink; Font = StudioDesign.Face(10F, false, "Segoe UI");
    // AutoScaleMode is None, so WinForms does not rescale and every size comes from this
    // horizontal DPI ratio through S.
    using (var graphics = CreateGraphics()) scale = graphics.DpiX / 96F;
    var area = Screen.FromControl(this).WorkingArea;
    // Both sizes are capped by the screen's working area. At scale 1 with a 1366×728 area,
    // ClientSize becomes 1334×663 instead of 1460×845.
    MinimumSize = new Size(Math.Min(area.Width, S(790)), Math.Min(area.Height, S(530)));
    ClientSize = new Size(Math.Min(S(1460), area.Width - 32),
			  Math.Min(S(845), area.Height - 65));
    rail.BackColor = StudioDesign.Rail;
    signin.BackColor = StudioDesign.Rail; shell.BackColor = StudioDesign.Bg;
    metrics.BackColor = StudioDesign.Surface;
    Field(email, emailBox, "E-mail da conta"); Field(password, passBox, "Senha da conta");
    email.MaxLength = 254; password.MaxLength = 512; password.UseSystemPasswordChar = true;
     remember.ForeColor = StudioDesign.Muted; remember.BackColor = signin.BackColor;
     gameName.Font = StudioDesign.Face(51F, false, "Georgia");
     posterName.Font = StudioDesign.Face(61F, false, "Georgia");
     emptyIcon.Font = StudioDesign.Face(31F, false, "Segoe MDL2 Assets");
     achIcon.Font = StudioDesign.Face(34F, false, "Segoe MDL2 Assets");
     Tint(StudioDesign.Muted, loginLead, posterLine, status, gameGenre, footer,
	  emptyText, timeLabel, installLabel, platformLabel, noOrders, refundNote);
     Tint(StudioDesign.Accent, libKicker, emptyIcon, achIcon, loginMessage);
     Add(this, loginRoot, rail, shell);
     Add(loginRoot, poster, signin); Add(poster, posterName, posterLine);
     Add(signin, loginBrand, loginTitle, loginLead, mailLabel,
	 emailBox, passLabel, passBox, remember, enter, website, loginMessage);
     Add(rail, railBrand);
     Add(shell, title, refresh, pages, footer, verifyingAccess);
     Add(pages, library, ordersPage, achievements, productPage); pages.AutoScroll=true;
     Add(library, cover, activityName, metrics, blank);
     Add(cover, libKicker, gameName, gameGenre, game, status, progress);
     Add(metrics, timeLabel, playtime, installLabel, installValue, platformLabel, platformValue);
     Add(library,ownedDlcTitle,ownedDlc[0],ownedDlc[1]);
     // The product id is copied per iteration so each expansion button downloads its own entry of
     // dlcIds.
     for(int i=0;i<2;i++){string product=dlcIds[i];ownedDlc[i].Click+=delegate{DownloadExpansion(product);};}
     Add(blank, emptyIcon, emptyTitle, emptyText, explore);
     Add(achievements, achIcon, achTitle);
     history.View = View.Details; history.FullRowSelect = true; history.MultiSelect = false;
	 history.HideSelection = false; history.BorderStyle = BorderStyle.None;
	 history.BackColor = StudioDesign.Surface; history.ForeColor = StudioDesign.Ink;
     history.HeaderStyle = ColumnHeaderStyle.Nonclickable;
     history.Columns.Add("Compra"); history.Columns.Add("Data");
     history.Columns.Add("Total"); history.Columns.Add("Situação");
     history.Font = StudioDesign.Face(10F, false, "Segoe UI");
     history.AccessibleName = "Histórico de compras";
     // A details ListView takes its row height from the small image height, so this one-pixel-wide
     // image list sets rows to 39 design units.
     rowHeights.ImageSize = new Size(1, S(39));
     history.SmallImageList = rowHeights;
     history.OwnerDraw = true;
     history.DrawColumnHeader += delegate(object sender, DrawListViewColumnHeaderEventArgs e) {
       using (var brush = new SolidBrush(Color.FromArgb(49, 50, 50))) e.Graphics.FillRectangle(brush, e.Bounds);
	   TextRenderer.DrawText(e.Graphics, e.Header.Text, StudioDesign.Face(10F, true, "Segoe UI"), Rectangle.Inflate(e.Bounds, -7, 0), StudioDesign.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
     };
     // In Details view every cell is painted by DrawSubItem; default drawing is kept only for
     // other views.
     history.DrawItem += delegate(object sender, DrawListViewItemEventArgs e) { if (history.View != View.Details) e.DrawDefault = true; };
     history.DrawSubItem += delegate(object sender, DrawListViewSubItemEventArgs e) {
       Rectangle b = e.Bounds;
       using (var brush = new SolidBrush(e.Item.Selected ? Color.FromArgb(53, 59, 39) : StudioDesign.Surface))
	 e.Graphics.FillRectangle(brush, b);
       using (var pen = new Pen(StudioDesign.Edge)) e.Graphics.DrawLine(pen, b.Left, b.Bottom - 1, b.Right, b.Bottom - 1);
       // The first column is bold. The status column uses the accent colour only for the exact
       // text OrderState returns for paid, available orders.
       TextRenderer.DrawText(e.Graphics, e.SubItem.Text, StudioDesign.Face(10F, e.ColumnIndex == 0, "Segoe UI"), Rectangle.Inflate(b, -7, 0),
			e.ColumnIndex==3&&e.SubItem.Text=="Pagamento confirmado"?StudioDesign.Accent:StudioDesign.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
     };
     // The ids panel and refund controls follow the selected order and are cleared when nothing is
     // selected.
     history.SelectedIndexChanged += delegate{var selected=SelectedOrder();historyIds.ShowIds(selected==null?null:selected.Id,selected==null?null:selected.AsaasPaymentId);UpdateRefundControls();};
     // When the table is shown with rows but no selection, the first row is selected so the ids
     // and refund controls have an order to show.
     history.VisibleChanged += delegate{if(history.Visible&&history.Items.Count>0&&history.SelectedItems.Count==0)history.Items[0].Selected=true;};
     refundAction.AccessibleName="Solicitar reembolso";
     refundAction.Visible=false;refundState.Visible=refundNote.Visible=false;
     refundAction.Click += RefundAction_Click;
     Add(ordersPage, history, refundState, refundNote, refundAction, historyIds, noOrders, storeLink);
     storeLink.Click += delegate { Navigate(1); };
     BuildProductPage();
     BuildShowcase();
     progress.Visible = false; progress.AccessibleName = "Progresso do download";
     title.AccessibleName = "Seção"; user.AutoEllipsis = true;
     Resize += delegate { LayoutView(); };
     constructed = true; Navigate(HomePage);
  }

  private void Navigate(int page) {
    // A playing film is stopped whenever the product page is left. The product page highlights the
    // same rail entry as route 1, and other pages take their title from tabs.
    if(page!=ProductPage&&filmPlayer!=null)StopFilm();tab = page;title.Text=page==HomePage?"Início":(page==ProductPage?"Detalhes do jogo":tabs[page]);int visibleRoute=page==ProductPage?1:page;
     for(int index=0;index<navigation.Length;index++){navigation[index].Selected=navRoutes[index]==visibleRoute;navigation[index].Invalidate();}library.Visible = page == 0;shopShowcase.Visible=page==1;
     homeShowcase.Visible=page==HomePage;
     ordersPage.Visible = page == 2; achievements.Visible = page == 3; productPage.Visible=page==ProductPage;
    // The gallery loads and the product page renders only when that page is the one being opened.
    if(page==ProductPage){LoadGallery();RenderProductPage();}
    // Scroll goes back to the top before layout, because LayoutView places the page root at the
    // current scroll position.
    pages.AutoScrollPosition = Point.Empty; LayoutView(); UpdateControls();
  }

  private void LayoutView() {
    // Column widths are set at the end, so layout waits until all four history columns exist.
    if (!constructed || Disposing || IsDisposed || history.Columns.Count < 4) return;
     // Width and height are in design units. The poster takes 55% but at least 240: at width 1000
     // the poster is 550, the sign-in side 450, the card 365 wide and 42 from its left edge.
     int width=(int)(ClientSize.Width/scale), height=(int)(ClientSize.Height/scale), sidebar=Math.Max(240,(int)(width*.55f)), side=width-sidebar;
     int cardWidth=Math.Min(365,side-50), cardLeft=(side-cardWidth)/2, cardTop=Math.Max(12,(height-489)/2);
     At(loginRoot,0,0,width,height);At(poster,0,0,sidebar,height);At(signin,sidebar,0,side,height);
     At(posterName,36,height-166,sidebar-65,99);At(posterLine,40,height-69,sidebar-65,31);
     At(loginBrand,cardLeft,cardTop,185,56);At(loginTitle,cardLeft,cardTop+78,cardWidth,47);At(loginLead,cardLeft,cardTop+126,cardWidth,27);
     At(mailLabel,cardLeft,cardTop+172,cardWidth,24);At(emailBox,cardLeft,cardTop+198,cardWidth,42);At(email,11,9,cardWidth-22,26);
     At(passLabel,cardLeft,cardTop+250,cardWidth,24);At(passBox,cardLeft,cardTop+276,cardWidth,42);At(password,11,9,cardWidth-22,26);
     At(remember,cardLeft,cardTop+329,cardWidth,26);At(enter,cardLeft,cardTop+371,cardWidth,44);At(website,cardLeft,cardTop+425,cardWidth,40);
     At(loginMessage,cardLeft,cardTop+470,cardWidth,44);At(backFromLogin,16,14,151,33);
      // The store flag covers both the shop and home showcases; the rail has zero width on the
      // shop route, where the store strip replaces it.
      bool storeRoute=tab==1;bool store=storeRoute||tab==HomePage;
      int railWidth=storeRoute?0:(width<990?154:Math.Min(238,width/6));
     int contentWidth=width-railWidth;int pad=contentWidth<710?12:18;int inner=contentWidth-pad*2;
     At(rail,0,0,railWidth,height);At(railBrand,19,15,railWidth-38,55);
     // Navigation items shrink below a height of 640. Items from index 5 on sit 15 lower, below
     // the divider drawn just after the fifth item.
     int navHeight=height<640?37:46,navTop=height<640?81:103;
     for(int index=0;index<navigation.Length;index++)At(navigation[index],11,navTop+index*navHeight+(index>=5?15:0),railWidth-22,navHeight-5);At(railDivider,18,navTop+5*navHeight+4,railWidth-36,1);At(railTransfer,17,height-65,railWidth-34,48);
     At(shell,railWidth,0,contentWidth,height);LayoutHubHeader(contentWidth,storeRoute?16:pad);LayoutStoreStrip(width);
     storeStrip.Visible=storeRoute;
     // On showcase pages the refresh button appears only when a catalog problem is reported, and
     // it moves to the bottom-right beside a shortened footer.
     title.Visible=!store;refresh.Visible=!store||catalogProblem.Length>0;At(title,pad,65,inner-125,39);At(refresh,contentWidth-pad-100,66,100,32);
    if (store&&refresh.Visible) At(refresh, contentWidth-pad-95, height-27, 95, 25);
     int top=store?63:110;int pageHeight=Math.Max(1,height-top-24);
     At(pages,pad,top,inner,pageHeight);At(verifyingAccess,pad,top,inner,pageHeight);At(footer,Math.Max(10,pad),height-23,inner-(store&&refresh.Visible?115:16),22);
     // The cover takes 54% of the page height, kept between 244 and 349.
     int innerWidth=inner;int coverHeight=Math.Min(349,Math.Max(244,(int)(pageHeight*.54)));bool withOwnedDlc=account!=null&&account.OwnedExpansions.Count>0;
     // The owned-expansion row sits under the cover and metrics only when the game itself is
     // owned; otherwise it starts at the top.
     int ownedDlcTop=lastState==LibraryState.Available?coverHeight+183:0;
     int libTableHeight=tab==0&&withOwnedDlc?Math.Max(pageHeight,ownedDlcTop+104):pageHeight;
     ShowcasePage showcase=storeRoute?shopShowcase:homeShowcase;
     // The showcase reports its content height in pixels, so it is divided by scale to get back to
     // design units.
     if(store) libTableHeight=Math.Max(pageHeight,(int)Math.Ceiling(showcase.ContentHeight(S(innerWidth))/scale));
     if(tab==ProductPage) libTableHeight=Math.Max(pageHeight,LayoutProductPage(innerWidth-18));
     // Content taller than the viewport brings a vertical scrollbar. The width is reduced by the
     // scrollbar, and the showcase height is measured again because narrower content can grow
     // taller.
     if(libTableHeight>pageHeight) {
       innerWidth-=(int)Math.Ceiling(SystemInformation.VerticalScrollBarWidth/scale);
       if(store)libTableHeight=Math.Max(pageHeight,(int)Math.Ceiling(showcase.ContentHeight(S(innerWidth))/scale));
     }
     Control pageRoot = !store ? (tab==ProductPage?productPage:(tab==0?library:(tab==2?ordersPage:(Control)achievements))) : showcase;
     // AutoScrollMinSize drives the scrollbar. The page root is placed at AutoScrollPosition,
     // which is negative when scrolled, so the current scroll offset survives relayout.
     pages.AutoScrollMinSize = new Size(0, S(libTableHeight)); Point pos = pages.AutoScrollPosition;
     pageRoot.SetBounds(pos.X, pos.Y, S(innerWidth), S(libTableHeight));
     // The product page is laid out again at the final width; the earlier call only measured its
     // height, 18 units narrower.
     if(tab==ProductPage)LayoutProductPage(innerWidth);
     int coverTextX=innerWidth<700?22:33;At(cover,0,0,innerWidth,coverHeight);At(libKicker,coverTextX,18,innerWidth/2,21);At(gameName,coverTextX-3,44,innerWidth/2+20,80);
     At(gameGenre,coverTextX,126,innerWidth/2,25);At(game,coverTextX,coverHeight-82,182,40);
     At(manageInstall,coverTextX+194,coverHeight-82,179,40);
     At(status,coverTextX,coverHeight-39,innerWidth-coverTextX*2,31);At(progress,coverTextX,coverHeight-8,innerWidth-2*coverTextX,6);At(activityName,0,coverHeight+20,innerWidth,34);At(metrics,0,coverHeight+66,innerWidth,98);
     // Metrics are split into three equal columns across the width minus 30, each label inset 18
     // units.
     int metricWidth=(innerWidth-30)/3;At(timeLabel,18,12,metricWidth-8,24);At(playtime,18,43,metricWidth-8,37);
     At(installLabel,metricWidth+18,12,metricWidth-8,24);At(installValue,metricWidth+18,43,metricWidth-8,37);
     At(platformLabel,metricWidth*2+18,12,metricWidth-8,24);At(platformValue,metricWidth*2+18,43,metricWidth-8,37);
     At(blank,0,0,innerWidth,pageHeight);At(ownedDlcTitle,0,ownedDlcTop,innerWidth,39);
     // Only owned expansions get a button, placed left to right 194 units apart, so a single owned
     // expansion starts at the left edge.
     int dlcLeft=0;for(int i=0;i<2;i++){if(withOwnedDlc&&account.OwnedExpansions.Contains(dlcIds[i])){At(ownedDlc[i],dlcLeft,ownedDlcTop+46,180,40);dlcLeft+=194;}}
     int emptyTop=Math.Max(32,(pageHeight-188)/2);At(emptyIcon,22,emptyTop,innerWidth-44,46);At(emptyTitle,22,emptyTop+54,innerWidth-44,42);At(emptyText,22,emptyTop+104,innerWidth-44,30);
     At(explore,22,emptyTop+151,158,40);At(achIcon,22,emptyTop,innerWidth-44,55);At(achTitle,22,emptyTop+66,innerWidth-44,47);
     At(noOrders,12,15,innerWidth-24,40);At(storeLink,12,62,155,39);ordersArea=new Size(innerWidth,pageHeight);LayoutOrders();
    At(historyIds,0,pageHeight-90,innerWidth,84);
    // Columns take 28%, 17% and 15%, and the last takes the rest: a 1000-pixel table gives 280,
    // 170, 150 and 400. The width is never below 300.
    int tableWidth=Math.Max(300,history.ClientSize.Width-SystemInformation.VerticalScrollBarWidth);
    history.Columns[0].Width=(int)(tableWidth*.28);history.Columns[1].Width=(int)(tableWidth*.17);
    history.Columns[2].Width=(int)(tableWidth*.15);history.Columns[3].Width=tableWidth-history.Columns[0].Width-history.Columns[1].Width-history.Columns[2].Width;
  }

  private void UpdateControls() {
    if (!constructed) return;
    // Sign-in stays visible only while no token exists, so the login screen hides as soon as a
    // token is stored.
    bool login = store.Token.Length > 0, signing = signingIn && !login;
    loginRoot.Visible = signing; rail.Visible = !signing&&tab!=1; shell.Visible = !signing;backFromLogin.Enabled=!busy;
     enter.Enabled = website.Enabled = !busy; refresh.Enabled = !busy; leave.Enabled =!busy&&launchedGame==null&&!finishingGame;
    game.Enabled = !busy&&!finishingGame&&launchedGame==null&&release != null&&localGame!=LocalGameState.Unavailable;
    AcceptButton = signing ? enter : null; presence.Enabled = !busy && account != null && account.Presence != null;
    bool own = lastState == LibraryState.Available; bool all=account!=null&&account.OwnedExpansions.Count>0;
    // The empty-library message shows only when neither the game nor any expansion is owned.
    cover.Visible = metrics.Visible = activityName.Visible = own; blank.Visible = !own&&!all;ownedDlcTitle.Visible=all;
    for(int i=0;i<2;i++){ownedDlc[i].Visible=all&&account.OwnedExpansions.Contains(dlcIds[i]);ownedDlc[i].Enabled=!busy;}
    game.Visible = own && release != null;
    UpdateRefundControls();
    UpdateProductControls();
    RefreshShowcase();
  }

  /// <summary>
  /// Order status is checked before license, so a refunded or canceled order never shows a license
  /// message. Paid and available orders read as confirmed; paid but unavailable orders show their
  /// date or a fallback. Unknown states fall back to a neutral text.
  /// </summary>
  private static string OrderState(StoreOrder o) {
    if (o.Status == "refunded") return "Estornado";
    if (o.Status == "contested") return "Pagamento em contestação";
    if (o.Status == "pending") return "Aguardando pagamento";
    if (o.Status == "canceled") return "Cancelado";
    if (o.License == "suspended") return "Licença suspensa";
    if (o.License == "revoked") return "Licença revogada";
    if (o.Status == "paid") return o.Available
      ? "Pagamento confirmado" : "Pago · " + (string.IsNullOrEmpty(o.Date) ? "Em breve" : o.Date);
    return "Em análise";
  }

  private void RenderAccount() {
    user.Text = account == null ? "" : account.Email;
     presence.Text = account == null || string.IsNullOrEmpty(account.Presence) ? "Presença indisponível" : account.Presence == "online" ? "●   Online   ▾" : "○   Offline   ▾";
     presence.ForeColor=account!=null&&account.Presence=="online"?StudioDesign.Accent:StudioDesign.Muted;RenderPlaytime();
    // The signature joins every order field the table or refund controls show. The list is rebuilt
    // only when it changes, so repeated refreshes do not reset selection or scroll.
    var signature = new StringBuilder();
    if (account != null) foreach (var o in account.Orders) signature.Append(o.Id).Append('|').Append(o.Status)
	.Append('|').Append(o.License).Append('|').Append(o.Available)
	.Append('|').Append(o.Date).Append('|').Append(o.Price)
	.Append('|').Append(o.AsaasPaymentId).Append('|').Append(o.RefundStatus).Append('|').Append(o.RefundId).Append(';');
    if (historySignature != signature.ToString()) {
      // Selection and the top visible row are remembered by order id, which each row stores in
      // ToolTipText.
      string selected = history.SelectedItems.Count > 0 ? history.SelectedItems[0].ToolTipText : null;string scrollToken=history.IsHandleCreated&&history.TopItem!=null?history.TopItem.ToolTipText:null;ListViewItem restoredScroll=null;
      history.BeginUpdate(); history.Items.Clear();
      if (account != null) foreach (var o in account.Orders) {
	string product = o.Product == "hospzu" ? "HOSPZU" :
			 o.Product == "vilarem" ? "Vilarém" :
			 o.Product == "o-vigia" ? "O Vigia" : o.Product;
	// Created is read as Unix seconds. The upper bound keeps AddSeconds inside DateTime's range,
	// and zero, negative or larger values show a dash.
	string date = o.Created > 0 && o.Created < 253402200000L
		      ? new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(o.Created).ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
		      : "—";
	var row = new ListViewItem(new [] {
	  product, date, o.Price, OrderState(o) });
	row.ToolTipText = o.Id; row.Tag = o; history.Items.Add(row);
	if (o.Id == selected) row.Selected = true;
	if (o.Id == scrollToken) restoredScroll = row;
      }
      // After a rebuild, the first row is selected if the old order is gone. An empty list clears
      // the ids panel, and the old top row is restored only while the table is visible.
      historySignature = signature.ToString();history.EndUpdate();if(history.Items.Count>0&&history.SelectedItems.Count==0)history.Items[0].Selected=true;if(history.Items.Count==0)historyIds.ShowIds(null,null);if(restoredScroll!=null&&history.Visible)history.TopItem=restoredScroll;
    }
    history.ShowItemToolTips = true;
     history.Visible = history.Items.Count > 0;
     storeLink.Visible = noOrders.Visible = history.Items.Count == 0;UpdateRefundControls();RenderProductPage();
  }

  /// <summary>
  /// Returns an order only when exactly one row is selected and its Tag holds a StoreOrder.
  /// </summary>
  private StoreOrder SelectedOrder(){return history.SelectedItems.Count==1?history.SelectedItems[0].Tag as StoreOrder:null;}
  private void UpdateRefundControls(){
    if(!constructed)return;
    // A non-null state text means a refund already has a status, so the label shows it and the
    // request button hides. The button is enabled only when not busy, signed in and eligible.
    StoreOrder order=history.Items.Count>0?SelectedOrder():null;string state=RefundRequestDialog.StateText(order);
    refundState.Text=state??"";refundState.ForeColor=order!=null&&order.RefundStatus=="pending"?StudioDesign.Accent:StudioDesign.Ink;refundNote.Text=RefundRequestDialog.StateDetail(order);
    refundState.Visible=state!=null;refundNote.Visible=refundNote.Text.Length>0;refundAction.Visible=order!=null&&state==null;
    refundAction.Enabled=!busy&&store.Token.Length>0&&RefundRequestDialog.Eligible(order);LayoutOrders();
  }
}
}
