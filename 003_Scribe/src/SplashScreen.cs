using System;
using System.Threading;
using System.Windows.Forms;

namespace Scribe {
    class SplashScreen {
        static SplashForm Splash = null;
        static Thread t = null;
        static ThreadStart h = null;

        public static void Show() {
            // Only one splash thread at a time; repeat calls do nothing.
            if (t != null) {
                return;
            }
            if (h == null) {
                h = new ThreadStart(_newSplashForm);
            }
            t = new Thread(h);
            // A background thread cannot keep the process alive after the main thread exits.
            t.IsBackground = true;
            // Windows Forms needs a single-threaded apartment on the thread that runs the form's
            // message loop.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        public static void Close() {
            if ((t == null) || (Splash == null)) {
                return;
            }
            try {
                // The form belongs to the splash thread, so Close runs there through Invoke.
                Splash.Invoke(new MethodInvoker(Splash.Close));
            } catch (Exception) {
                //Catch All - meaning nothing
            }
            t = null;
            Splash = null;
        }

        static void _newSplashForm() {
            Splash = new SplashForm();
            Application.Run(Splash);
        }

    }
}
