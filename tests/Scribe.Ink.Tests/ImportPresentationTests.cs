using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Scribe.Ink.Tests
{
    /// <summary>File > Open of a presentation: OpenFile, which the waiting dialog runs, exports the slides.</summary>
    public class ImportPresentationTests
    {
        /// <summary>
        /// Writes a flat OpenDocument presentation with one text frame per slide and converts it to
        /// .pptx with a headless soffice. The soffice user profile is kept inside the temporary
        /// folder.
        /// </summary>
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
                // Standard output is read to its end before the wait, so the child never blocks on
                // a full pipe.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
            // The converted file takes the input's name with the .pptx extension.
            return Path.Combine(dir, "deck.pptx");
        }

        /// <summary>Runs the program's OpenFile (internal) as the waiting dialog does, and records its steps.</summary>
        private static List<StatusChangedEventArgs> Open(string file, ArrayList pages)
        {
            List<StatusChangedEventArgs> steps = new List<StatusChangedEventArgs>();
            // OpenFile is internal, so it is reached through the program assembly by reflection.
            Type openFile = typeof(WaitingDialog).Assembly.GetType("Scribe.OpenFile");
            // The pages list receives one Image per exported slide.
            object opener = Activator.CreateInstance(openFile, file, string.Empty, pages);
            EventInfo changed = openFile.GetEvent("StatusChanged");
            Action<object, StatusChangedEventArgs> record = (sender, e) => steps.Add(e);
            // The handler is rebuilt from the lambda's target and method so that it matches the
            // event's own delegate type.
            changed.AddEventHandler(opener, Delegate.CreateDelegate(changed.EventHandlerType, record.Target, record.Method));
            openFile.GetMethod("Open").Invoke(opener, null);
            return steps;
        }

        [Fact]
        public void APresentationOpensAsOneSlideImagePerPage()
        {
            string deck = Deck(3);
            ArrayList pages = new ArrayList();

            List<StatusChangedEventArgs> steps = Open(deck, pages);

            Assert.Equal(new[] { Actions.OpenApp, Actions.LoadFile, Actions.Export, Actions.Complete }, steps.Select(s => s.Action).ToArray());
            Assert.Equal(3, pages.Count);
            foreach (Image slide in pages)
                Assert.Equal(new Size(1024, 768), slide.Size);
            // The slides are exported as numbered .jpg files into a folder named after the deck,
            // next to the deck.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(deck), "deck", "Slide3.jpg")));
        }

        [Fact]
        public void AMissingPresentationReportsTheErrorBeforeComplete()
        {
            ArrayList pages = new ArrayList();

            List<StatusChangedEventArgs> steps = Open("/nonexistent/talk.pptx", pages);

            // A load failure is reported as GenError, and Complete still follows it.
            Assert.Equal(new[] { Actions.OpenApp, Actions.LoadFile, Actions.GenError, Actions.Complete }, steps.Select(s => s.Action).ToArray());
            Assert.Empty(pages);
        }

        [Fact]
        public void AFileThatIsNoPresentationIsRefusedByItsType()
        {
            List<StatusChangedEventArgs> steps = Open("/tmp/notes.txt", new ArrayList());

            // An unknown extension is refused before any other step, with the extension as the
            // message.
            Assert.Equal(Actions.FileExtError, steps.Single().Action);
            Assert.Equal(".txt", steps.Single().Message);
        }
    }
}
