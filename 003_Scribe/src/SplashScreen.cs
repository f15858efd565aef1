using System;
using System.Windows.Forms;

namespace Scribe {
    class SplashScreen {
        static SplashForm Splash = null;

        public static void Show() {
            // Only one splash at a time; repeat calls do nothing.
            if (Splash != null) {
                return;
            }
            // Shown on the calling thread: a second UI thread running its own form crashes
            // libgdiplus under Mono, and the form is then closed on the thread that owns it.
            _newSplashForm();
        }

        public static void Close() {
            if (Splash == null) {
                return;
            }
            Splash.Close();
            Splash = null;
        }

        static void _newSplashForm() {
            Splash = new SplashForm();
            Splash.Show();
            Splash.Refresh();
        }

    }
}
