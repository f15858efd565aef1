using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Scribe.Ink.Tests
{
    /// <summary>File > Open of a presentation: the waiting dialog runs OpenFile, which exports the slides.</summary>
    public class PowerPointTests
    {
        private static string Deck(int slides)
        {
            string dir = Path.Combine(Path.GetTempPath(), "scribe-ppt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string pages = "";
            for (int i = 1; i <= slides; i++)
                pages += "<draw:page draw:name=\"p" + i + "\"><draw:frame svg:x=\"2cm\" svg:y=\"3cm\" svg:width=\"20cm\" svg:height=\"4cm\"><draw:text-box><text:p>Slide " + i + "</text:p></draw:text-box></draw:frame></draw:page>";
            File.WriteAllText(Path.Combine(dir, "deck.fodp"),
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?><office:document xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" " +
                "xmlns:draw=\"urn:oasis:names:tc:opendocument:xmlns:drawing:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" " +
                "xmlns:svg=\"urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0\" office:version=\"1.2\" " +
                "office:mimetype=\"application/vnd.oasis.opendocument.presentation\"><office:body><office:presentation>" + pages +
                "</office:presentation></office:body></office:document>");
            ProcessStartInfo psi = new ProcessStartInfo("soffice", "-env:UserInstallation=file://" + dir + "/profile --headless --convert-to pptx --outdir " + dir + " " + dir + "/deck.fodp");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
            return Path.Combine(dir, "deck.pptx");
        }

        /// <summary>Shows the dialog from a running main window, as File > Open does.</summary>
        private static DialogResult Open(WaitingDialog dialog, string file, ArrayList pages)
        {
            DialogResult result = DialogResult.None;
            Form main = new Form();
            main.Shown += delegate
            {
                result = dialog.ShowDialog(file, string.Empty, pages);
                main.Close();
            };
            Application.Run(main);
            return result;
        }

        [Fact]
        public void APresentationOpensAsOneSlideImagePerPage()
        {
            string deck = Deck(3);
            ArrayList pages = new ArrayList();

            WaitingDialog dialog = new WaitingDialog();

            DialogResult result = Open(dialog, deck, pages);

            Assert.True(result == DialogResult.OK, dialog.Message);
            Assert.Equal(3, pages.Count);
            foreach (Image slide in pages)
                Assert.Equal(new Size(1024, 768), slide.Size);
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(deck), "deck", "Slide3.jpg")));
        }

        [Fact]
        public void AMissingPresentationEndsWithTheErrorNotComplete()
        {
            WaitingDialog dialog = new WaitingDialog();
            ArrayList pages = new ArrayList();

            DialogResult result = Open(dialog, "/nonexistent/talk.pptx", pages);

            Assert.Equal(DialogResult.Cancel, result);
            Assert.Equal(Actions.GenError, dialog.Action);
            Assert.Empty(pages);
        }

        [Fact]
        public void AFileThatIsNoPresentationIsRefusedByItsType()
        {
            WaitingDialog dialog = new WaitingDialog();

            DialogResult result = Open(dialog, "/tmp/notes.txt", new ArrayList());

            Assert.Equal(DialogResult.Cancel, result);
            Assert.Equal(Actions.FileExtError, dialog.Action);
            Assert.Equal(".txt", dialog.Message);
        }
    }
}
