/*
 * Gives hover and drag-to-move behaviour to objects that draw onto a shared parent control rather
 * than being controls themselves. Each instance subscribes to the parent's mouse events, so every
 * instance sees every event and hit-tests it against its own regions. Mouse down in the title bar
 * records the grab offset and starts a drag, mouse move updates _Location and repaints, and mouse
 * up ends it; a close-box click calls OnClose. Derived types supply the regions, Enabled and
 * invalidation, and can veto each step through the Pre* hooks and react through the Post* hooks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.Serialization;

namespace Scribe
{
	/// <summary>
	/// Summary description for MovableChildControl.
	/// </summary>
	[Serializable]
	public abstract class MovableChildControl : IDeserializationCallback
	{
		// reference to our canvas control
		[NonSerialized] protected Control _ParentCtrl;
		
		// our location
		protected Point _Location;
		
		// boolean is used to reduce weird invalidations
		protected bool _IsMoving;

		/// <summary>
		/// True while the pointer is over the control and no drag is running. The mouse-move
		/// handler sets it, and derived classes read it to draw their title bar.
		/// </summary>
		protected bool _ShowEditBox;

		// is our text blocking being removed from the scene?
		[NonSerialized] protected bool _IsClosing = false;

		/// <summary>
		/// The concrete implementations must handle the Invalidation as well as region calculations
		/// </summary>
		public abstract void Invalidate();

		/// <summary>The rectangle region to invalidate in the document when this control is a dirty state.</summary>
		public abstract Rectangle InvalidateRegion
		{
			get;
		}

		/// <summary>
		/// implements a bounding rectange that surrounds the entire control
		/// </summary>
		public abstract Rectangle ClientRegion
		{
			get;
		}

		/// <summary>
		/// implements a bounding region around the body/text of the textblock
		/// </summary>
		public abstract Rectangle BodyRegion
		{
			get;
		}

		/// <summary>
		/// implements a region for the title bar
		/// </summary>
		public abstract Rectangle TitleBar
		{
			get;
		}

		/// <summary>
		/// implements a region for the close box
		/// </summary>
		public abstract Rectangle CloseBoxRegion
		{
			get;
		}

		/// <summary>
		/// used to signal a control that it has been disabled
		/// </summary>
		public abstract bool Enabled
		{
			get;
			set;
		}
		
		/// <summary>
		/// The parent control must be non-null, since the mouse events are hooked right away.
		/// </summary>
		public MovableChildControl(Control ParentCtrl, Point Loc)
		{
			_ParentCtrl = ParentCtrl;
			_Location = Loc;

			HookMouseEvents();
		}

		/// <summary>
		/// used in the constructor, and after deserialization, to hook mouse events
		/// </summary>
		protected void HookMouseEvents()
		{
			// Each call adds another set of handlers; Dispose removes one set.
			_ParentCtrl.MouseDown +=new MouseEventHandler(_ParentCtrl_MouseDown);
			_ParentCtrl.MouseMove += new MouseEventHandler(_ParentCtrl_MouseMove);
			_ParentCtrl.MouseUp += new MouseEventHandler(_ParentCtrl_MouseUp);
		}

		/// <summary>
		/// used to allow a uniform dispose methods in children classes
		/// </summary>
		public virtual void Dispose()
		{
			_ParentCtrl.MouseDown -=new MouseEventHandler(_ParentCtrl_MouseDown);
			_ParentCtrl.MouseMove -= new MouseEventHandler(_ParentCtrl_MouseMove);
			_ParentCtrl.MouseUp -= new MouseEventHandler(_ParentCtrl_MouseUp);
		}
		
		// used to save off the delta of our mouse down event.. 
		// this keeps us from jumping around on the left handed corner of the window
		protected Point delta = new Point(0, 0);

		/// <summary>
		/// pre mouse up delegate, if it returns false the move handler will take no action
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		/// <returns></returns>
		protected virtual bool PreMouseUp(object sender, MouseEventArgs e)
		{
			return true;
		}

		/// <summary>
		/// post-mouse up delegate
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		protected virtual void PostMouseUp(object sender, MouseEventArgs e)
		{

		}

		/// <summary>
		/// handles mouse up for moving the movable control
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void _ParentCtrl_MouseUp(object sender, MouseEventArgs e)
		{
			// check if we should disallow execution
			if (PreMouseUp(sender, e))
			{
				// allow for disableing
				if (Enabled)
				{
					// A mouse-up anywhere on the parent ends the drag of every enabled instance
					// whose PreMouseUp allows it.
					_IsMoving = false;
					Cursor.Current = Cursors.Arrow;
				}
				
				PostMouseUp(sender, e);
			}
		}

		#region MouseMove Override Methods

		/// <summary>
		/// pre-mouse move delegate
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		/// <returns></returns>
		protected virtual bool PreMouseMove(object sender, MouseEventArgs e)
		{
			return true;
		}

		/// <summary>
		/// post mouse move delegate
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		protected virtual void PostMouseMove(object sender, MouseEventArgs e)
		{

		}
		/// <summary>
		/// used to tell a derviced type if the control moved or not (Used to mark dirty, if the control has moved)
		/// </summary>
        /// <param name="sender"></param>
		/// <param name="e"></param>
		protected virtual void PostControlMoved(object sender, MouseEventArgs e)
		{

		}

		#endregion

        /// <summary>
        /// handles mouse move. 1st private mouse move method
        /// </summary>
        /// <param name="sender"></param>
		/// <param name="e"></param>
		private void _ParentCtrl_MouseMove(object sender, MouseEventArgs e)
		{
			// check if the pre-mouse move method wants us to do anything
			if (PreMouseMove(sender, e))
			{
				// Enabled gates the move logic, but PostMouseMove still runs for a disabled
				// control.
				if (Enabled)
				{
					// if we're moving, move us and invalidate
					if (_IsMoving)
					{
						_ShowEditBox = false;
						// Invalidated before and after the move so both the old and the new areas
						// repaint; the title bar is hidden while dragging.
						Invalidate();
						// Subtracting delta keeps the grab point under the pointer. Grabbing at
						// (50,30) with Location (40,40) gives delta (10,-10), and the pointer at
						// (80,60) then sets Location (70,70).
						_Location = new Point(e.X - delta.X, e.Y - delta.Y);
						Invalidate();
						PostControlMoved(sender, e);
						Cursor.Current = Cursors.SizeAll;
					}
					// determine if the mouse has moved over this text obj 
					// responsible for telling the text object to draw itself, or not to draw it's EditBox
					else if (IsPointInside(e.Location))
					{
						
						// if its in the title bar but not in the close box
						//   change its cursor to SizeAll
						if (TitleBar.Contains(e.Location))
				 		{
							if (!CloseBoxRegion.Contains(e.Location))
								Cursor.Current = Cursors.SizeAll;
						}
						
						// if we need to activate, invalidate the display
						if (_ShowEditBox == false)
							Invalidate();
						
						// The invalidation above runs only when the hover state actually changes,
						// which saves repaints on every move.
						_ShowEditBox = true;
					}
					else
					{
						// if we need to deactive
						if (_ShowEditBox == true)
							Invalidate();

						_ShowEditBox = false;
					}
				}

				PostMouseMove(sender, e);
			}
		}

		#region MouseDown Override Methods

		/// <summary>
		/// pre mouse down delegate
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		/// <returns></returns>
		protected virtual bool PreMouseDown(object sender, MouseEventArgs e)
		{
			return true;
		}

		/// <summary>
		/// post mouse down delegate
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		protected virtual void PostMouseDown(object sender, MouseEventArgs e)
		{

		}

		#endregion

		/// <summary>
		/// handles mouse down. 1st private version
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void _ParentCtrl_MouseDown(object sender, MouseEventArgs e)
		{
			if (PreMouseDown(sender, e))
			{
				if (Enabled)
				{
					// A press in the title bar, outside the close box, starts a drag and records
					// the pointer's offset from Location.
					if (TitleBar.Contains(e.Location))
					{
						if (!CloseBoxRegion.Contains(e.Location))
						{
							delta.X = e.X - _Location.X;
							delta.Y = e.Y - _Location.Y;
							_IsMoving = true;
						}
					}

					// if the close box region was clicked
					if (CloseBoxRegion.Contains(e.Location))
					{
						// The close box is tested separately from the drag test; OnClose normally
						// ends in Dispose, and Invalidate still runs afterwards to clear the area.
						OnClose();
						Invalidate();
					}
				}
				PostMouseDown(sender, e);
			}
		}

		/// <summary>
		/// a virutal method for the close box operation, called when the close box is clicked
		/// </summary>
		protected virtual void OnClose()
		{
			// Default close only marks closing and detaches the mouse handlers; derived types
			// override it to do more.
			_IsClosing = true;
			Dispose();
		}

		#region Drawable Interface Methods

		/// <summary>
		/// actually draws the bounding box 
		/// </summary>
		/// <param name="g"></param>
		public void DrawEditingBox(Graphics g)
		{
			g.DrawRectangle(new Pen(Brushes.Black), this.ClientRegion);
		}
		
		#endregion

		/// <summary>
		/// Implements "HitTesting" logic for certain text lines
		/// </summary>
		/// <param name="p"></param>
		/// <returns></returns>
		protected virtual bool IsPointInside(Point p)
		{
			return ClientRegion.Contains(p);
		}

		#region Coersion

		/// <summary>
		/// Read-only here; only a drag in the mouse-move handler changes _Location.
		/// </summary>
		public virtual Point Location
		{
			get { return _Location; }
		}

		public virtual Control ParentCtrl
		{
			// _ParentCtrl is not serialized, so after deserialization it must be set here before
			// any hooks are added.
			get { return _ParentCtrl; }
			set { _ParentCtrl = value; }
		}

		#endregion
		#region IDeserializationCallback Members

		/// <summary>
		/// Empty here; TextBlock declares the interface again, so its own OnDeserialization is the
		/// one that runs for it.
		/// </summary>
		void IDeserializationCallback.OnDeserialization(object sender)
		{
		}

		#endregion
	}
}
