/*
 * Paints a control through an off-screen buffer. Each paint allocates a buffer from the shared
 * buffered-graphics context, lets the derived class draw into it through Render, copies it to the
 * screen and then disposes it. In design mode both paint hooks fall back to the base control, so
 * the designer still draws it.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Scribe
{
    public abstract class BufferedSurface : ScribeControl
    {
        public BufferedSurface()
        {
            this.SetStyle(ControlStyles.UserPaint
                            | ControlStyles.AllPaintingInWmPaint
                            | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (DesignMode)
            {
                base.OnPaint(e);
                return;
            }

            _currentContext = BufferedGraphicsManager.Current;
            // The limit is one pixel larger than the client area in each direction, so a buffer
            // covering the client rectangle fits within it.
            _currentContext.MaximumBuffer = new Size(this.ClientRectangle.Width + 1, this.ClientRectangle.Height + 1);
            _myBuffer = _currentContext.Allocate(e.Graphics, this.ClientRectangle);

                Render(e, _myBuffer);
                try
                {
                    _myBuffer.Render();
                }
                catch (ArgumentException ae)
                {
                    System.Windows.Forms.MessageBox.Show(ae.ToString());
                }

                _myBuffer.Dispose();
            }

        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            // Outside design mode the background is not erased and Render covers the drawing, so
            // the screen never shows a cleared frame between paints.
            if (DesignMode)
            {
                base.OnPaintBackground(pevent);
            }
        }
        private BufferedGraphicsContext _currentContext;
        private BufferedGraphics _myBuffer;

        protected abstract void Render(PaintEventArgs e, BufferedGraphics doubleBuffer);

        public virtual void InvalidateDocument(Rectangle r)
        {
            Invalidate(r);
        }
    }
}
