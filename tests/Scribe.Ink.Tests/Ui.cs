using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

// WinForms under Mono wants one thread at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Scribe.Ink.Tests
{
    /// <summary>Drives a control as a user would, by its protected input handlers.</summary>
    internal static class Ui
    {
        /// <summary>
        /// Calls a protected On* handler of Control through reflection. No window messages are
        /// involved, so the control does not have to be shown.
        /// </summary>
        public static void Call(Control c, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
        }

        /// <summary>
        /// Needs at least one point. A single point gives a press and a release at the same place.
        /// </summary>
        public static void Drag(Control c, params Point[] points)
        {
            // Press and release carry a click count of 1, moves a count of 0.
            Call(c, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, points[0].X, points[0].Y, 0));
            for (int i = 1; i < points.Length; i++)
                Call(c, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, points[i].X, points[i].Y, 0));
            Point last = points[points.Length - 1];
            Call(c, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, last.X, last.Y, 0));
        }

        public static void Click(Control c, int x, int y)
        {
            MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, x, y, 0);
            Call(c, "OnMouseDown", e);
            Call(c, "OnMouseUp", e);
            // Raised in the order WinForms uses: down, up, then click.
            Call(c, "OnMouseClick", e);
        }

        public static void Type(Control c, string text)
        {
            foreach (char ch in text)
            {
                // Every character other than '\r' is sent with Keys.A as its key code. The
                // character itself arrives in KeyPress.
                Keys k = ch == '\r' ? Keys.Enter : Keys.A;
                Call(c, "OnKeyDown", new KeyEventArgs(k));
                Call(c, "OnKeyPress", new KeyPressEventArgs(ch));
                Call(c, "OnKeyUp", new KeyEventArgs(k));
            }
        }

        public static void Key(Control c, Keys key)
        {
            Call(c, "OnKeyDown", new KeyEventArgs(key));
            // Backspace and Enter type a character too, as they do from the keyboard.
            if (key == Keys.Back || key == Keys.Enter)
                Call(c, "OnKeyPress", new KeyPressEventArgs(key == Keys.Back ? '\b' : '\r'));
            Call(c, "OnKeyUp", new KeyEventArgs(key));
        }

        public static void Paint(Control c)
        {
            // Paints onto an offscreen 600 x 400 bitmap, with the whole bitmap as the clip
            // rectangle.
            using (Bitmap bmp = new Bitmap(600, 400))
            using (Graphics g = Graphics.FromImage(bmp))
                Call(c, "OnPaint", new PaintEventArgs(g, new Rectangle(0, 0, 600, 400)));
        }

        public static T Field<T>(object o, string name)
        {
            // Walks up the base types because GetField does not return private fields that a base
            // class declares.
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null)
                    return (T)f.GetValue(o);
            }
            throw new MissingFieldException(o.GetType().Name, name);
        }
    }
}
