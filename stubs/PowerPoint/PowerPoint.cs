// Stand-in for the PowerPoint COM interop (Microsoft.Office.Interop.PowerPoint, Microsoft.Office.Core),
// which needs PowerPoint on Windows. Opening a presentation hands on to LibreOffice
// (`soffice --headless --convert-to pdf`), and Export hands the PDF on to poppler's pdftoppm, which
// writes one JPG per slide, renamed to SlideN.jpg as PowerPoint names them. Only the members Scribe
// calls are here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Core
{
    public enum MsoTriState { msoTrue = -1, msoFalse = 0, msoCTrue = 1, msoTriStateToggle = -3, msoTriStateMixed = -2 }
}

namespace Microsoft.Office.Interop.PowerPoint
{
    using Microsoft.Office.Core;

    public class Application
    {
        public Application() { Presentations = new Presentations(); }
        public Presentations Presentations { get; private set; }
        public void Quit() { Presentations.CloseAll(); }

        /// <summary>Runs a tool and returns what it printed; a non-zero exit is an error.</summary>
        internal static string Run(string file, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                string err = null;
                System.Threading.Thread t = new System.Threading.Thread(delegate() { err = p.StandardError.ReadToEnd(); });
                t.Start();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                t.Join();
                if (p.ExitCode != 0)
                    throw new IOException(file + " failed (" + p.ExitCode + "): " + err);
                return output;
            }
        }
    }

    public class Presentations
    {
        private readonly List<Presentation> _Open = new List<Presentation>();

        public int Count { get { return _Open.Count; } }

        /// <summary>
        /// ReadOnly, Untitled and WithWindow are ignored in this stub, and no window ever opens,
        /// unlike PowerPoint, which honours all three.
        /// </summary>
        public Presentation Open(string FileName, MsoTriState ReadOnly = MsoTriState.msoFalse,
            MsoTriState Untitled = MsoTriState.msoFalse, MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            if (!File.Exists(FileName))
                throw new FileNotFoundException("PowerPoint could not open the file.", FileName);
            Presentation p = new Presentation(this, FileName);
            _Open.Add(p);
            return p;
        }

        internal void Closed(Presentation p) { _Open.Remove(p); }
        internal void CloseAll() { foreach (Presentation p in _Open.ToArray()) p.Close(); }
    }

    public class Slides
    {
        internal Slides(int count) { Count = count; }
        public int Count { get; private set; }
    }

    public class Presentation
    {
        private readonly Presentations _Owner;
        private readonly string _Work;
        private readonly string _Pdf;

        internal Presentation(Presentations owner, string file)
        {
            _Owner = owner;
            _Work = Path.Combine(Path.GetTempPath(), "pptx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_Work);
            // A profile of its own lets several conversions run at once.
            Application.Run("soffice", "-env:UserInstallation=file://" + Path.Combine(_Work, "profile") +
                " --headless --convert-to pdf --outdir \"" + _Work + "\" \"" + file + "\"");
            _Pdf = Path.Combine(_Work, Path.GetFileNameWithoutExtension(file) + ".pdf");
            if (!File.Exists(_Pdf))
                throw new IOException("LibreOffice could not convert " + file);
            Match m = Regex.Match(Application.Run("pdfinfo", "\"" + _Pdf + "\""), @"Pages:\s+(\d+)");
            Slides = new Slides(m.Success ? int.Parse(m.Groups[1].Value) : 0);
        }

        public Slides Slides { get; private set; }

        /// <summary>Writes Slide1..SlideN in the filter's format into path, scaled to width x height.</summary>
        public void Export(string Path, string FilterName, int ScaleWidth = 0, int ScaleHeight = 0)
        {
            // Only "jpg" works in this stub, unlike PowerPoint, which also exports other filters
            // such as "png".
            if (!string.Equals(FilterName, "jpg", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Only the jpg filter is supported.", "FilterName");
            Directory.CreateDirectory(Path);
            string prefix = System.IO.Path.Combine(_Work, "slide");
            string scale = ScaleWidth > 0 ? " -scale-to-x " + ScaleWidth + " -scale-to-y " + ScaleHeight : "";
            Application.Run("pdftoppm", "-jpeg" + scale + " \"" + _Pdf + "\" \"" + prefix + "\"");
            foreach (string f in Directory.GetFiles(_Work, "slide-*.jpg"))
            {
                int n = int.Parse(Regex.Match(System.IO.Path.GetFileName(f), @"-(\d+)\.jpg$").Groups[1].Value);
                string target = System.IO.Path.Combine(Path, "Slide" + n + ".jpg");
                File.Copy(f, target, true);
                File.Delete(f);
            }
        }

        public void Close()
        {
            _Owner.Closed(this);
            try { Directory.Delete(_Work, true); } catch (IOException) { }
        }
    }
}
