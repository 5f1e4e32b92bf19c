/*
 * Shows a first-run welcome window and records that it was seen in a flag file under the roaming
 * application data folder. IsFirstRun checks only that the file exists; the timestamp written into
 * it is never read. Both buttons write the flag before closing, while Enter closes without writing
 * it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.IO;

namespace XPlanner.UI.Dialogs
{
    public partial class WelcomeDialog : Window
    {
        private static readonly string FlagPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "XPlanner", "firstrun.done");

        public WelcomeDialog()
        {
            InitializeComponent();
            MouseDown += (s, e) => { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); };
            KeyDown += (s, e) => { if (e.Key == Key.Enter) Close(); };
        }

        public static bool IsFirstRun() => !File.Exists(FlagPath);

        public static void MarkFirstRunComplete()
        {
            try
            {
                string dir = Path.GetDirectoryName(FlagPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Any failure is swallowed, so IsFirstRun keeps returning true and the dialog can
                // show again.
                File.WriteAllText(FlagPath, DateTime.UtcNow.ToString("o"));
            }
            catch { /* non-critical */ }
        }

        private void GetStarted_Click(object sender, RoutedEventArgs e)
        {
            MarkFirstRunComplete();
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            MarkFirstRunComplete();
            Close();
        }
    }
}
