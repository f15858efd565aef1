/*
 * Draws a button as a two-colour top-to-bottom gradient with its caption on top, optionally
 * written vertically. The fill uses a second colour pair whenever the pointer is over the button
 * or it has been marked selected. The mouse overrides only update the IsHighlighted and IsSelected
 * flags, and OnPaint reads them the next time it runs. IsVertical switches the caption to vertical
 * text drawn in a coordinate system rotated by 180 degrees.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace Scribe
{
    public class GradButton : Button
    {
     
        /// <summary>
        /// Normal-state gradient colours. Despite the left/right naming, OnPaint always builds the
        /// brush with LinearGradientMode.Vertical, so BeginColor fills the top and EndColor the
        /// bottom.
        /// </summary>
        private Color cLeft;
        private Color cRight;
        /// <summary>
        /// Top and bottom colours used instead of the normal pair whenever IsHighlighted or
        /// IsSelected is true.
        /// </summary>
        private Color hLeft;
        private Color hRight;
        private bool Vertical = false;
        private bool _IsSelected;
        private bool _IsHighlighted;
        /// <summary>
        /// When true (the default), a click latches IsSelected on; nothing in this class clears it
        /// except the IsSelected setter.
        /// </summary>
        private bool _SaveIsSelected = true;

        public bool SaveIsSelected
        {
            get { return _SaveIsSelected; }
            set { _SaveIsSelected = value; }
        }
        public bool IsSelected
        {
            get { return _IsSelected; }
            set { _IsSelected = value; }
        }

        public bool IsHighlighted
        {
            get { return _IsHighlighted; }
            set { _IsHighlighted = value; }
        }

        public bool IsVertical
        {
            get { return Vertical; }
            set { Vertical=value; }
        }

        public Color BeginColor
        {
            get { return cLeft; }
            set { cLeft = value; }
        }

        public Color BeginHighlightColor
        {
            get { return hLeft; }
            set { hLeft = value; }
        }

        public Color EndColor
        {
            get { return cRight; }
            set { cRight = value; }
        }

        public Color EndHighlightColor
        {
            get { return hRight; }
            set { hRight = value; }
        }

        public GradButton()
        {
            DoubleBuffered = true;
            cLeft = SystemColors.ActiveCaption;
            cRight = SystemColors.Control;
            hLeft = SystemColors.ActiveCaption;
            hRight = SystemColors.Control;
        }

        /// <summary>
        /// Replaces the standard Button drawing entirely, because base.OnPaint is never called: the
        /// whole client area is filled with the gradient and then Text is drawn in ForeColor.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle r = new Rectangle(0, 0, Width, Height);

            LinearGradientBrush brush = null;
            // If the button is highlighted/selected, paint it highlighted
            if (_IsHighlighted || _IsSelected)
                brush = new LinearGradientBrush(r, hLeft, hRight, LinearGradientMode.Vertical);
            else
                brush = new LinearGradientBrush(r, cLeft, cRight, LinearGradientMode.Vertical);

            e.Graphics.FillRectangle(brush, r);

            SolidBrush b = new SolidBrush(ForeColor);
            StringFormat stringFormat = new StringFormat();
            stringFormat.Alignment = StringAlignment.Near;
            if (Vertical)
            {
                stringFormat.FormatFlags = StringFormatFlags.DirectionVertical;
            }

            // Horizontal text is centred vertically using integer division: with Height 30 and
            // Font.Height 14, the text box starts at 15 - 7 = 8.
            RectangleF rectf = new RectangleF(0, (Height / 2) - (Font.Height / 2), Width, Height);
            if (Vertical)
            {
                // In vertical mode the box starts Font.Height/2 from the left edge and 15 down,
                // measured in the rotated coordinates set up below.
                rectf = new RectangleF((Font.Height/2), 15, Width, Height);
            }

            Graphics g = e.Graphics;

            if (Vertical)
            { 
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // Moving the origin to the bottom-right corner before the 180-degree rotation maps
                // a rotated point (x, y) to (Width - x, Height - y), so the drawing still lands
                // inside the control.
                g.TranslateTransform(this.Width, this.Height);
                
                // now everything drawn will be rotated
                // and the following text will even be upside down
                g.RotateTransform(180.0f);
                g.DrawString(this.Text, this.Font, b , rectf, stringFormat);

            }
            else
            {
            g.DrawString(this.Text, this.Font, b, rectf ,stringFormat);
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (_SaveIsSelected)
            {
                _IsSelected = true;
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            // Highlight follows the pointer: it is set on enter and cleared on leave.
            _IsHighlighted = true;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _IsHighlighted = false;
        }
    }
}
