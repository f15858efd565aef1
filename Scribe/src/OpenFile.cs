/*
 * Opens a PowerPoint file through Office automation, exports its slides as 1024x768 JPEGs and
 * loads them into a caller-supplied list. Progress goes out through the StatusChanged event, one
 * update per stage: app start, file load, export, then completion or an error. Any other extension
 * only raises an extension error carrying that extension.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Threading;
using Microsoft.Office;
using Microsoft.Office.Interop;
using Microsoft.Office.Interop.PowerPoint;
namespace Scribe
{
    public class StatusChangedEventArgs : System.EventArgs
    {
        // The message to display in the dialog.
        private string _message;
        // The actions to complete.
        private Actions _a;
        // The constructor.
        public StatusChangedEventArgs(string message, Actions a)
        {
            _message = message;
            _a = a;
        }
        public string Message
        {
            get
            {
                return _message;
            }
        }
        public Actions Action
        {
            get
            {
                return _a;
            }
        }
    }
    class OpenFile
    {
        private string filename;
        private string loc;
        /// <summary>
        /// This is the caller's own list, so slide images are appended to it and any earlier
        /// contents stay.
        /// </summary>
        ArrayList storage;


        public delegate void StatusChangedEventHandler(object sender, StatusChangedEventArgs e);

        public event StatusChangedEventHandler StatusChanged;

        public OpenFile(string f, string l, ArrayList al)
        {
            filename = f;
            loc = l;
            storage = al;
        }
        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        protected virtual void OnStatusChanged(StatusChangedEventArgs e)
        {
            if (StatusChanged != null)
                StatusChanged(this, e);
        }

        private void TriggerStatusChanged(string message, Actions a)
        {
            OnStatusChanged(new StatusChangedEventArgs(message, a));
        }

        public void Open()
        {
            Actions a = Actions.GenError;
            try
            {
                // Matching is by suffix and is case-sensitive, so 'deck.PPT' falls through to the
                // extension error.
                if (filename.EndsWith("ppt") || filename.EndsWith("pptx"))
                {
                    Microsoft.Office.Interop.PowerPoint.Application obj = null;
                    Presentation pres = null;
                    try
                    {
                        a = Actions.OpenApp;
                        TriggerStatusChanged("PowerPoint", a);
                        obj = new Microsoft.Office.Interop.PowerPoint.Application();

                        a = Actions.LoadFile;
                        TriggerStatusChanged(System.IO.Path.GetFileName(filename), a);
                        // The three tri-state arguments open the file read-only, not untitled and
                        // without a window.
                        pres = obj.Presentations.Open(filename,
                                                        Microsoft.Office.Core.MsoTriState.msoTrue,
                                                        Microsoft.Office.Core.MsoTriState.msoFalse,
                                                        Microsoft.Office.Core.MsoTriState.msoFalse);
                        // Appends the file name without its extension, so 'deck.pptx' adds 'deck'.
                        // This path is both the export target and where the images are read back.
                        loc += filename.Substring(0, filename.LastIndexOf('.'));
                        a = Actions.Export;
                        TriggerStatusChanged("slides", a);
                        pres.Export(loc, "jpg", 1024, 768);
                        // Slide indices start at 1, matching the SlideN.jpg names read from that
                        // folder.
                        for (int i = 1; i <= pres.Slides.Count; i++)
                            storage.Add(Image.FromFile(System.IO.Path.Combine(loc, "Slide" + i + ".jpg")));
                    }
                    catch (Exception ex)
                    {
                        // Errors in the PowerPoint steps are reported and swallowed here, so the
                        // Complete update below still follows.
                        a = Actions.GenError;
                        TriggerStatusChanged(ex.Message, a);
                    }
                    finally
                    {
                        if (pres != null)
                            pres.Close();

                        // Quits only when no other presentations remain open in that instance.
                        if (obj != null && obj.Presentations.Count == 0)
                            obj.Quit();
                        pres = null;
                        obj = null;
                        // Runs after both references are nulled.
                        GC.Collect();
                    }
                    a = Actions.Complete;
                    TriggerStatusChanged("", a);
                }
                else if (filename.EndsWith("scribe"))
                {
                    a = Actions.FileExtError;
                    // With no dot in the name, LastIndexOf gives -1 and Substring throws, which
                    // leads to the general-error catch.
                    TriggerStatusChanged(filename.Substring(filename.LastIndexOf('.')), a);
                }
                else
                {
                    a = Actions.FileExtError;
                    TriggerStatusChanged(filename.Substring(filename.LastIndexOf('.')), a);
                }
            }
            catch (ThreadAbortException) { }
            catch (Exception ex)
            {
                a = Actions.GenError;
                TriggerStatusChanged(ex.Message, a);
                
            }
        }
    }
}
