/*
 * Draws a CheckBox as a rounded slider. The constructor switches to user painting with double
 * buffering. OnPaint clears the background, fills a pill shape from CheminArrondi in a color
 * chosen by Checked and Enabled, places a white knob at the left or right end, then draws Text
 * beside it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SynoZa
{
    // Contrôle owner-drawn : sémantique CheckBox
    // (Checked/CheckedChanged/Text/AutoCheck), apparence glissière bleue/grise.
    internal class ToggleSwitch : CheckBox
    {
        private const int LargeurGlissiere = 36;
        private const int HauteurGlissiere = 17;

        public ToggleSwitch()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AutoSize = false;
            Height = 21;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);

            // Centers the track vertically; with the default height of 21 and a track height of
            // 17, y = 2.
            int y = (Height - HauteurGlissiere) / 2;
            Rectangle glissiere = new Rectangle(1, y, LargeurGlissiere, HauteurGlissiere);
            Color couleur;
            if (!Enabled)
            {
                couleur = Checked ? Color.FromArgb(160, 190, 220) : Color.FromArgb(210, 210, 210);
            }
            else
            {
                couleur = Checked ? Color.FromArgb(0, 120, 215) : Color.FromArgb(165, 165, 165);
            }
            using (GraphicsPath chemin = CheminArrondi(glissiere))
            using (SolidBrush pinceau = new SolidBrush(couleur))
            {
                g.FillPath(pinceau, chemin);
            }

            int diametre = HauteurGlissiere - 4;
            // The knob diameter is 13. When checked, its left edge is at 1+36-13-2 = 22; when
            // unchecked, it is at 1+2 = 3. This leaves a 2-pixel margin inside the track.
            int xCurseur = Checked ? glissiere.Right - diametre - 2 : glissiere.Left + 2;
            using (SolidBrush pinceauCurseur = new SolidBrush(Color.White))
            {
                g.FillEllipse(pinceauCurseur, xCurseur, y + 2, diametre, diametre);
            }

            // The text starts 7 pixels right of the track (x = 44) and fills the remaining width.
            Rectangle zoneTexte = new Rectangle(glissiere.Right + 7, 0, Width - glissiere.Right - 7, Height);
            TextRenderer.DrawText(g, Text, Font, zoneTexte, Enabled ? ForeColor : SystemColors.GrayText, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            if (Focused && ShowFocusCues)
            {
                ControlPaint.DrawFocusRectangle(g, new Rectangle(0, 0, Width, Height));
            }
        }

        private static GraphicsPath CheminArrondi(Rectangle r)
        {
            GraphicsPath chemin = new GraphicsPath();
            // The arc diameter equals the rectangle height, so the two half-circles give fully
            // rounded ends, joined by straight edges when the figure closes.
            int diametre = r.Height;
            chemin.AddArc(r.Left, r.Top, diametre, diametre, 90, 180);
            chemin.AddArc(r.Right - diametre, r.Top, diametre, diametre, 270, 180);
            chemin.CloseFigure();
            return chemin;
        }
    }
}
