using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using Scribe.Data;
using Scribe.Info;
using Xunit;

namespace Scribe.Ink.Tests
{
    /// <summary>Documents as the workspace builds them: ink, text notes, pages, and the .scribe file.</summary>
    public class DocumentTests
    {
        internal static WorkSpace NewWorkSpace(int pages)
        {
            WorkSpace ws = new WorkSpace("Notes", null);
            for (int i = 0; i < pages; i++)
                ws.Document.AddPage(new Page(ws.Document));
            ws.Document.SelectedPageIndex = 0;
            ws.Document.HasChanged = false;
            ws.Size = new Size(765, 455);
            ws.CreateControl();
            Ui.Paint(View(ws));
            return ws;
        }

        internal static DocumentEditView View(WorkSpace ws) { return Ui.Field<DocumentEditView>(ws, "DocumentView"); }
        private static MarginView Margin(WorkSpace ws) { return Ui.Field<MarginView>(ws, "MarginView"); }

        internal static void Stroke(WorkSpace ws, Color color, int y)
        {
            DrawingProperties pen = ws.Document.DocPen;
            pen.Color = color;
            ws.Document.DocPen = pen;
            Ui.Paint(View(ws)); // the view hands the pen to the overlay when it draws
            Ui.Drag(View(ws), new Point(20, y), new Point(60, y + 10), new Point(100, y));
        }

        private static void GoTo(WorkSpace ws, int page)
        {
            ws.Document.SelectedPageIndex = page;
            Ui.Paint(View(ws));
            Ui.Paint(Margin(ws));
        }

        private static TextBlock Note(WorkSpace ws, Control view, int x, int y, string text)
        {
            ws.Document.Mode = DocumentMode.Text;
            Ui.Click(view, x, y);
            Page page = ws.Document.SelectedPage;
            TextBlock tb = (TextBlock)page.LocalLayer.TextBlocks[page.LocalLayer.TextBlocks.Count - 1];
            Ui.Type(view, text);
            ws.Document.Mode = DocumentMode.Pen;
            return tb;
        }

        internal static WorkSpace Reopen(WorkSpace ws)
        {
            MemoryStream ms = new MemoryStream();
            new ScribeFile(ws.Document).Save(ms);
            WorkSpace copy = ScribeFile.Load(new MemoryStream(ms.ToArray())).CreateWorkSpace(null, true, false);
            copy.CreateControl();
            Ui.Paint(View(copy));
            return copy;
        }

        private static Color[] StrokeColors(Page p)
        {
            return p.AllStrokes.Cast<StrokeWrapper>().Select(s => s.Stroke.DrawingAttributes.Color).ToArray();
        }

        [Fact]
        public void SavedDocumentReopensWithItsPagesInkAndNotes()
        {
            WorkSpace ws = NewWorkSpace(3);
            Stroke(ws, Color.Red, 30);
            GoTo(ws, 2);
            Stroke(ws, Color.Blue, 60);
            Note(ws, View(ws), 200, 200, "hello\rworld");
            Note(ws, Margin(ws), 20, 50, "aside");
            Assert.True(ws.Document.HasChanged);

            WorkSpace copy = Reopen(ws);

            PagedDocument doc = copy.Document;
            Assert.Equal("Notes", doc.Name);
            Assert.Equal(3, doc.Pages.Count);
            Assert.Equal(new[] { Color.Red.ToArgb() }, StrokeColors((Page)doc.Pages[0]).Select(c => c.ToArgb()));
            Assert.Empty(((Page)doc.Pages[1]).AllStrokes);
            Assert.Equal(new[] { Color.Blue.ToArgb() }, StrokeColors((Page)doc.Pages[2]).Select(c => c.ToArgb()));
            ArrayList notes = ((Page)doc.Pages[2]).LocalLayer.TextBlocks;
            Assert.Equal(2, notes.Count);
            Assert.Equal(new[] { "hello", "world" }, ((TextBlock)notes[0]).Lines.Cast<string>());
            Assert.False(((TextBlock)notes[0]).IsMargin);
            Assert.Equal(new[] { "aside" }, ((TextBlock)notes[1]).Lines.Cast<string>());
            Assert.True(((TextBlock)notes[1]).IsMargin);
            Assert.Same(View(copy), ((TextBlock)notes[0]).ParentCtrl);
            Assert.Same(Margin(copy), ((TextBlock)notes[1]).ParentCtrl);

            // A file whose document or ink bytes hold another type is refused before that type is made.
            MemoryStream other = new MemoryStream();
            new BinaryFormatter().Serialize(other, new List<string> { "not a document" });
            Assert.Throws<SerializationException>(() => new ScribeFile(other.ToArray(), null).CreateWorkSpace(null, true, false));
            Assert.Throws<SerializationException>(() => new ScribeFile(new ScribeFile(ws.Document).DocumentData, other.ToArray()).CreateWorkSpace(null, true, false));
        }

        [Fact]
        public void DeletingAPageKeepsTheLaterPagesInkOnThemAfterReopening()
        {
            WorkSpace ws = NewWorkSpace(3);
            Stroke(ws, Color.Red, 30);
            GoTo(ws, 1);
            Stroke(ws, Color.Green, 30);
            GoTo(ws, 2);
            Stroke(ws, Color.Blue, 30);
            GoTo(ws, 1);

            ws.Document.DeletePage();
            WorkSpace copy = Reopen(ws);

            Assert.Equal(2, copy.Document.Pages.Count);
            Assert.Equal(Color.Red.ToArgb(), StrokeColors((Page)copy.Document.Pages[0]).Single().ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), StrokeColors((Page)copy.Document.Pages[1]).Single().ToArgb());
            Assert.Equal(2, copy.Document.InkOverlay.Ink.Strokes.Count);
        }

        [Fact]
        public void InkFromTheGroupLandsOnItsPageAndLayerAndStaysThereAfterReopening()
        {
            WorkSpace sender = NewWorkSpace(1);
            Stroke(sender, Color.Green, 30);
            byte[] ink = sender.Document.InkOverlay.Ink.Save();
            WorkSpace ws = NewWorkSpace(2);
            string other = Guid.NewGuid().ToString();

            ws.Document.AddInkToPage(other, 1, ink);

            Layer layer = ((Page)ws.Document.Pages[1]).FindLayer(other);
            Assert.Single(layer.Strokes);
            Assert.Same(ws.Document.InkOverlay.Ink, ((StrokeWrapper)layer.Strokes[0]).Stroke.Ink);
            WorkSpace copy = Reopen(ws);
            Assert.Empty(((Page)copy.Document.Pages[0]).AllStrokes);
            Assert.Single(((Page)copy.Document.Pages[1]).FindLayer(other).Strokes);
            Assert.Equal(1, copy.Document.InkOverlay.Ink.Strokes.Count);
        }

        [Fact]
        public void InkIsNotKeptInTextModeNorOnAHiddenLayer()
        {
            WorkSpace ws = NewWorkSpace(1);
            ws.Document.Mode = DocumentMode.Text;
            Ui.Drag(View(ws), new Point(20, 20), new Point(80, 40));
            Assert.Equal(0, ws.Document.InkOverlay.Ink.Strokes.Count);

            ws.Document.Mode = DocumentMode.Pen;
            ws.Document.SelectedPage.Render(new DocumentRenderArgs(Graphics.FromImage(new Bitmap(10, 10)), false), new ArrayList());
            Ui.Drag(View(ws), new Point(20, 20), new Point(80, 40));

            Assert.Equal(0, ws.Document.InkOverlay.Ink.Strokes.Count);
            Assert.Empty(ws.Document.SelectedPage.AllStrokes);
            Assert.False(ws.Document.HasChanged);
        }

        [Fact]
        public void ADocumentSavedInTextModeCollectsNoInkAfterReopening()
        {
            WorkSpace ws = NewWorkSpace(1);
            ws.Document.Mode = DocumentMode.Text;

            WorkSpace copy = Reopen(ws);
            Ui.Drag(View(copy), new Point(20, 20), new Point(80, 40));

            Assert.Equal(0, copy.Document.InkOverlay.Ink.Strokes.Count);
        }

        [Fact]
        public void TextNoteEditsWithBackspaceEnterAndTheCursorKeys()
        {
            WorkSpace ws = NewWorkSpace(1);
            TextBlock tb = Note(ws, View(ws), 100, 100, "abc");
            ws.Document.Mode = DocumentMode.Text;

            Ui.Key(View(ws), Keys.Back);
            Ui.Key(View(ws), Keys.Home);
            Ui.Type(View(ws), "x");
            Ui.Key(View(ws), Keys.End);
            Ui.Key(View(ws), Keys.Left);
            Ui.Key(View(ws), Keys.Enter);

            Assert.Equal(new[] { "xa", "b" }, tb.Lines.Cast<string>());
            Ui.Key(View(ws), Keys.Home);
            Assert.True(tb.IsChanged);
        }

        [Fact]
        public void ANoteFromAFileCanBeMovedAndClosed()
        {
            WorkSpace ws = NewWorkSpace(1);
            Note(ws, View(ws), 100, 100, "move me");
            WorkSpace copy = Reopen(ws);
            copy.Document.Mode = DocumentMode.Text;
            Ui.Paint(View(copy));
            Layer layer = copy.Document.SelectedPage.LocalLayer;
            TextBlock tb = (TextBlock)layer.TextBlocks[0];
            Rectangle bar = tb.TitleBar;

            Ui.Drag(View(copy), new Point(bar.X + 5, bar.Y + 3), new Point(bar.X + 55, bar.Y + 43));
            Assert.Equal(new Point(150, 140), tb.Location);

            Ui.Paint(View(copy)); // the moved note is drawn where it now is
            Rectangle close = tb.CloseBoxRegion;
            Ui.Click(View(copy), close.X + close.Width / 2, close.Y + close.Height / 2);
            Assert.Empty(layer.TextBlocks);
        }

        [Fact]
        public void AClickOnANoteOrOneThatEndsEditingStartsNoNewNote()
        {
            WorkSpace ws = NewWorkSpace(1);
            Note(ws, View(ws), 100, 100, "one");
            ws.Document.Mode = DocumentMode.Text;
            ArrayList notes = ws.Document.SelectedPage.LocalLayer.TextBlocks;

            Ui.Click(View(ws), 400, 300); // ends editing "one"
            Ui.Click(View(ws), 105, 105); // on "one"
            Assert.Single(notes);
            Ui.Click(View(ws), 400, 300); // ends editing again
            Ui.Click(View(ws), 400, 300); // free space
            Assert.Equal(2, notes.Count);
        }
    }
}
