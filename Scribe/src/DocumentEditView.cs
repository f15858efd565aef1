using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

using Scribe.Data;

namespace Scribe
{
    /// <summary>
    /// The page being edited: the page's background (a slide), then the layers shown for the group.
    /// Ink is collected on it by the document's InkOverlay; in Text mode a click on free space starts
    /// a text note in the local user's layer. It keeps the keyboard for the text notes.
    /// </summary>
    public class DocumentEditView : BufferedSurface
    {
        private PagedDocument _Document;
        private bool _PressOnNote;

        public DocumentEditView()
        {
            BackColor = SystemColors.Window;
            SetStyle(ControlStyles.Selectable, true);
        }

        public PagedDocument Document
        {
            get { return _Document; }
            set { _Document = value; }
        }

        /// <summary>True for notes drawn in this view (the margin view says false).</summary>
        protected virtual bool IsMargin
        {
            get { return false; }
        }

        /// <summary>The layers to draw: those the group shows, or only this user's without a mediator.</summary>
        protected ArrayList LayerGuids
        {
            get
            {
                if (Mediator != null)
                    return Mediator.LayerEnabledGuids;
                ArrayList guids = new ArrayList();
                guids.Add(Info.GlobalInfo.Guid);
                return guids;
            }
        }

        protected override void Render(PaintEventArgs e, BufferedGraphics doubleBuffer)
        {
            Graphics g = doubleBuffer.Graphics;
            g.Clear(BackColor);
            if (_Document == null || _Document.SelectedPage == null)
                return;
            Image back = _Document.SelectedPage.BackImage;
            if (back != null && !IsMargin)
            {
                // The slide is fitted into the view, keeping its proportions.
                float scale = Math.Min((float)ClientSize.Width / back.Width, (float)ClientSize.Height / back.Height);
                g.DrawImage(back, 0, 0, back.Width * scale, back.Height * scale);
            }
            _Document.Render(g, LayerGuids, IsMargin);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Arrows, Home, End and Enter edit the text notes rather than move the focus.
            return true;
        }

        protected override bool IsInputChar(char charCode)
        {
            // Every character goes to the notes, none to the menu's mnemonics.
            return true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            // A press on a note, or one that ends editing a note, starts no new note.
            _PressOnNote = false;
            if (_Document != null && _Document.SelectedPage != null)
                foreach (Layer l in _Document.SelectedPage.Layers)
                    foreach (TextBlock tb in l.TextBlocks)
                        if (tb.IsMargin == IsMargin && (tb.IsEditMode || tb.ClientRegion.Contains(e.Location)))
                            _PressOnNote = true;
            base.OnMouseDown(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // The notes see the click first: one under it starts editing, the others stop.
            base.OnMouseClick(e);
            Focus();
            if (e.Button != MouseButtons.Left || _Document == null || _Document.Mode != DocumentMode.Text)
                return;
            Page page = _Document.SelectedPage;
            if (_PressOnNote || page == null || page.LocalLayer == null || !page.LocalLayer.Enabled)
                return;
            TextBlock block = new TextBlock(page.LocalLayer, this, true, _Document.DocPen.Font, e.Location, _Document.DocPen.Color);
            block.IsMargin = IsMargin;
            page.LocalLayer.TextBlocks.Add(block);
            _Document.HasChanged = true;
            Invalidate();
        }
    }
}
