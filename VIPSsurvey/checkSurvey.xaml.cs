/*
 * Dialog that shows scrolling output text and lets the user cancel or close. Cancelling raises the
 * static MainWindow.cancelCheckSurvey flag, then signals the main window's mre before closing.
 */
using System.Windows;
using System.Windows.Controls;

namespace VIPSsurvey
{
    /// <summary>
    /// Interaction logic for checkSurvey.xaml
    /// </summary>
    public partial class checkSurvey : Window
    {
        MainWindow window;

        public checkSurvey(MainWindow mainWindow)
        {
            InitializeComponent();
            window = mainWindow;
        }

        private void outputTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps the newest output visible each time the text changes.
            outputTextBox.ScrollToEnd();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before mre is signalled.
            MainWindow.cancelCheckSurvey = true;
            window.mre.Set();
            okButton.IsEnabled = true;
            Close();
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

    }
}
