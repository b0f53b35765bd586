/*
 * A WPF dialog for setting up the robot's position: it edits the height and the reference beacon
 * IDs, sends fixed commands over the main window's serial port, and captures shots that set the
 * station angle and offsets. Each capture button stops the shared sweep timer and, for the
 * supported model flags, resets window.mre and starts a worker thread. The thread raises
 * waitingForLock, waits up to 20 seconds for mre to be set, then reads the main window's latest
 * coordinates. Captures come in pairs: origin then north derives the angle and offset from two raw
 * shots, while re-shooting references 1 then 2 matches raw shots to known points and also corrects
 * the height. Results live in window.settings, which OK saves; workers touch controls only through
 * Dispatcher.Invoke.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Windows.Media;
using System.Windows.Controls.Ribbon;
using System.Windows.Input;
using Microsoft.Win32;

using System.Text.Encodings;
using System.Text.Json;

using System.Security.Policy;

namespace VIPSsurvey
{
    /// <summary>
    /// Interaction logic for UserInput.xaml
    /// </summary>
    public partial class UserInput : Window
    {

        /// <summary>
        /// Shared state for the whole dialog: its settings, serial port, latest robot coordinates,
        /// mre event and waitingForLock flag are read and written both here and by the worker
        /// threads.
        /// </summary>
        MainWindow window;
        public UserInput(MainWindow mainWindow)
        {
            window = mainWindow;
            InitializeComponent();

            // The current height is selected after focusing, so typing replaces it rather than
            // appending.
            heightInputTextBox.Focus();
            heightInputTextBox.Text = window.robotHeight.ToString("0.000");
            heightInputTextBox.SelectAll();

            // The "000.000" format pads to three integer digits, e.g. 1.5 shows as 001.500 and
            // -2.25 as -002.250.
            offsetLabel.Content = "Current offset : " + window.settings.offsetX.ToString("000.000") + "m," + window.settings.offsetY.ToString("000.000") + "m";

            refEdit1.Text = window.settings.refID1.ToString();
            refEdit2.Text = window.settings.refID2.ToString();

            if (window.settings.useBeaconsAsReference) useBeaconsAsReferenceCheckBox.IsChecked = true;
            else useBeaconsAsReferenceCheckBox.IsChecked = false;

        }

        /// <summary>
        /// TryParse writes 0 when text doesn't parse, so blank reference IDs become 0 and a bad
        /// height becomes 0 and is stored in settings here, unlike the height box handlers, which
        /// skip zero. Settings are saved both to the current settings file and to default.json, and
        /// success tells the main window the dialog was accepted.
        /// </summary>
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            int.TryParse(refEdit1.Text, out int refID1);
            int.TryParse(refEdit2.Text, out int refID2);
            window.settings.refID1 = refID1;
            window.settings.refID2 = refID2;

            MainWindow.sweepTimer.Stop();
            double.TryParse(heightInputTextBox.Text, out window.robotHeight);
            window.settings.useBeaconsAsReference = useBeaconsAsReferenceCheckBox.IsChecked.Value;
            window.settings.robotHeight = window.robotHeight;
            window.settings.Save(window.settingsFilename);
            window.settings.Save("default.json");

            window.success = true;
            Close();
        }
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.sweepTimer.Stop();
            window.success = false;
            Close();
        }
        /// <summary>
        /// Sends three commands with 250 ms pauses between them; the sleeps run on the UI thread,
        /// so the dialog stops responding for about 0.75 s. The last command is whatever text the
        /// main window holds in trackMsg.
        /// </summary>
        private void lockButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.sweepTimer.Stop();
            Thread.Sleep(250);
            string command = "@LLPOF,\r\n";
            window.robotSerialPort.WriteLine(command);
            Thread.Sleep(250);
            command = "@SMOTR,\r\n";
            window.robotSerialPort.WriteLine(command);
            Thread.Sleep(250);
            command = window.trackMsg;
            window.robotSerialPort.WriteLine(command);
        }
        /// <summary>
        /// Sends SMOTR, pauses 250 ms, then sends LLPON and RSPOS back to back;
        /// turnToZeroButton_Click sends the same sequence with a different fourth RSPOS field.
        /// </summary>
        private void centreLaserButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.sweepTimer.Stop();
            string command = "@SMOTR,\r\n";
            window.robotSerialPort.WriteLine(command);
            Thread.Sleep(250);
            command = "@LLPON,0,1,\r\n";
            window.robotSerialPort.WriteLine(command);
            command = "@RSPOS,0,1,0.25,0,0.0,\r\n";
            window.robotSerialPort.WriteLine(command);
        }
        /// <summary>
        /// First of the two shots that set orientation. For ln150 the laser and tracking are cycled
        /// first; for GT505 the robot buffer is cleared and processed before messages are switched
        /// on. The wait runs on a worker thread so the dialog stays live for up to 20 seconds.
        /// </summary>
        private void originButton_Click(object sender, RoutedEventArgs e)
        {

            MainWindow.sweepTimer.Stop();
            if (window.ln150)
            {

                window.turnLaserOff();
                Thread.Sleep(250);
                window.turnOffTracking();
                window.turnOnTracking();


                window.mre.Reset();

                Thread th = new Thread(getNorthPoint1Thread);
                th.Start();
            }


            if (window.GT505)
            {
                window.robotBuffer.Clear();
                window.processRobotSerialGT();

                window.turnOnMessages();

                window.mre.Reset();
                Thread th = new Thread(getNorthPoint1Thread);
                th.Start();
            }
        }
        /// <summary>
        /// First north shot in raw robot coordinates, kept for getNorthPoint2Thread; it stays (0,0)
        /// until an origin shot succeeds.
        /// </summary>
        double northPoint1X = 0;
        double northPoint1Y = 0;
        private void getNorthPoint1Thread()
        {
            // Resetting again just before raising waitingForLock means only a set that comes after
            // the flag is up can end the wait; on timeout nothing is stored and no command is
            // sent.
            window.mre.Reset();
            window.waitingForLock = true;
            bool signalled = window.mre.WaitOne(TimeSpan.FromSeconds(20));

            if (signalled)
            {
                northPoint1X = window.robotOrigX;
                northPoint1Y = window.robotOrigY;

                if (window.ln150) window.turnOffTracking();

                Thread.Sleep(250);
                window.turnLaserOn();
                // Controls belong to the UI thread, so the label is refreshed through
                // Dispatcher.Invoke; the offset shown here is still the unchanged one.
                Dispatcher.Invoke(() =>
                {
                    offsetLabel.Content = "Current offset : " + window.settings.offsetX.ToString("000.000") + "m," + window.settings.offsetY.ToString("000.000") + "m";
                });
            }
        }
        /// <summary>
        /// Same preparation as originButton_Click, but the worker turns the two shots into a
        /// station angle and an offset.
        /// </summary>
        private void northButton2_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.sweepTimer.Stop();
            if (window.ln150)
            {

                window.turnLaserOff();
                Thread.Sleep(250);
                window.turnOffTracking();
                window.turnOnTracking();


                window.mre.Reset();

                Thread th = new Thread(getNorthPoint2Thread);
                th.Start();
            }


            if (window.GT505)
            {
                window.robotBuffer.Clear();
                window.processRobotSerialGT();

                window.turnOnMessages();

                window.mre.Reset();
                Thread th = new Thread(getNorthPoint2Thread);
                th.Start();
            }
        }
        private void getNorthPoint2Thread()
        {
            window.mre.Reset();
            window.waitingForLock = true;
            bool signalled = window.mre.WaitOne(TimeSpan.FromSeconds(20));

            if (signalled)
            {
                double point2X = window.robotOrigX;
                double point2Y = window.robotOrigY;
                // The vector from the first shot to the second defines north.
                double translationX = point2X - northPoint1X;
                double translationY = point2Y - northPoint1Y;

                // Atan2 measures counterclockwise from +X; 90 minus it gives a bearing clockwise
                // from +Y, wrapped into [0, 360). Example: translation (1,0) gives 0° and so 90;
                // (0,1) gives 90° and so 0; (-1,0) gives 180°, then -90, wrapped to 270. Two
                // identical shots give Atan2(0,0) = 0 and so 90.
                double angleRadians = Math.Atan2(translationY, translationX);
                double angle = angleRadians * 180 / Math.PI;

                angle = 90 - angle;
                if (angle < 0) angle += 360;

                window.setTotalStationAngle(angle);

                // Rotates the first shot by the new angle and negates it, so under
                // rotate-then-add-offset, the form reShootRef2Thread also uses, the first shot
                // maps to (0,0). Example: point 1 (2,0) at 90° rotates to about (0,2), giving
                // offset (0,-2).
                double localAngleRadians = angle * Math.PI / 180;
                double localCos = Math.Cos(localAngleRadians);
                double localSin = Math.Sin(localAngleRadians);
                double localNorthX = northPoint1X * localCos - northPoint1Y * localSin;
                double localNorthY = northPoint1X * localSin + northPoint1Y * localCos;

                window.settings.offsetX = -localNorthX;
                window.settings.offsetY = -localNorthY;

                Dispatcher.Invoke(() =>
                {
                    offsetLabel.Content = "Current offset : " + window.settings.offsetX.ToString("000.000") + "m," + window.settings.offsetY.ToString("000.000") + "m";
                });
                Thread.Sleep(250);
                window.turnLaserOn();
            }
        }
        private void laserOnButton_Click(object sender, RoutedEventArgs e)
        {
            // For ln150 tracking is switched off before the laser goes on, the same order the
            // capture threads use.
            if (window.ln150) window.turnOffTracking();
            window.turnLaserOn();
        }
        /// <summary>
        /// A failed parse sets window.robotHeight to 0, but settings.robotHeight then keeps its
        /// previous value; only a non-zero height is copied.
        /// </summary>
        private void heightInputTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            double.TryParse(heightInputTextBox.Text, out window.robotHeight);
            if (window.robotHeight != 0)
                window.settings.robotHeight = window.robotHeight;
        }
        /// <summary>
        /// Return applies the height the same way, then moves focus to the origin button, which
        /// also fires LostFocus and parses the text a second time.
        /// </summary>
        private void heightInputTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                double.TryParse(heightInputTextBox.Text, out window.robotHeight);
                if (window.robotHeight != 0)
                    window.settings.robotHeight = window.robotHeight;

                originButton.Focus();
            }
        }
        /// <summary>
        /// Toggles the main window's static sweepTimer, which every capture and command button
        /// stops first. Starting it also sends SMOTR and LLPON, but only when the port is open.
        /// </summary>
        private void sweepLaserButton_Click(object sender, RoutedEventArgs e)
        {

            if (MainWindow.sweepTimer.IsEnabled)
            {
                MainWindow.sweepTimer.Stop();
            }
            else
            {
                MainWindow.sweepTimer.Start();
                if (window.robotSerialPort.IsOpen)
                {
                    string command = "@SMOTR,\r\n";
                    window.robotSerialPort.WriteLine(command);
                    command = "@LLPON,0,1,\r\n";
                    window.robotSerialPort.WriteLine(command);
                }
            }
        }
        /// <summary>
        /// Reference 1 is captured only for ln150; otherwise the button only stops the sweep.
        /// </summary>
        private void referencePoint1Button_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.sweepTimer.Stop();
            if (window.ln150)
            {

                window.turnLaserOff();
                Thread.Sleep(250);
                window.turnOffTracking();
                window.turnOnTracking();


                window.mre.Reset();

                Thread th = new Thread(getRef1Thread);
                th.Start();
            }
        }
        /// <summary>
        /// Stores the robotTranslated values, not the robotOrig ones used by the north and re-shoot
        /// threads, as reference point 1 in settings.
        /// </summary>
        private void getRef1Thread()
        {
            window.mre.Reset();
            window.waitingForLock = true;
            bool signalled = window.mre.WaitOne(TimeSpan.FromSeconds(20));

            if (signalled)
            {
                window.settings.refPointX1 = window.robotTranslatedX;
                window.settings.refPointY1 = window.robotTranslatedY;
                window.settings.refPointZ1 = window.robotTranslatedZ;

                if (window.ln150) window.turnOffTracking();

                Thread.Sleep(250);
                window.turnLaserOn();
                Dispatcher.Invoke(() =>
                {
                    offsetLabel.Content = "Reference Point 1 : " + window.settings.refPointX1.ToString("000.000") + "m," + window.settings.refPointY1.ToString("000.000") + "m";
                });
            }
        }
        private void referecePoint2Button_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.sweepTimer.Stop();

            if (window.ln150)
            {

                window.turnLaserOff();
                Thread.Sleep(250);
                window.turnOffTracking();
                window.turnOnTracking();


                window.mre.Reset();

                Thread th = new Thread(getRef2Thread);
                th.Start();
            }
        }
        /// <summary>
        /// Stores reference point 2 the same way as getRef1Thread, but leaves tracking on and
        /// doesn't update the label.
        /// </summary>
        private void getRef2Thread()
        {
            window.mre.Reset();
            window.waitingForLock = true;
            bool signalled = window.mre.WaitOne(TimeSpan.FromSeconds(20));

            if (signalled)
            {
                window.settings.refPointX2 = window.robotTranslatedX;
                window.settings.refPointY2 = window.robotTranslatedY;
                window.settings.refPointZ2 = window.robotTranslatedZ;

                Thread.Sleep(250);
                window.turnLaserOn();
            }
        }

        /// <summary>
        /// Raw coordinates of the re-shot reference 1, read by reShootRef2Thread; they stay 0 until
        /// a re-shoot of reference 1 succeeds.
        /// </summary>
        double newReferencePointX1 = 0;
        double newReferencePointY1 = 0;
        double newReferencePointZ1 = 0;
        /// <summary>
        /// When beacons are the reference, both known points are first loaded from the beacon list,
        /// and the re-shoot is dropped if that fails. The saved setting decides this, not the
        /// checkbox, whose value reaches settings only through OK or a successful re-shoot.
        /// </summary>
        private void reShootReferencePoint1_Click(object sender, RoutedEventArgs e)
        {
            if (window.settings.useBeaconsAsReference)
            {
                if (!useOtherRefs()) return;
            }

            // Starting a new pair clears both green markers, since the reference 2 result depends
            // on this shot.
            reShootRef1Button.Background = new SolidColorBrush(Colors.White);
            reShootRef2Button.Background = new SolidColorBrush(Colors.White);
            refEdit1.Background = new SolidColorBrush(Colors.White);
            refEdit2.Background = new SolidColorBrush(Colors.White);



            MainWindow.sweepTimer.Stop();

            if (window.ln150)
            {

                window.turnLaserOff();
                Thread.Sleep(250);
                window.turnOffTracking();
                window.turnOnTracking();


                window.mre.Reset();

                Thread th = new Thread(reShootRef1Thread);
                th.Start();
            }


        }
        private void reShootRef1Thread()
        {
            window.mre.Reset();
            window.waitingForLock = true;
            bool signalled = window.mre.WaitOne(TimeSpan.FromSeconds(20));

            if (signalled)
            {
                newReferencePointX1 = window.robotOrigX;
                newReferencePointY1 = window.robotOrigY;
                newReferencePointZ1 = window.robotOrigZ;

                Dispatcher.Invoke(() =>
                {
                    // The checkbox is read inside Dispatcher.Invoke because WPF controls may only
                    // be touched from their own thread.
                    window.settings.useBeaconsAsReference = useBeaconsAsReferenceCheckBox.IsChecked.Value;
                    reShootRef1Button.Background = new SolidColorBrush(Colors.LightGreen);
                    refEdit1.Background = new SolidColorBrush(Colors.LightGreen);
                });


                if (window.ln150) window.turnOffTracking();

                Thread.Sleep(250);
                window.turnLaserOn();
            }
        }


        /// <summary>
        /// Clears only the reference 2 markers; the values from the reference 1 re-shoot are kept
        /// for the calculation.
        /// </summary>
        private void reShootReferencePoint2_Click(object sender, RoutedEventArgs e)
        {
            if (window.settings.useBeaconsAsReference)
            {
                if (!useOtherRefs()) return;
            }

            reShootRef2Button.Background = new SolidColorBrush(Colors.White);
            refEdit2.Background = new SolidColorBrush(Colors.White);

            MainWindow.sweepTimer.Stop();

            if (window.ln150)
            {

                window.turnLaserOff();
                Thread.Sleep(250);
                window.turnOffTracking();
                window.turnOnTracking();


                window.mre.Reset();

                Thread th = new Thread(reShootRef2Thread);
                th.Start();
            }
        }
        /// <summary>
        /// Completes the two-point re-setup by comparing the two known reference points with their
        /// fresh raw shots to get a new height, station angle and offset.
        /// </summary>
        private void reShootRef2Thread()
        {
            window.mre.Reset();
            window.waitingForLock = true;
            bool signalled = window.mre.WaitOne(TimeSpan.FromSeconds(20));

            if (signalled)
            {
                double newReferencePointX2 = window.robotOrigX;
                double newReferencePointY2 = window.robotOrigY;
                double newReferencePointZ2 = window.robotOrigZ;

                Dispatcher.Invoke(() =>
                {
                    window.settings.useBeaconsAsReference = useBeaconsAsReferenceCheckBox.IsChecked.Value;
                    reShootRef2Button.Background = new SolidColorBrush(Colors.LightGreen);
                    refEdit2.Background = new SolidColorBrush(Colors.LightGreen);
                });

                window.turnLaserOn();

                // Set new height using the two laser points
                double heightDiff = window.settings.refPointZ1 - newReferencePointZ1;
                heightDiff += window.settings.refPointZ2 - newReferencePointZ2;
                // The height changes by the mean Z gap of the two points. Example: known Z 10.0
                // and 10.2, shot Z 8.5 and 8.7 give (1.5 + 1.5) / 2 = 1.5, which is added to
                // robotHeight.
                heightDiff /= 2.0;
                window.robotHeight += heightDiff;
                window.settings.robotHeight = window.robotHeight;   //setup on height is the default two point setup

                // set new offset & angle using base point and reference distance

                // laserNet angle
                double totalStationX = window.settings.refPointX2 - window.settings.refPointX1;
                double totalStationY = window.settings.refPointY2 - window.settings.refPointY1;
                // Uses the same 90 - Atan2 bearing as getNorthPoint2Thread, once for the known
                // pair and once for the shot pair.
                double totalStationAngle = 90 - ((Math.Atan2(totalStationY, totalStationX)) * 180 / Math.PI);

                // laser angle of net 
                double laserTranslationX = newReferencePointX2 - newReferencePointX1;
                double laserTranslationY = newReferencePointY2 - newReferencePointY1;
                double laserAngle = 90 - ((Math.Atan2(laserTranslationY, laserTranslationX)) * 180 / Math.PI);

                // find angle
                double laserNetAngle = laserAngle - totalStationAngle;
                // The difference is the rotation that turns shot directions onto known ones,
                // wrapped from (-360, 360) into [0, 360). Example: known vector (0,10) has bearing
                // 0 and shot vector (10,0) has bearing 90, so the angle is 90, and rotating (10,0)
                // by 90° gives (0,10).
                if (laserNetAngle < 0) laserNetAngle += 360;
                window.setTotalStationAngle(laserNetAngle);

                // Calculate new offsetX, offsetY
                double localAngleRadians = laserNetAngle * Math.PI / 180;
                double localCos = Math.Cos(localAngleRadians);
                double localSin = Math.Sin(localAngleRadians);

                // The offset puts the rotated shot of reference 1 exactly on its known position;
                // reference 2 lands on its known point only as far as the two pair lengths agree,
                // since rotation keeps lengths.
                double localRotPoint1X = newReferencePointX1 * localCos - newReferencePointY1 * localSin;
                double localRotPoint1Y = newReferencePointX1 * localSin + newReferencePointY1 * localCos;

                double offX = window.settings.refPointX1 - localRotPoint1X;
                double offY = window.settings.refPointY1 - localRotPoint1Y;

                window.settings.offsetX = offX;
                window.settings.offsetY = offY;

                Dispatcher.Invoke(() =>
                {
                    offsetLabel.Content = "Current offset : " + window.settings.offsetX.ToString("000.000") + "m," + window.settings.offsetY.ToString("000.000") + "m";
                    heightInputTextBox.Text = window.robotHeight.ToString("0.000");
                });
                Thread.Sleep(250);
                window.turnLaserOn();
            }
        }
        private void turnToZeroButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.sweepTimer.Stop();
            string command = "@SMOTR,\r\n";
            window.robotSerialPort.WriteLine(command);
            Thread.Sleep(250);
            command = "@LLPON,0,1,\r\n";
            window.robotSerialPort.WriteLine(command);
            command = "@RSPOS,0,1,0.25,1,0.0,\r\n";
            window.robotSerialPort.WriteLine(command);
        }
        /// <summary>
        /// Copies the typed IDs into settings, then fills reference points 1 and 2 from matching
        /// beacons, moving Z up by prismOffsetUp for an up-oriented beacon and down otherwise (z
        /// 1.2 with offset 0.1 gives 1.3 or 1.1). It succeeds only when exactly two matches are
        /// counted: a missing ID fails, and a beacon ID listed twice fails. The same ID typed in
        /// both boxes succeeds with one beacon because both branches fire.
        /// </summary>
        private bool useOtherRefs()
        {
            int.TryParse(refEdit1.Text, out int refID1);
            int.TryParse(refEdit2.Text, out int refID2);
            window.settings.refID1 = refID1;
            window.settings.refID2 = refID2;

            int matches = 0;
            foreach (beacon b in window.beacons)
            { 
                if (b.beaconID == refID1)
                {
                    window.settings.refPointX1 = b.x;
                    window.settings.refPointY1 = b.y;
                    double zHeight = b.z;
                    if (b.upOrientation) zHeight += window.prismOffsetUp;
                    if (!b.upOrientation) zHeight -= window.prismOffsetUp;
                    window.settings.refPointZ1 = zHeight;
                    matches++; 
                }
                if (b.beaconID == refID2)
                {
                    window.settings.refPointX2 = b.x;
                    window.settings.refPointY2 = b.y;
                    double zHeight = b.z;
                    if (b.upOrientation) zHeight += window.prismOffsetUp;
                    if (!b.upOrientation) zHeight -= window.prismOffsetUp;
                    window.settings.refPointZ2 = zHeight;
                    matches++; 
                }
            }
            if (matches != 2)
            {
                System.Windows.MessageBox.Show("BeaconID not recognised");
                return false;
            }
            else return true;
        }

        private void pointAtOriginButton_Click(object sender, RoutedEventArgs e)
        {
            window.pointAtBeacon(-1);   // -1 in pointAtBeacon is the origin
        }
    }
}
