using System;
using System.Windows.Forms;

namespace Scribe
{
 internal static class Program
 {
  /// <summary>
  /// The main entry point for the application.
  /// </summary>
  [STAThread]
  private static void Main()
  {
   Application.EnableVisualStyles();
   Application.SetCompatibleTextRenderingDefault(false);
   // The splash screen is shown before the main form's message loop starts.
   SplashScreen.Show();
   Application.Run(new MainForm());
  }
 }
}
