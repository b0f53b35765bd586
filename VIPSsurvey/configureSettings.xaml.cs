/*
 * Dialog that edits the main window's settings. The constructor copies the UDP port and three
 * flags into the controls. OK copies them back, saves the settings to the main window's settings
 * file and closes. Closing any other way leaves the settings unchanged.
 */
using System.Windows;
using System.Windows.Controls;

namespace VIPSsurvey
{
    /// <summary>
    /// Interaction logic for configureSettings.xaml
    /// </summary>
    public partial class configureSettings : Window
    {
        MainWindow window;

        public configureSettings(MainWindow mainWindow)
        {
            InitializeComponent();
            window = mainWindow;

            //show current setup in here!
            UDPportTextBox.Text = window.settings.UDPport.ToString();

            // The centimetres box is only ticked here and never cleared, so when the setting is
            // false it keeps the state the XAML gives it.
            if (window.settings.useCentimetresForDataPointOutput)
                useCentimetresCheckBox.IsChecked = true;

            if (window.settings.UDPmaster)
                masterCheckBox.IsChecked = true;
            else
                masterCheckBox.IsChecked = false;

            if (window.settings.rawRangeDiagnosticMode)
                rawRangeModeCheckBox.IsChecked = true;
            else
                rawRangeModeCheckBox.IsChecked = false;
            
        }
        
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing with true treats an indeterminate (null)
            // box as unticked.
            if (rawRangeModeCheckBox.IsChecked == true)
            {
                window.settings.rawRangeDiagnosticMode = true;
            }
            else
                window.settings.rawRangeDiagnosticMode = false;

            int port;
            // Text that doesn't parse as an integer, for example "abc", leaves the stored port
            // unchanged; the other settings are still applied and saved.
            if (int.TryParse(UDPportTextBox.Text, out port))
                window.settings.UDPport = port;

            // set UDP master flag
            if (masterCheckBox.IsChecked == true)
                window.settings.UDPmaster = true;
            else
                window.settings.UDPmaster = false;

            if (useCentimetresCheckBox.IsChecked == true)
                window.settings.useCentimetresForDataPointOutput = true;
            else
                window.settings.useCentimetresForDataPointOutput = false;

            // Saving happens only after every field has been updated, so the file holds all four
            // values together.
            window.settings.Save(window.settingsFilename);
            Close();
        }

    }
}
