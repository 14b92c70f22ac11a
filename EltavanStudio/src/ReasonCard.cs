/*
 * A custom card control that acts as one option in a radio-style group. It paints a rounded
 * gradient box with a radio circle and a wrapped label. Clicks, Space and the accessibility
 * default action go to the owner's choose callback. Arrow keys go to the step callback as -1 or
 * +1. The card never sets Checked on itself, so selection changes only when outside code assigns
 * it. The file also declares the LibraryState enumeration.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace Eltavan.Studio
{
    internal sealed class ReasonCard : Control
    {
        /// <summary>
        /// NoPrefix keeps '&amp;' in labels as literal text instead of a mnemonic marker. Need and
        /// OnPaint share these flags so the measured height matches the drawn text.
        /// </summary>
        private const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;

        /// <summary>
        /// The card itself never reads this value. Both callbacks receive the card, which lets the
        /// owner identify the option.
        /// </summary>
        internal readonly string Code;
        private readonly Action<ReasonCard> choose;
        private readonly Action<ReasonCard, int> step;
        private bool selected;
        private bool hot;

        internal ReasonCard(string code, string label, Action<ReasonCard> onChoose, Action<ReasonCard, int> onStep)
        {
            Code = code;
            choose = onChoose;
            step = onStep;
            // The label also serves as the accessible name, so screen readers announce the visible
            // text.
            Text = AccessibleName = label;
            AccessibleRole = AccessibleRole.RadioButton;
            // SupportsTransparentBackColor is required for the Transparent BackColor set next.
            // Selectable lets the card take focus and keys. ResizeRedraw matters because every
            // painted position depends on the current size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Font = StudioDesign.Face(10f, false, "Segoe UI");
            Cursor = Cursors.Hand;
            Margin = Padding.Empty;
        }

        internal bool Checked
        {
            get { return selected; }
            set
            {
                // Returning early avoids a needless repaint and a duplicate state-change
                // notification.
                if (selected == value) return;
                selected = value;
                Invalidate();
                // Notifying needs a window handle, so assignments made before the handle exists
                // are only repainted. The -1 child id refers to the control itself.
                if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
            }
        }

        /// <summary>
        /// Returns a height in unscaled units for an unscaled width. The 64 subtracted matches the
        /// 50-unit text offset plus the 14-unit right margin in OnPaint. For example, with u = 1.5
        /// and width 300, text is measured at 354 px; a 38 px result gives ceil(25.3) + 24 = 50.
        /// The height never drops below 46.
        /// </summary>
        internal int Need(int width)
        {
            float u = LauncherCheckout.ui;
            Size measured = TextRenderer.MeasureText(Text, Font, new Size(Math.Max(1, (int)Math.Round((width - 64) * u)), int.MaxValue), Flags);
            return Math.Max(46, (int)Math.Ceiling(measured.Height / u) + 24);
        }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new ReasonAccess(this);
        }

        /// <summary>
        /// Without this, arrow keys would be used for dialog navigation and would never reach
        /// OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Left:
                case Keys.Up:
                case Keys.Right:
                case Keys.Down:
                    return true;
                default:
                    return base.IsInputKey(keyData);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Keys already handled by a KeyDown subscriber, and all keys while disabled, are left
            // alone.
            if (e.Handled || !Enabled) return;
            if (e.KeyCode == Keys.Space) choose(this);
            else if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Left) step(this, -1);
            else if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Right) step(this, 1);
            else return;
            // Only reached for Space and the arrow keys, since every other key returned above.
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (!Enabled) return;
            // Focusing first means the chosen card shows focus cues and receives later arrow keys.
            Focus();
            choose(this);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            hot = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hot = false;
            Invalidate();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            ButtonRenderer.DrawParentBackground(graphics, ClientRectangle, this);
            // The parent background is still painted for very small sizes. Only the card drawing
            // is skipped, so rounded geometry with negative sizes is never built.
            if (Width < 8 || Height < 8) return;
            float u = LauncherCheckout.ui, radius = 12f * u;
            Color lime = LauncherCheckout.Lime;
            bool highlighted = hot && Enabled;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel offset and the width minus 1 keep the 1-unit outline on whole pixels
            // inside the client area.
            using (GraphicsPath shape = LauncherCheckout.Round(new RectangleF(.5f, .5f, Width - 1f, Height - 1f), radius))
            {
                using (LinearGradientBrush fill = selected
                    ? new LinearGradientBrush(ClientRectangle, Color.FromArgb(240, 29, 46, 27), Color.FromArgb(244, 14, 21, 16), 90f)
                    : new LinearGradientBrush(ClientRectangle, highlighted ? Color.FromArgb(240, 37, 43, 41) : Color.FromArgb(232, 27, 32, 31), Color.FromArgb(238, 16, 19, 19), 90f))
                    graphics.FillPath(fill, shape);
                if (selected)
                    for (int i = 1; i <= 2; i++)
                    {
                        // The two rings sit 1.6u and 3.2u inside the edge with alpha 30 and 16,
                        // giving a fading inner glow. Their radius shrinks by the inset but stays
                        // at least 2.
                        float inset = i * 1.6f * u;
                        using (GraphicsPath glow = LauncherCheckout.Round(new RectangleF(.5f + inset, .5f + inset, Width - 1f - 2f * inset, Height - 1f - 2f * inset), Math.Max(2f, radius - inset)))
                        using (Pen aura = new Pen(Color.FromArgb(44 - i * 14, lime), 1.6f * u))
                            graphics.DrawPath(aura, glow);
                    }
                using (Pen outline = new Pen(selected ? Color.FromArgb(225, lime) : highlighted ? Color.FromArgb(160, lime) : Color.FromArgb(66, 74, 70), (selected ? 1.6f : 1f) * u))
                    graphics.DrawPath(outline, shape);
            }
            // The circle spans 17 to 36 units and is centered vertically. The selected dot is
            // inset 26% and is 48% of the diameter, so it sits exactly in the middle.
            float radio = 19f * u, circleX = 17f * u, circleY = (Height - radio) / 2f;
            using (Pen stroke = new Pen(selected ? lime : Enabled ? Color.FromArgb(150, 160, 154) : Color.FromArgb(88, 96, 92), 1.8f * u))
                graphics.DrawEllipse(stroke, circleX, circleY, radio, radio);
            if (selected)
                using (SolidBrush dot = new SolidBrush(lime))
                    graphics.FillEllipse(dot, circleX + radio * .26f, circleY + radio * .26f, radio * .48f, radio * .48f);
            // Despite its name, right is the text width: the card width minus the 50-unit offset
            // and the 14-unit margin, kept at least 1.
            int left = (int)Math.Round(50f * u), right = Math.Max(1, Width - left - (int)Math.Round(14f * u));
            Size measured = TextRenderer.MeasureText(graphics, Text, Font, new Size(right, int.MaxValue), Flags);
            Color ink = !Enabled ? LauncherCheckout.Muted : (selected ? LauncherCheckout.White : Color.FromArgb(224, 230, 224));
            TextRenderer.DrawText(graphics, Text, Font, new Rectangle(left, (Height - measured.Height) / 2, right, measured.Height), ink, Flags);
            // The dotted focus ring appears only when Windows shows keyboard focus cues, so mouse
            // clicks alone do not show it.
            if (Focused && ShowFocusCues)
                using (GraphicsPath keyboard = LauncherCheckout.Round(new RectangleF(4f * u, 4f * u, Width - 1f - 8f * u, Height - 1f - 8f * u), Math.Max(2f, radius - 4f * u)))
                using (Pen dashed = new Pen(lime, u) { DashStyle = DashStyle.Dot })
                    graphics.DrawPath(dashed, keyboard);
        }

        /// <summary>
        /// Reports the radio-button role and the Checked state to accessibility clients, and routes
        /// their default action to the choose callback.
        /// </summary>
        private sealed class ReasonAccess : ControlAccessibleObject
        {
            private readonly ReasonCard card;

            internal ReasonAccess(ReasonCard owner)
                : base(owner)
            {
                card = owner;
            }

            public override AccessibleRole Role
            {
                get { return AccessibleRole.RadioButton; }
            }

            public override AccessibleStates State
            {
                get
                {
                    AccessibleStates state = base.State;
                    if (card.Checked) state |= AccessibleStates.Checked;
                    return state;
                }
            }

            public override string DefaultAction
            {
                // A fixed label for the default action; it does not come from the card's text.
                get { return "Selecionar"; }
            }

            public override void DoDefaultAction()
            {
                // Matches OnClick: a disabled card ignores the action.
                if (card.Enabled) card.choose(card);
            }
        }
    }

    /// <summary>
    /// Ten states with implicit values 0 to 9, so Missing is the default value.
    /// </summary>
    internal enum LibraryState
    {
        Missing,
        Coming,
        Available,
        Pending,
        Refunded,
        Contested,
        Canceled,
        Inactive,
        Suspended,
        Revoked
    }
}
