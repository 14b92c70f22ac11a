/*
 * Paints the hub's profile button, supplies a color table for themed drop-down menus, and holds
 * the launcher's event handlers and startup sequence. Click handlers pass their work to Run, one
 * timer refreshes the library while signed in and idle, and another reports play time while an
 * activity ticket is held. Bootstrap loads the saved session token, then either refreshes the
 * library or reads the catalog, marks the launcher ready, handles a pending play request, and
 * starts both timers last.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;


namespace Eltavan.Studio
{
    internal sealed partial class Launcher : Form
    {
        private sealed partial class HubProfile : Button
        {
            /// <summary>
            /// Paints the whole button by hand: a ringed circular badge with a glyph on the left,
            /// the caption and subline to its right, and an arrow glyph at the far right.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics graphics = e.Graphics;
                // Sizes are given for 96 DPI and multiplied by this factor; at 144 DPI it is 1.5,
                // so the 33-pixel badge becomes 49 pixels after truncation.
                float scale = graphics.DpiX / 96f;
                int badgeSize = (int)(33f * scale);
                int textLeft = (int)(45f * scale);
                // Centring the badge vertically uses (Height - badgeSize) / 2.
                Rectangle badge = new Rectangle((int)(2f * scale), (Height - badgeSize) / 2, badgeSize, badgeSize);

                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(BackColor);

                using (SolidBrush fill = new SolidBrush(StudioDesign.Surface))
                using (Pen ring = new Pen(Online ? StudioDesign.Accent : StudioDesign.Edge, 1.5f * scale))
                {
                    graphics.FillEllipse(fill, badge);
                    graphics.DrawEllipse(ring, badge);
                }

                TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
                TextRenderer.DrawText(graphics, "\uE77B", StudioDesign.Face(12f, false, "Segoe MDL2 Assets"), badge,
                    StudioDesign.Ink, flags | TextFormatFlags.HorizontalCenter);

                // Reserves 20 scaled pixels on the right for the arrow, and Math.Max keeps the
                // text width at least 1 on very narrow buttons.
                int textWidth = Math.Max(1, Width - textLeft - (int)(20f * scale));
                // The caption ends just above the vertical midline, and the subline starts 2
                // scaled pixels below it.
                Rectangle captionArea = new Rectangle(textLeft, Height / 2 - (int)(17f * scale), textWidth, (int)(20f * scale));
                Rectangle sublineArea = new Rectangle(textLeft, Height / 2 + (int)(2f * scale), textWidth, (int)(17f * scale));
                Rectangle arrowArea = new Rectangle(Width - (int)(18f * scale), 0, (int)(16f * scale), Height);

                TextRenderer.DrawText(graphics, Caption, StudioDesign.Face(10f, true, "Segoe UI"), captionArea, StudioDesign.Ink, flags);
                TextRenderer.DrawText(graphics, Subline, StudioDesign.Face(8f, false, "Segoe UI"), sublineArea, StudioDesign.Muted, flags);
                TextRenderer.DrawText(graphics, "\uE70D", StudioDesign.Face(8f, false, "Segoe MDL2 Assets"), arrowArea, StudioDesign.Muted, flags);

                // The focus rectangle is drawn only for a focused button while keyboard cues are
                // shown.
                if (Focused && ShowFocusCues)
                    ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(ClientRectangle, -1, -1));
            }
        }

        /// <summary>
        /// Overrides four colors of the professional tool strip renderer so drop-down menus use the
        /// studio palette; all other colors keep their defaults.
        /// </summary>
        private sealed class HubMenuColors : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground
            {
                get { return StudioDesign.Surface; }
            }

            public override Color MenuItemSelected
            {
                get { return Color.FromArgb(59, 72, 47); }
            }

            public override Color MenuItemBorder
            {
                get { return StudioDesign.Accent; }
            }

            public override Color MenuBorder
            {
                get { return StudioDesign.Edge; }
            }
        }

        private async void OnSignInClick(object sender, EventArgs e)
        {
            await Run(SignIn);
        }

        private async void OnPlayClick(object sender, EventArgs e)
        {
            await Run(PlayOrInstall);
        }

        /// <summary>
        /// DateTime.MinValue is earlier than any real check time. Without a token the catalog is
        /// read with an empty token; otherwise the signed-in library is refreshed.
        /// </summary>
        private async Task ResetCatalog()
        {
            catalogChecked = DateTime.MinValue;
            if (store.Token.Length == 0)
                await ReadCatalog("");
            else
                await RefreshLibrary();
        }

        private async void OnActionClick(object sender, EventArgs e)
        {
            await Run(ProductAction);
        }

        private async void OnSignOutClick(object sender, EventArgs e)
        {
            await Run(SignOutCore);
        }

        private async void OnPollTick(object sender, EventArgs e)
        {
            // Skipped while an action or refresh is running, or when signed out, so a poll never
            // overlaps them.
            if (!busy && !refreshing && store.Token.Length > 0)
                await BackgroundRefresh();
        }

        private async void OnPulseTick(object sender, EventArgs e)
        {
            // Reports whole elapsed seconds with a false flag, and stops reporting once
            // finishingGame is set.
            if (activityTicket.Length > 0 && !finishingGame)
                await ReportActivity(activityTicket, (int)playing.Elapsed.TotalSeconds, false);
        }

        private async void Bootstrap()
        {
            store.Token = SavedSession.Load();
            // Both initial loads are skipped while a play request is pending.
            if (store.Token.Length > 0 && !playPending)
                await Run(RefreshLibrary);
            if (store.Token.Length == 0 && !playPending)
                await ReadCatalog("");

            readyForRequests = true;
            if (playPending && store.Token.Length == 0)
            {
                RequestSignIn(ProductPage);
                Notice("Entre na sua conta para iniciar HOSPZU.");
            }

            // The timers start only after the first load and the pending request are handled.
            ContinuePlayRequest();
            poll.Start();
            pulse.Start();
        }

        private async Task PlayOrInstall()
        {
            await VerifyPlayAccess();
            if (release == null || localGame == LocalGameState.Unavailable)
            {
                ExplainPlayBlock();
                return;
            }

            // Keeps the release that was checked, so the install and the launch both use it even
            // if the field changes during an await.
            Release target = release;
            if (!ReadyToPlay(target))
            {
                // If no earlier version is installed, the user is sent to the product page and
                // nothing is installed here.
                if (!Installation.PreviousVersionInstalled())
                {
                    Navigate(ProductPage);
                    return;
                }

                Navigate(0);
                if (!await InstallAndConfirm(target))
                    return;
            }

            Navigate(0);
            await LaunchInstalled(target);
        }
    }
}
