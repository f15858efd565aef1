// Stand-in for Microsoft.Ink (Tablet PC SDK, Windows only). It collects mouse strokes on a control,
// keeps their points (ink space, HIMETRIC: 0.01 mm), colour, width and extended properties, saves and
// loads them, and draws them with System.Drawing. Only the members Scribe calls are here; the saved
// bytes are this stand-in's own format, not ISF.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;

namespace Microsoft.Ink
{
    public delegate void InkCollectorStrokeEventHandler(object sender, InkCollectorStrokeEventArgs e);

    public class InkCollectorStrokeEventArgs : EventArgs
    {
        public InkCollectorStrokeEventArgs(Stroke stroke) { Stroke = stroke; }
        public Stroke Stroke { get; private set; }
        public bool Cancel { get; set; }
    }

    public class DrawingAttributes
    {
        public DrawingAttributes() { Color = Color.Black; Width = 53; }
        public Color Color { get; set; }
        /// <summary>Pen width in ink units (HIMETRIC).</summary>
        public float Width { get; set; }
        public DrawingAttributes Clone() { return new DrawingAttributes { Color = Color, Width = Width }; }
    }

    public class ExtendedProperty
    {
        internal ExtendedProperty(Guid id, object data) { Id = id; Data = data; }
        public Guid Id { get; private set; }
        public object Data { get; internal set; }
    }

    public class ExtendedProperties : IEnumerable
    {
        private readonly List<ExtendedProperty> _Items = new List<ExtendedProperty>();

        public int Count { get { return _Items.Count; } }
        public void Clear() { _Items.Clear(); }
        public bool DoesPropertyExist(Guid id) { return Find(id) != null; }

        public ExtendedProperty Add(Guid id, object data)
        {
            if (DoesPropertyExist(id))
                throw new ArgumentException("An extended property with this id already exists.");
            ExtendedProperty p = new ExtendedProperty(id, data);
            _Items.Add(p);
            return p;
        }

        public ExtendedProperty this[Guid id]
        {
            get
            {
                ExtendedProperty p = Find(id);
                if (p == null)
                    throw new ArgumentException("No extended property with id " + id);
                return p;
            }
        }

        private ExtendedProperty Find(Guid id) { return _Items.Find(delegate(ExtendedProperty p) { return p.Id == id; }); }
        public IEnumerator GetEnumerator() { return _Items.GetEnumerator(); }
    }

    public class Stroke
    {
        private readonly List<Point> _Points = new List<Point>();

        internal Stroke(Ink ink, DrawingAttributes attributes)
        {
            Ink = ink;
            DrawingAttributes = attributes;
            ExtendedProperties = new ExtendedProperties();
        }

        public Ink Ink { get; internal set; }
        public DrawingAttributes DrawingAttributes { get; set; }
        public ExtendedProperties ExtendedProperties { get; private set; }
        public Point[] GetPoints() { return _Points.ToArray(); }
        internal List<Point> Points { get { return _Points; } }

        public Rectangle GetBoundingBox()
        {
            if (_Points.Count == 0)
                return Rectangle.Empty;
            int l = int.MaxValue, t = int.MaxValue, r = int.MinValue, b = int.MinValue;
            foreach (Point p in _Points)
            {
                l = Math.Min(l, p.X); t = Math.Min(t, p.Y); r = Math.Max(r, p.X); b = Math.Max(b, p.Y);
            }
            return Rectangle.FromLTRB(l, t, r, b);
        }

        internal Stroke CopyTo(Ink ink, Func<Point, Point> map)
        {
            Stroke s = new Stroke(ink, DrawingAttributes.Clone());
            foreach (Point p in _Points)
                s._Points.Add(map(p));
            foreach (ExtendedProperty p in ExtendedProperties)
                s.ExtendedProperties.Add(p.Id, p.Data);
            return s;
        }
    }

    /// <summary>A list of strokes. Ink.Strokes is the ink's own list; CreateStrokes gives a new empty one.</summary>
    public class Strokes : IEnumerable
    {
        private readonly List<Stroke> _Items;

        internal Strokes(Ink ink, List<Stroke> items) { Ink = ink; _Items = items; }

        public Ink Ink { get; private set; }
        public int Count { get { return _Items.Count; } }
        public Stroke this[int index] { get { return _Items[index]; } }
        public void Add(Stroke stroke) { _Items.Add(stroke); }
        public IEnumerator GetEnumerator() { return _Items.ToArray().GetEnumerator(); }

        public Rectangle GetBoundingBox()
        {
            Rectangle box = Rectangle.Empty;
            foreach (Stroke s in _Items)
                box = box.IsEmpty ? s.GetBoundingBox() : Rectangle.Union(box, s.GetBoundingBox());
            return box;
        }
    }

    public class Ink
    {
        private readonly List<Stroke> _Strokes = new List<Stroke>();

        public Strokes Strokes { get { return new Strokes(this, _Strokes); } }
        public Strokes CreateStrokes() { return new Strokes(this, new List<Stroke>()); }

        internal Stroke CreateStroke(DrawingAttributes attributes)
        {
            Stroke s = new Stroke(this, attributes.Clone());
            _Strokes.Add(s);
            return s;
        }

        public void DeleteStroke(Stroke stroke)
        {
            if (_Strokes.Remove(stroke))
                stroke.Ink = null;
        }

        /// <summary>Copies the strokes into this ink, mapping their bounding box onto rectangle.</summary>
        public void AddStrokesAtRectangle(Strokes strokes, Rectangle rectangle)
        {
            Rectangle src = strokes.GetBoundingBox();
            float sx = src.Width == 0 ? 1f : (float)rectangle.Width / src.Width;
            float sy = src.Height == 0 ? 1f : (float)rectangle.Height / src.Height;
            foreach (Stroke s in strokes)
                _Strokes.Add(s.CopyTo(this, delegate(Point p)
                {
                    return new Point(rectangle.X + (int)Math.Round((p.X - src.X) * sx), rectangle.Y + (int)Math.Round((p.Y - src.Y) * sy));
                }));
        }

        public byte[] Save()
        {
            List<object[]> data = new List<object[]>();
            foreach (Stroke s in _Strokes)
            {
                List<object[]> props = new List<object[]>();
                foreach (ExtendedProperty p in s.ExtendedProperties)
                    props.Add(new object[] { p.Id, p.Data });
                data.Add(new object[] { s.GetPoints(), s.DrawingAttributes.Color.ToArgb(), s.DrawingAttributes.Width, props.ToArray() });
            }
            MemoryStream ms = new MemoryStream();
            new BinaryFormatter().Serialize(ms, data.ToArray());
            return ms.ToArray();
        }

        public void Load(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            if (_Strokes.Count != 0)
                throw new InvalidOperationException("Load needs an empty Ink.");
            foreach (object[] rec in (object[][])new BinaryFormatter { Binder = new InkBinder() }.Deserialize(new MemoryStream(data)))
            {
                DrawingAttributes da = new DrawingAttributes { Color = Color.FromArgb((int)rec[1]), Width = (float)rec[2] };
                Stroke s = CreateStroke(da);
                s.Points.AddRange((Point[])rec[0]);
                foreach (object[] p in (object[][])rec[3])
                    s.ExtendedProperties.Add((Guid)p[0], p[1]);
            }
        }
    }

    /// <summary>Saved ink comes from files and from the group, so Load binds only the types it holds.</summary>
    internal class InkBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            if (typeName == typeof(Point).FullName) return typeof(Point);
            if (typeName == typeof(Guid).FullName) return typeof(Guid);
            throw new SerializationException("Ink holds no " + typeName + ".");
        }
    }

    /// <summary>Draws strokes; ink space (HIMETRIC) is mapped to pixels by the graphics' resolution.</summary>
    public class Renderer
    {
        internal const float HimetricPerInch = 2540f;

        public void Draw(Graphics g, Stroke stroke)
        {
            Point[] pts = stroke.GetPoints();
            if (pts.Length == 0)
                return;
            float kx = g.DpiX / HimetricPerInch, ky = g.DpiY / HimetricPerInch;
            float w = Math.Max(1f, stroke.DrawingAttributes.Width * kx);
            PointF[] px = Array.ConvertAll(pts, delegate(Point p) { return new PointF(p.X * kx, p.Y * ky); });
            SmoothingMode old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(stroke.DrawingAttributes.Color, w))
            {
                pen.StartCap = pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                if (px.Length == 1)
                    using (Brush b = new SolidBrush(stroke.DrawingAttributes.Color))
                        g.FillEllipse(b, px[0].X - w / 2, px[0].Y - w / 2, w, w);
                else
                    g.DrawLines(pen, px);
            }
            g.SmoothingMode = old;
        }
    }

    /// <summary>Collects left-button mouse strokes on the attached control while Enabled.</summary>
    public class InkOverlay : IDisposable
    {
        private readonly Control _Control;
        private Stroke _Wet;

        public InkOverlay(Control attachTo)
        {
            _Control = attachTo;
            Ink = new Ink();
            DefaultDrawingAttributes = new DrawingAttributes();
            Renderer = new Renderer();
            AutoRedraw = true;
            _Control.MouseDown += Control_MouseDown;
            _Control.MouseMove += Control_MouseMove;
            _Control.MouseUp += Control_MouseUp;
        }

        public event InkCollectorStrokeEventHandler Stroke;
        public bool Enabled { get; set; }
        public bool AutoRedraw { get; set; }
        public Ink Ink { get; set; }
        public DrawingAttributes DefaultDrawingAttributes { get; set; }
        public Renderer Renderer { get; set; }

        private static Point ToInk(Graphics g, Point p)
        {
            return new Point((int)Math.Round(p.X * Renderer.HimetricPerInch / g.DpiX), (int)Math.Round(p.Y * Renderer.HimetricPerInch / g.DpiY));
        }

        private void Control_MouseDown(object sender, MouseEventArgs e)
        {
            if (!Enabled || e.Button != MouseButtons.Left)
                return;
            _Wet = Ink.CreateStroke(DefaultDrawingAttributes);
            using (Graphics g = _Control.CreateGraphics())
                _Wet.Points.Add(ToInk(g, e.Location));
        }

        private void Control_MouseMove(object sender, MouseEventArgs e)
        {
            if (_Wet == null)
                return;
            // The wet stroke is drawn straight onto the control until the stroke ends.
            using (Graphics g = _Control.CreateGraphics())
            {
                _Wet.Points.Add(ToInk(g, e.Location));
                Renderer.Draw(g, _Wet);
            }
        }

        private void Control_MouseUp(object sender, MouseEventArgs e)
        {
            if (_Wet == null)
                return;
            Stroke s = _Wet;
            _Wet = null;
            InkCollectorStrokeEventArgs args = new InkCollectorStrokeEventArgs(s);
            if (Stroke != null)
                Stroke(this, args);
            if (args.Cancel)
                Ink.DeleteStroke(s);
            _Control.Invalidate();
        }

        public void Dispose()
        {
            _Control.MouseDown -= Control_MouseDown;
            _Control.MouseMove -= Control_MouseMove;
            _Control.MouseUp -= Control_MouseUp;
        }
    }
}
