/*
 * Implements a movable, editable multi-line text block that draws itself onto a BufferedSurface
 * document instead of being a control of its own. The text lives in _lines as strings. A parallel
 * _Rects list holds one measured rectangle per line, stacked downward from Location, and the
 * cursor is the pair (_linePos, _textPos). Keyboard events from the parent control edit _lines
 * through the Perform* handlers, then KeyPress re-measures with CreateText and invalidates. Paint
 * restacks the rectangles, draws the text and cursor, and draws the title bar while hovered.
 * Clicking away ends editing and, if anything changed, serializes the whole block and sends it to
 * the shared network group.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using System.IO;

using Scribe;

namespace Scribe.Data
{
	/// <summary>
	/// Summary description for TextBlock.
	/// </summary>
	[Serializable]
	public class TextBlock : MovableChildControl, INetworkObj, IDeserializationCallback
	{
		[NonSerialized] private bool _IsEditMode;					// are we in edit mode
		/// <summary>
		/// Flips _ShowCursor every 500 ms. It is not serialized, so OnDeserialization creates a new
		/// one.
		/// </summary>
		[NonSerialized] private Timer _CursorTimer = new Timer();	// timer to slow cursor pulse
		[NonSerialized] private bool _ShowCursor = true;			// a flag that tells us whether or not to show the cursor
		/// <summary>
		/// Set in KeyDown and read by the KeyPress that follows: true means the key was already
		/// applied, so no character is inserted.
		/// </summary>
		[NonSerialized] private bool _IsHandled;					// flag to tell us wether or not the key event was processed
		/// <summary>
		/// Ticks every 75 ms only to invalidate the cursor strip, so each blink set by _CursorTimer
		/// reaches the screen.
		/// </summary>
		[NonSerialized] private Timer _PulseTimer = new Timer();	// a timer for the alpha pulse
		private bool _IsMargin;										// flag to determine wether or not this TextBlock lives in the margins
		/// <summary>
		/// Paint and EditRegion index _Rects by line number, so the two lists must keep the same
		/// count. The constructors start them with at least one line.
		/// </summary>
		private ArrayList _lines = new ArrayList();					// our lines of text
		private Font _Font;											// the font to use
		/// <summary>
		/// Used only to measure the title bar height in CalculateTitleBarHeight.
		/// </summary>
		private Font _TitleBarFont = new Font("Trebuchet MS", 12, FontStyle.Regular);
		private Color _Color;
		[NonSerialized] private bool _LeaveCursorOn;				// flag to determine if we should pulse a cursor move
		
		/// <summary>
		/// Rebuilt in Paint to span from the line start to the cursor; the cursor line is drawn at
		/// its right edge.
		/// </summary>
		private Rectangle _cursorRect;
		/// <summary>
		/// InvalidateCursor repaints around this point and _cursorBotR, so together they mark where
		/// the cursor was last drawn.
		/// </summary>
		private PointF _cursorTopR;									// top right of cursor
		private PointF _cursorBotR;									// bot right of the cursor
		/// <summary>
		/// _linePos indexes _lines; _textPos runs from 0, before the first character, up to the
		/// length of that line.
		/// </summary>
		private int _linePos;										// where are we in the line queue
		private int _textPos;										// where in the text are we
		[NonSerialized] private Layer _Parent;						// a reference to our parent layer
		/// <summary>
		/// Set by edits and drags, and cleared after the click-away SendData.
		/// </summary>
		private bool _IsChanged;									// lets us know if we need to send the data or not
		private int _TitleBarHeight;								// this is the size (architectual-style height) of the title bar.
		
		/// <summary>
		/// Serialized with the object, so a deserialized copy keeps the same id, exposed as a
		/// string through Guid.
		/// </summary>
		private Guid _Guid = System.Guid.NewGuid();							// our unique object id
		/// <summary>
		/// Only one of the conditions checked by the Enabled property, which also needs text mode
		/// or the margin, and a rendered layer.
		/// </summary>
		[NonSerialized] private bool _Enabled = true;				// allow us to disable objects sometimes
		
		private ArrayList _Rects = new ArrayList();						// a list of rectangles representing each string

		/// <summary>
		/// Create a new TextBox with the given bounds
		/// </summary>
		/// <param name="ParentCtrl">control and parent document to draw to</param>
		/// <param name="IsEditMode">wether or not to start in edit mode</param>
		/// <param name="Font">the font to draw in</param>
		/// <param name="Loc">the top left starting point to draw from</param>
		/// <param name="c">the color to draw the text in</param>
		public TextBlock(Layer parentLayer, BufferedSurface ParentCtrl, bool IsEditMode, Font Font, Point Loc, Color c)
			: base(ParentCtrl, Loc)
		{
			_IsEditMode = IsEditMode;
			_Font = Font;
			_Parent = parentLayer;
			_Color = c;

			// A temporary Graphics from the parent control is used only for measuring and is
			// disposed before the constructor ends.
			Graphics g = _ParentCtrl.CreateGraphics();

			// create our first line
			_lines.Add(string.Empty);

			// MeasureString replaces the height with the font height, so even the empty first line
			// gets a full line-height rectangle.
			SizeF s = MeasureString(g, (string)_lines[_linePos], _Font);
			
			// An empty string measures 0 wide, so the width is forced to 1 here.
			if (s.Width == 0)
				s.Width = 1;

			Size sz = new Size((int)s.Width, (int)s.Height);
			
			Rectangle rect = new Rectangle(Loc, sz);

			_Rects.Add(rect);

			// create our cursor rectangle
			Size cursze = new Size(2, (int)(System.Math.Ceiling((double)_Font.GetHeight())));
			// The cursor starts as a 2-pixel-wide rectangle at the first line's origin, as tall as
			// the font height rounded up (e.g. 14.6 becomes 15).
			Point curLoc = ((Rectangle)_Rects[_linePos]).Location;
			_cursorRect = new Rectangle(curLoc, cursze);

			// calculate the title bar height
			CalculateTitleBarHeight(g);

			// Disposed only after CalculateTitleBarHeight, which measures with this Graphics.
			g.Dispose();

			// The base constructor has already hooked the mouse events; this adds the timers and
			// the key and click handlers.
			GenericSetup();
		}

        /// <summary>
        /// Hmm... this one needs some visual work.
        /// DO not use.
        /// </summary>
        /// <param name="parentLayer"></param>
        /// <param name="ParentCtrl"></param>
        /// <param name="IsEditMode"></param>
        /// <param name="Font"></param>
        /// <param name="Loc"></param>
        /// <param name="Lines"></param>
        /// <param name="c"></param>
        [Obsolete("This constructor could have problems. It has not been thoroughly tested.", false)]
		public TextBlock(Layer parentLayer, BufferedSurface ParentCtrl, bool IsEditMode, Font Font, Point Loc, ArrayList Lines, Color c)
			: base(ParentCtrl, Loc)
		{
			_IsEditMode = IsEditMode;
			_Font = Font;

			_Parent = parentLayer;
			_Color = c;
			// The caller's list is stored by reference, not copied, so edits made here appear in
			// the caller's ArrayList.
			_lines = Lines;

			// create the _Rects
			CreateText();
			
			// set _linePos and _textPos
			_linePos = _lines.Count - 1;
			// Places the cursor at the end of the last line: lines {"ab", "cde"} give _linePos 1
			// and _textPos 3.
			string SomeString = ((string)_lines[_lines.Count-1]);
			_textPos = SomeString.Length;

			GenericSetup();
		}

		/// <summary>
		/// this is a seperate method for serializing the object because ISerializable.SetObjectData() doesn't work
		/// </summary>
		public void SerializedConstructor()
		{
			// BinaryFormatter runs no constructors and leaves _ParentCtrl and _Parent unset. Call
			// this after deserialization, once ParentCtrl and Parent have been assigned, so the
			// mouse, key and click handlers and the timers are set up again.
			HookMouseEvents();
			GenericSetup();
		}

		public override void Dispose()
		{
			// The base call removes the mouse handlers; the lines below remove those added by
			// SetupHandlers. A new delegate for the same instance and method compares equal, so -=
			// finds the one added earlier.
			base.Dispose();

			_ParentCtrl.KeyPress -= new KeyPressEventHandler(_ParentCtrl_KeyPress);
			_ParentCtrl.KeyDown -= new KeyEventHandler(_ParentCtrl_KeyDown);
			_ParentCtrl.KeyUp -= new KeyEventHandler(_ParentCtrl_KeyUp);
			_ParentCtrl.MouseClick -= new MouseEventHandler(_ParentCtrl_MouseClick);
		}
		

		/// <summary>
		/// all the setup that is done in every constructor only once
		/// </summary>
		private void GenericSetup()
		{
			// init the timers and event handlers
			SetupTimers();
			SetupHandlers(); 
		}

		/// <summary>
		/// sets up the pulse and cursor timers
		/// </summary>
		private void SetupTimers()
		{
			// setup our pulse timer
			_PulseTimer.Interval = 75;
			// Tick handlers are appended each call, so every extra call on one instance adds
			// another handler.
			_PulseTimer.Tick += new EventHandler(_PulseTimer_Tick);
			// Both timers start right away, even outside edit mode; a click away from the block
			// stops them.
			_PulseTimer.Start();

			// setup our cursor timmer
			_CursorTimer.Interval = 500;
			_CursorTimer.Tick += new EventHandler(_CursorTimer_Tick);
			_CursorTimer.Start();
		}

		private void SetupHandlers()
		{
			// register us with the keyboard events
			_ParentCtrl.KeyPress += new KeyPressEventHandler(_ParentCtrl_KeyPress);
			_ParentCtrl.KeyDown += new KeyEventHandler(_ParentCtrl_KeyDown);
			_ParentCtrl.KeyUp += new KeyEventHandler(_ParentCtrl_KeyUp);
			_ParentCtrl.MouseClick += new MouseEventHandler(_ParentCtrl_MouseClick);
		}

		/// <summary>
		/// allow movement if this page is selected
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		/// <returns></returns>
		protected override bool PreMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// if our page isn't currently our document selection, return false
			if (Document.SelectedPage != this.Page)
				return false;
			else
				return true;
		}

		/// <summary>
		/// allow movement if this page is selected
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		/// <returns></returns>
        protected override bool PreMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
			// if our page isn't currently our document selection, return false
			if (Document.SelectedPage != this.Page)
				return false;
			else
				return true;
		}
		
		/// <summary>
		/// allow movement if this page is selected
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		/// <returns></returns>
        protected override bool PreMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// if our page isn't currently our document selection, return false
			if (Document.SelectedPage != this.Page)
				return false;
			else
				return true;
		}

		/// <summary>
		/// used to perform custom key events
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void _ParentCtrl_KeyDown(object sender, KeyEventArgs e)
		{
			// if we are in edit mode and we're enabled ...
			if (_IsEditMode && Enabled)
			{
				// perform custom controls here
				switch (e.KeyCode)
				{
					// Backspace and Enter are applied here. They also raise KeyPress with a
					// character, so _IsHandled tells that KeyPress not to insert it.
					case(Keys.Back):
						PerformBackspace();
						_IsHandled = true;
						_IsChanged = true;
						Document.HasChanged = true;
						break;
					case(Keys.Enter):
						PerformEnter();
						_IsHandled = true;
						_IsChanged = true;
						Document.HasChanged = true;
						break;
					// Arrow, Home and End keys raise no KeyPress, so these cases only move the
					// cursor indices and mark nothing changed.
					case(Keys.Left):
						PerformLeft();
						_IsHandled = true;
						// changing the cursor pos doesn't constitute a data change
						break;
					case(Keys.Right):
						PerformRight();
						_IsHandled = true;
						break;
					case(Keys.End):
						PerformEnd();
						_IsHandled = true;
						break;
					case(Keys.Home):
						PerformHome();
						_IsHandled = true;
						break;

						// default performs all other ops
					default:
						// Any other key marks the block changed, even one that types nothing; its
						// character, if any, is inserted later by KeyPress.
						_IsHandled = false;
						_IsChanged = true;
						Document.HasChanged = true;
						break;
			}
			}
		}
	
		/// <summary>
		/// used to perform default key events related to this text box
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void _ParentCtrl_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (_IsEditMode && Enabled)
			{
				// Inserts at the cursor only the characters that KeyDown did not already handle.
				if (!_IsHandled)
					PerformDefault(e.KeyChar);

				// Re-measures every line after each KeyPress, including Backspace and Enter, which
				// may have changed the line count, so _Rects matches _lines before the next Paint.
				CreateText();
				Invalidate();
			}
		}

        protected override void PostControlMoved(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // A drag changes _Location, which is serialized, so the block must be sent again when
            // editing ends.
            _IsChanged = true;
        }

		/// <summary>
		/// used to send our data to the network
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void _ParentCtrl_KeyUp(object sender, KeyEventArgs e)
		{
			// Cleared on every key release while editing, ending the hold set by the movement
			// handlers.
			if (_IsEditMode && Enabled)
			{
				// useful mostly for movement
				_LeaveCursorOn = false;
			}
		}

		/// <summary>
		/// used to click out of text blocks
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void _ParentCtrl_MouseClick(object sender, MouseEventArgs e)
		{
			// Every TextBlock gets every click on the parent control. Only a click in the body of
			// an enabled block (its client region minus the title bar) enters edit mode. Any other
			// click, including one on this block's own title bar or on another block, ends editing
			// here.
			if (this.IsPointInside(e.Location) && Enabled && !TitleBar.Contains(e.Location))
			{
				// Editing starts only on the document's selected page.
				if (Document.SelectedPage == this.Page)
				{
					// Gives focus to the containing form so that keystrokes reach the parent
					// control's key events.
					_ParentCtrl.FindForm().Focus();
					_IsEditMode = true;
					_ShowCursor = true;
					_PulseTimer.Start();
					_CursorTimer.Start();
				}
			}
			else
			{
				// Sends only if the text or position changed since the last send; _IsChanged is
				// then cleared below.
				if (_IsChanged == true)
				SendData();

				_IsEditMode = false;
				_ShowCursor = false;
				_IsChanged = false;
				_PulseTimer.Stop();
				_CursorTimer.Stop();
			}
			// Runs in both branches, so the cursor appears or disappears at once.
			InvalidateCursor();
		}

		/// <summary>
		/// toggles the cursor on and off
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void _CursorTimer_Tick(object sender, EventArgs e)
		{
			// While dragging or disabled the cursor is held hidden; otherwise it toggles on each
			// 500 ms tick.
			if (!_IsMoving && Enabled)
			{
				_ShowCursor = !_ShowCursor;
			}
			else
			{
				_ShowCursor = false;
			}
		}

		/// <summary>
		/// pulses them cursor
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void _PulseTimer_Tick(object sender, EventArgs e)
		{
			// Only invalidates; Paint decides from _ShowCursor whether the cursor line is drawn.
			InvalidateCursor();
		}

		/// <summary>
		/// override delete close action to close text box
		/// </summary>
		protected override void OnClose()
		{
			// Must be set before SendData, because SendData puts it into INetworkObjProperties;
			// this final copy is sent with IsClosing true.
			_IsClosing = true;
			SendData();
			// Removed from its layer before Dispose detaches the handlers. This override replaces
			// the base OnClose, which is not called.
			Parent.RemoveTextBlock(this);
			Dispose();
		}

		/// <summary>
		/// Used for rendering a single text line in a multiline text box
		/// </summary>
		private void CreateText()
		{
			Graphics g = _ParentCtrl.CreateGraphics();

			_Rects.Clear();

			for(int i=0; i < _lines.Count; i++)
			{
				SizeF res = MeasureString(g, ((string)_lines[i]), _Font);
				Rectangle rect = new Rectangle();
				if (i == 0)
				{
					rect.Location = Location;
				}
				else
				{
					Point newLoc;
					
					newLoc = ((Rectangle)_Rects[i-1]).Location;
					newLoc.Y += ((Rectangle)_Rects[i-1]).Height;
					rect.Location = newLoc;
				}
				// Widths come straight from measurement, so an empty line gets width 0 here.
				rect.Width = (int)res.Width;
				rect.Height = (int)res.Height;
	
				_Rects.Add(rect);
			}
		
			g.Dispose();
		}

		/// <summary>
		/// Moves the line rectangles to follow the current location
		/// </summary>
		private void UpdateLocations()
		{
			// Keeps the sizes from the last CreateText and only restacks the positions, so a drag
			// moves the text without re-measuring. _Rects needs at least _lines.Count entries.
			for(int i=0; i < _lines.Count; i++)
			{
				Rectangle rect = (Rectangle)_Rects[i];
				if (i == 0)
				{
					rect.Location = Location;
				}
				else
				{
					Point newLoc;
					
					newLoc = ((Rectangle)_Rects[i-1]).Location;
					newLoc.Y += ((Rectangle)_Rects[i-1]).Height;
					rect.Location = newLoc;
				}

				// Rectangle is a struct unboxed from the list, so the changed copy has to be
				// stored back.
				_Rects[i] = rect;
			}
		}

		/// <summary>
		/// This is called by our parent BufferedSurface to paint this object in the background document
		/// </summary>
		public void Paint(Graphics g)
		{
			// Dragging changes only _Location, so line positions are refreshed on every paint.
			UpdateLocations();

			int i;

			for (i=0; i < _lines.Count; i++)
			{
				DrawString(g, ((string)_lines[i]), new SolidBrush(_Color), (Rectangle)_Rects[i], _Font);
			}
			
			// a little dirty, its OK if you are appalled.
			string SomePartialLine = (((string)_lines[_linePos]).Substring(0, _textPos));
			
			// Sizes the cursor rectangle by the text before the cursor. An empty prefix gives a
			// 2-wide rectangle, and a full line reuses that line's rectangle. Any other prefix is
			// measured: "hello" with _textPos 2 measures "he".
			Size cursorsize;
			Point cursorLoc = ((Rectangle)_Rects[_linePos]).Location;

			if (SomePartialLine.Length == 0)
			{
				cursorsize = new Size(2, (int)(System.Math.Ceiling((double)_Font.GetHeight())));
				_cursorRect = new Rectangle(cursorLoc, cursorsize);
			}
			else if (SomePartialLine.Length == ((string)_lines[_linePos]).Length)
			{
				cursorsize = ((Rectangle)_Rects[_linePos]).Size;
				_cursorRect = new Rectangle(cursorLoc, cursorsize);
			}
			else
			{
				SizeF measurements = MeasureString(g, SomePartialLine, _Font);
				cursorsize = new Size((int)measurements.Width, (int)measurements.Height);
				_cursorRect = new Rectangle(cursorLoc, cursorsize);
			}
			
			if (_IsEditMode && _ShowCursor && !_IsMoving)
			{
				// The line is drawn 1.5 pixels in from the right edge: a rectangle at X 10 with
				// width 30 puts it at x 38.5.
				_cursorTopR = new PointF(_cursorRect.Right-1.5f, _cursorRect.Top);
				_cursorBotR = new PointF(_cursorRect.Right-1.5f, _cursorRect.Bottom);
                g.DrawLine(new Pen(new SolidBrush(System.Drawing.Color.Black)), _cursorBotR, _cursorTopR);
			}

			// calculate the title bar height
			CalculateTitleBarHeight(g);

			// _ShowEditBox is set by the base mouse-move handler while the pointer is over the
			// block.
			if (_ShowEditBox)
			{
				// The title bar fades from the caption color at the top to transparent at the
				// bottom.
				LinearGradientBrush b = new LinearGradientBrush(this.TitleBar, SystemColors.GradientActiveCaption, System.Drawing.Color.Transparent, LinearGradientMode.Vertical);

				g.FillRectangle(b, this.TitleBar);

				// draw the close box in its own region unless it falls left of the title bar
				if (CloseBoxRegion.Location.X >= TitleBar.Location.X)
					g.DrawImage(Properties.Resources.Close, CloseBoxRegion);
				else
					g.DrawImage(Properties.Resources.Close, TitleBar);

				// draws the entire bounding box around the text
				g.DrawRectangle(new Pen(new SolidBrush(System.Drawing.Color.Black)), this.ClientRegion);

			}
		}

		private SizeF MeasureString(Graphics g, string text, Font font)
		{
			// Switches the Graphics to half-pixel offset and antialiasing to match DrawString,
			// then restores the caller's settings before returning.
			PixelOffsetMode oldPOM = g.PixelOffsetMode;
			g.PixelOffsetMode = PixelOffsetMode.Half;
			TextRenderingHint oldTRH = g.TextRenderingHint;
			g.TextRenderingHint = TextRenderingHint.AntiAlias;
 
			StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone();
			// GenericTypographic ignores trailing spaces unless this flag is set, and typed spaces
			// must widen the line so the cursor advances.
			format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
			SizeF resizedSize = g.MeasureString(text, font, new PointF(0, 0), format);
			// The measured height is replaced by the font's line spacing, so every line has the
			// same height whatever its content.
			resizedSize.Height = font.GetHeight();
			g.PixelOffsetMode = oldPOM;
			g.TextRenderingHint = oldTRH;

			// Rounded up to whole pixels: 37.2 x 14.6 becomes 38 x 15.
			return Size.Ceiling(resizedSize);
		}

		private void DrawString(Graphics g, string text, Brush brush, Rectangle rect, Font font)
		{
			// Uses the same offset, hint and format as MeasureString so drawn text fills the
			// measured rectangles.
			PixelOffsetMode oldPOM = g.PixelOffsetMode;
			g.PixelOffsetMode = PixelOffsetMode.Half;
			TextRenderingHint oldTRH = g.TextRenderingHint;
			g.TextRenderingHint = TextRenderingHint.AntiAlias;

			StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone();
			format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
			g.DrawString(text, font, brush, rect, format);
			g.PixelOffsetMode = oldPOM;
			g.TextRenderingHint = oldTRH;
		}
		
		public override void Invalidate()
		{
			// The cast requires the parent control to be a BufferedSurface.
			BufferedSurface s = (BufferedSurface)(_ParentCtrl);
			// InvalidateRegion is the title bar plus body with a 5-pixel margin on every side.
			s.InvalidateDocument(InvalidateRegion);
			InvalidateCursor();
		}

		private void InvalidateCursor()
		{
			// Repaints a strip around the cursor at the stored points, 4 wide and 2 taller than
			// the line. Top (38.5,20) and bottom (38.5,35) give the rectangle (38,20,4,17).
			Point loc = new Point((int)_cursorTopR.X, (int)_cursorTopR.Y);

			Rectangle tmp = new Rectangle(loc, new Size(3, (int)_cursorBotR.Y - (int)_cursorTopR.Y));
			tmp.Height += 2;
			tmp.Width += 1;
			
			BufferedSurface s = (BufferedSurface)(_ParentCtrl);
			s.InvalidateDocument(tmp);
		}

		private void CalculateTitleBarHeight(Graphics g)
		{
			// Only the height of the result is used; MeasureString sets it to the title bar font's
			// height, and it is rounded up.
			SizeF size = MeasureString(g, "", _TitleBarFont);
			_TitleBarHeight = (int)System.Math.Ceiling((double)size.Height);
		}

		protected override bool IsPointInside(Point p)
		{
			// A disabled block never hit-tests, so hover, drag and click handling all pass it by.
			if (Enabled)
				return ClientRegion.Contains(p);
			else 
				return false;
		}

		#region BinarySerialization

		/// <summary>
		/// Serializes this object
		/// </summary>
		/// <returns></returns>
		public byte [] ToArray()
		{
			// Serializes the whole object graph, including lines, fonts, color, positions and
			// _Guid. Fields marked NonSerialized, such as the timers and the parent references,
			// are left out.
			MemoryStream s = new MemoryStream();
			BinaryFormatter b = new BinaryFormatter();
		
			b.Serialize(s, this);
			// MemoryStream.ToArray still returns the written bytes after Close.
			s.Close();
			
			return s.ToArray();
		}

		#endregion

		#region InputHandlers

		private void PerformBackspace()
		{
			// cases:
			// 1. beginning of a line
			// 2. at the end of a line
			// 3. in a middle of a line
			// 4. at the start of the first line and the end of the last line

			// if the text position is zero, and its line pos is greater than 0
			if ((_textPos == 0) && (_linePos > 0))
			{
				// the string size at the the back off our new deletion
				int size = ((string)_lines[(_linePos-1)]).Length;
				
				// add the one line to the other, because we're going up a line (that one will persist)
				_lines[(_linePos-1)] = ((string)_lines[(_linePos-1)] + (string)_lines[_linePos]);
				
				// remove the line we just inserted to the other
				_lines.RemoveAt(_linePos);

				// re-size the array list
				// and then decrement the line pos
				_linePos--;

				// adjust text pos to the end of the old string
				_textPos = size;
	
				// invalidate the 
				Invalidate();
		
				// don't want to resize in other cases
				return;
			}
			else if (_textPos > 0)
			{
				// reduce the string as normal
				string SomeString = ((string)_lines[_linePos]);
				
				//
				// if we are at the end of the string
				//
				if (_textPos == SomeString.Length)
				{
					// Cursor at the end of the line: drop the last character, so "abc" with
					// _textPos 3 becomes "ab".
					_lines[_linePos] = SomeString.Substring(0, SomeString.Length-1);
				}
				else
				{
					// Cursor inside the line: remove the character just before it, so "abcd" at 2
					// becomes "acd" with _textPos 1.
					_lines[_linePos] = SomeString.Substring(0, _textPos-1) + SomeString.Substring(_textPos);
				}

				_textPos--;

				Invalidate();
			}
		}
		
		private void PerformEnter()
		{
			// Splits the current line at the cursor. The tail becomes a new line below and the
			// cursor moves to its start: "hello" at 2 gives "he" and "llo", with _textPos 0 on the
			// next line.
			string SomeString = ((string)_lines[_linePos]);

			if (_textPos == SomeString.Length)
			{
				// At the end of the line, an empty line is inserted below and the current line is
				// left as it is.
				_lines.Insert(_linePos+1, string.Empty);
			}
			else
			{
				_lines.Insert(_linePos+1, SomeString.Substring(_textPos, (SomeString.Length-_textPos)));
				_lines[_linePos] = ((string)_lines[_linePos]).Substring(0, _textPos);
				Invalidate();
				
			}
			_linePos++;
			_textPos = 0;
		}

		private void PerformLeft()
		{
			_LeaveCursorOn = true;

			if (_textPos > 0)
			{
				_textPos--;
			}
			// apparently we're watching our left position and moving it down
			else if ((_textPos == 0) && (_linePos > 0)) 
			{
				_linePos--;
				_textPos = ((string)_lines[_linePos]).Length;
			}
		}

		private void PerformRight()
		{
			// Moves right within the line, or wraps to column 0 of the next line from the end; at
			// the end of the last line nothing moves.
			_LeaveCursorOn = true;

			// move right, or to the next line
			if(_textPos < ((string)_lines[_linePos]).Length)
			{
				_textPos++;
			}
			// we're at the end of the string
			else if (_textPos == ((string)_lines[_linePos]).Length) 
			{
				// are we at the end of the set?
				if (_linePos < (_lines.Count - 1))
				{
					// if not then move us to the next
					_linePos++;
					_textPos = 0;
				}
			}
		}

		private void PerformEnd()
		{
			_LeaveCursorOn = true;
			// Jumps to the end of the current line only, not to the end of the block.
			_textPos = ((string)_lines[_linePos]).Length;
		}

		private void PerformHome()
		{
			_LeaveCursorOn = true;		// keeps the cursor form pulsing
			_textPos = 0;				// moves the cursor all the way back
		}

		private void PerformDefault(char letter)
		{
			// Inserts at the cursor and advances it: "ac" at 1 with 'b' becomes "abc" with
			// _textPos 2.
			_lines[_linePos] = ((string)_lines[_linePos]).Insert(_textPos, (letter.ToString()));
			_textPos++;
		}

		#endregion

		#region Coersion

		/// <summary>
		/// not a sharing classifier, but used to tell a textblock when to render being a changable state.. 
		/// </summary>
		public bool IsEditMode
		{
			get { return _IsEditMode; }
			set { _IsEditMode = value; }
		}

		/// <summary>
		/// used to determint a region a user can click on to edit this text block.
		/// </summary>
		public Rectangle EditRegion
		{
			get
			{
				Rectangle lastRect = (Rectangle)_Rects[_Rects.Count -1];
				Point endPnt = new Point(lastRect.Left, lastRect.Bottom);
				
				int longestLen = -1;
				foreach (Rectangle r in _Rects)
				{
					if (r.Width > longestLen)
						longestLen = r.Width;
				}

				return new Rectangle(Location, new Size(longestLen, (endPnt.Y-Location.Y)));
			}
		}

		public override Rectangle TitleBar
		{
			get
			{
				// Sits directly above BodyRegion, with the same width and _TitleBarHeight as its
				// height.
				Rectangle s = BodyRegion;
				Point pnt;
				
				Point orig = s.Location;
				pnt = new Point(orig.X, (s.Location.Y - _TitleBarHeight));

				return new Rectangle(pnt, new Size(s.Width, _TitleBarHeight));
			}
		}

		public override Rectangle CloseBoxRegion
		{
			get
			{
				Rectangle tb = TitleBar;
				// The last 20 pixels of the title bar; if the body is narrower than 20 this box
				// starts left of the title bar, a case Paint checks for.
				return new Rectangle(new Point(tb.Right - 20, TitleBar.Y), new Size(20, TitleBar.Height));
			}
		}

		public Rectangle TitleBarText
		{
			get
			{
				Rectangle tb = TitleBar;
				int leftSideMargin = 5;

				// +5 to put in the left side margin, we want a little space to pop the first letter
				return new Rectangle(tb.X + leftSideMargin, tb.Y, (tb.Width - leftSideMargin), TitleBar.Height);
			}
		}

		public override Rectangle BodyRegion
		{
			get
			{
				Rectangle ls;
				ls = new Rectangle();
				ls = EditRegion;
				// Inflate(5,2) widens by 10, heightens by 4 and shifts the origin by (-5,-2);
				// setting Location to oPoint gives that same shift. EditRegion (10,20,60,30)
				// becomes (5,18,70,34).
				Point oPoint = ls.Location;

				// modify the bounding box
				oPoint.X -= 5;	// add space on the left-sized edge
				oPoint.Y -= 2;	// add some space on the top

				// inflate it and relocate it
				ls.Inflate(5, 2);
				ls.Location = oPoint;

				return ls;
			}
		}

		public override Rectangle ClientRegion
		{
			get 
			{
				// Starts at the title bar's top-left and spans title bar plus body: body
				// (5,18,70,34) with a 20-pixel title bar gives (5,-2,70,54).
				Rectangle region = this.TitleBar;
				return new Rectangle(region.Location, new Size(BodyRegion.Width, (BodyRegion.Height + TitleBar.Height)));
			}
		}

		/// <summary>The rectangle region to invalidate in the document when this control is a dirty state.</summary>
		public override Rectangle InvalidateRegion
		{
			get 
			{
				Rectangle ls;
				ls = new Rectangle();
				ls = this.ClientRegion;

				// Adds a 5-pixel margin on every side: (5,-2,70,54) becomes (0,-7,80,64).
				Point oPoint = ls.Location;
				oPoint.X -= 5;
				oPoint.Y -= 5;

				ls.Inflate(5, 5);
				ls.Location = oPoint;

				return ls;
			}
		}
		
		/// <summary>
		/// The Array list of strings to represent our lines 
		/// </summary>
		public ArrayList Lines
		{
			// Returns the live list, so callers that change it change this block's text.
			get { return _lines; }
		}
		
		/// <summary>
		/// The font to use in drawing our text
		/// </summary>
		public Font Font
		{
			get { return _Font; }
		}

		/// <summary>
		/// Gives access to the layer through the _Parent reference
		/// </summary>
		public Layer Parent
		{
			get { return _Parent; }
			set { _Parent = value; }
		}
		
		/// <summary>
		/// makes the page accessible through the layer
		/// </summary>
		public Page Page
		{
			get 
			{ 
				// The layer's own Parent is the page; without a parent layer, as after
				// deserialization until Parent is set, this returns null.
				if (Parent != null)
					return Parent.Parent;
				else
					return null;
			}
		}
		
		/// <summary>
		/// makes the pagedDocument accessible through the Page
		/// </summary>
		public PagedDocument Document
		{
			get
			{
				if (this.Page != null)
					return this.Page.Parent;
				else
					return null;
			}
		}

		/// <summary>
		/// implements the enabled appropriately for our purpose
		/// </summary>
		public override bool Enabled
		{
			get
			{ 
				// True only when there is a document, the document is in text mode or the block is
				// in the margin, the parent layer is rendered, and _Enabled is set.
				if (Document != null)
					if ((Document.Mode == DocumentMode.Text) || (IsMargin))
						if (Parent.Rendered)
							return _Enabled;

				return false;
			}
			set { _Enabled = value; }
		}

		public bool IsMargin
		{
			get { return _IsMargin; }
			set { _IsMargin = value; }
		}

		/// <summary>used to determine if we need to send data to the network</summary>
		public bool IsChanged
		{
			get { return _IsChanged; }
			set { _IsChanged = value;}
		}

		public string Guid
		{
			// The string form of the id created with the object and kept through serialization.
			get { return _Guid.ToString(); }
		}

		#endregion

		/// <summary>
		/// sends this object to the network, its authority to do so is determined if its a visible and sharing layer
		/// </summary>
		public void SendData()
		{
			// no need to waste bandwidth or cpu time..
			if(
				(ScribeNetwork.Group != null) && 						// has loaded a document and has a group object
				(Document.Shared) && 									// our document is currently shared
				(this.Page == Document.SelectedPage)					// we're on the current page
			  )
			{
				// Sends only when a network group exists, the document is shared and this block's
				// page is the selected page. Even then, an index of -1 throws.
				if (Document.SelectedPageIndex == -1)
					throw new Exception("No Page is selected but your trying to send TextBlock data to network.");

				// The whole serialized block goes out with the document id, page index, layer id
				// and closing flag.
				INetworkObjProperties pr = 
					new INetworkObjProperties(Document.Guid, Document.SelectedPageIndex, this.Parent.Guid,_IsClosing);

				ScribeNetwork.Group.sendText(ToArray(), pr);
			}
		}

		#region IDeserializationCallback Members

		void IDeserializationCallback.OnDeserialization(object sender)
		{
			// the timers are not serialized, so recreate them
			_PulseTimer = new Timer();
			// BinaryFormatter skips field initializers, so without this the timers would be null
			// and _Enabled false. The handlers and timer setup follow in SerializedConstructor.
			_CursorTimer = new Timer();
			_Enabled = true;
		}

		#endregion
	}
}
