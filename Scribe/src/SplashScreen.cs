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
            // No message loop runs yet: the splash handles its show and paint messages here, as
            // Refresh alone draws nothing before the window is up under Mono.
            Application.DoEvents();
        }

    }
}
