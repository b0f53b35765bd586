using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace VIPSsurvey
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public Settings settings = new Settings();
        public string settingsFilename = "default.json";
        public bool success;

        // Instrument link. Commands are "@XXXXX,fields,\r\n" lines; the instrument reports each
        // position as a line "@RPXYZ,x,y,z," in metres on its own axes.
        public SerialPort robotSerialPort = new SerialPort { NewLine = "\r\n" };
        public string trackMsg = "@TRKON,\r\n";
        public bool ln150 = true;
        public bool GT505;
        public ManualResetEvent mre = new ManualResetEvent(false);
        public List<byte> robotBuffer = new List<byte>();
        public bool waitingForLock;

        public double robotOrigX, robotOrigY, robotOrigZ;
        public double robotTranslatedX, robotTranslatedY, robotTranslatedZ;
        public double robotHeight;
        // Height of the prism above an up-facing beacon's surveyed point (below a down-facing one).
        public double prismOffsetUp = 0.0;
        public List<beacon> beacons = new List<beacon>();

        // Shared with UserInput and checkSurvey.
        public static DispatcherTimer sweepTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        public static bool cancelCheckSurvey;

        public MainWindow()
        {
            InitializeComponent();
            // The setup dialog saves to default.json, so a start picks up the last setup.
            try { if (File.Exists(settingsFilename)) settings = Settings.Load(settingsFilename); }
            catch (Exception ex) { MessageBox.Show(settingsFilename + " not read: " + ex.Message); }
            robotHeight = settings.robotHeight;

            portComboBox.ItemsSource = SerialPort.GetPortNames();
            portComboBox.SelectedIndex = 0;
            robotSerialPort.DataReceived += robotSerialPort_DataReceived;
            sweepTimer.Tick += sweepTimer_Tick;
        }

        private void connectButton_Click(object sender, RoutedEventArgs e)
        {
            ln150 = modelComboBox.SelectedIndex == 0;
            GT505 = !ln150;
            try
            {
                if (robotSerialPort.IsOpen) robotSerialPort.Close();
                robotSerialPort.PortName = (string)portComboBox.SelectedItem;
                robotSerialPort.Open();
                statusLabel.Content = "Connected on " + robotSerialPort.PortName;
            }
            catch (Exception ex) { statusLabel.Content = "Port not opened: " + ex.Message; }
        }

        private void robotSerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] data = new byte[robotSerialPort.BytesToRead];
            int n = robotSerialPort.Read(data, 0, data.Length);
            lock (robotBuffer) robotBuffer.AddRange(data[..n]);
            processRobotSerialGT();
        }

        /// <summary>
        /// Takes each complete line out of robotBuffer and reads the position lines. The GT-505's
        /// messages and the LN-150's tracking replies have the same form, so both come here.
        /// </summary>
        public void processRobotSerialGT()
        {
            lock (robotBuffer)
            {
                int end;
                while ((end = robotBuffer.IndexOf((byte)'\n')) >= 0)
                {
                    string[] f = Encoding.ASCII.GetString(robotBuffer.GetRange(0, end).ToArray()).Trim().Split(',');
                    robotBuffer.RemoveRange(0, end + 1);
                    double x = 0, y = 0, z = 0;
                    if (f.Length < 4 || f[0] != "@RPXYZ"
                        || !double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        || !double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                        || !double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) continue;

                    robotOrigX = x;
                    robotOrigY = y;
                    robotOrigZ = z;
                    // Same rotation and offset as the setup dialog works out.
                    double a = settings.totalStationAngle * Math.PI / 180;
                    robotTranslatedX = x * Math.Cos(a) - y * Math.Sin(a) + settings.offsetX;
                    robotTranslatedY = x * Math.Sin(a) + y * Math.Cos(a) + settings.offsetY;
                    robotTranslatedZ = z + robotHeight;

                    // A reported position means the instrument has locked on the prism.
                    if (waitingForLock)
                    {
                        waitingForLock = false;
                        mre.Set();
                    }
                }
            }
        }

        void send(string command)
        {
            if (robotSerialPort.IsOpen) robotSerialPort.WriteLine(command);
        }
        public void turnLaserOn() { send("@LLPON,0,1,\r\n"); }
        public void turnLaserOff() { send("@LLPOF,\r\n"); }
        public void turnOnTracking() { send(trackMsg); }
        // Stopping the motor ends tracking, as the Lock button does before it starts tracking.
        public void turnOffTracking() { send("@SMOTR,\r\n"); }
        public void turnOnMessages() { send("@MSGON,\r\n"); }
        public void setTotalStationAngle(double angle) { settings.totalStationAngle = angle; }

        /// <summary>
        /// Turns the instrument towards beacon i, or the origin for -1. @RSPOS fields as the setup
        /// dialog sends them: horizontal angle, 1, speed, 1 = absolute (0 = a step), vertical angle.
        /// </summary>
        public void pointAtBeacon(int i)
        {
            double x = 0, y = 0, z = 0;
            if (i >= 0)
            {
                beacon b = beacons[i];
                x = b.x;
                y = b.y;
                z = prismHeight(b);
            }
            // Back into instrument axes: undo the offset, the rotation and the height.
            double a = settings.totalStationAngle * Math.PI / 180;
            double dx = x - settings.offsetX, dy = y - settings.offsetY;
            double ix = dx * Math.Cos(a) + dy * Math.Sin(a);
            double iy = -dx * Math.Sin(a) + dy * Math.Cos(a);
            double iz = z - robotHeight;
            // Horizontal angle clockwise from the instrument's zero (its +Y), vertical above level.
            double h = Math.Atan2(ix, iy) * 180 / Math.PI;
            if (h < 0) h += 360;
            double v = Math.Atan2(iz, Math.Sqrt(ix * ix + iy * iy)) * 180 / Math.PI;
            send(string.Format(CultureInfo.InvariantCulture, "@RSPOS,{0:0.0000},1,0.25,1,{1:0.0000},\r\n", h, v));
        }

        double prismHeight(beacon b) { return b.upOrientation ? b.z + prismOffsetUp : b.z - prismOffsetUp; }

        private void sweepTimer_Tick(object sender, EventArgs e)
        {
            // Each tick steps the level laser 2 degrees on.
            send("@RSPOS,2.0,1,0.25,0,0.0,\r\n");
        }

        private void setupButton_Click(object sender, RoutedEventArgs e)
        {
            success = false;
            new UserInput(this) { Owner = this }.ShowDialog();
            statusLabel.Content = success ? "Setup saved" : "Setup cancelled";
        }

        private void settingsButton_Click(object sender, RoutedEventArgs e)
        {
            new configureSettings(this) { Owner = this }.ShowDialog();
        }

        private void loadBeaconsButton_Click(object sender, RoutedEventArgs e)
        {
            // A site file saved by the positioning library: SystemConfiguration.Beacons.
            OpenFileDialog dialog = new OpenFileDialog { Filter = "Site files (*.json)|*.json|All files (*.*)|*.*" };
            if (dialog.ShowDialog() != true) return;
            try
            {
                List<beacon> list = new List<beacon>();
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(dialog.FileName)))
                    foreach (JsonElement b in doc.RootElement.GetProperty("SystemConfiguration").GetProperty("Beacons").EnumerateArray())
                        list.Add(new beacon
                        {
                            beaconID = (int)b.GetProperty("Identifier").GetUInt32(),
                            x = b.GetProperty("XMetres").GetDouble(),
                            y = b.GetProperty("YMetres").GetDouble(),
                            z = b.GetProperty("UpMetres").GetDouble(),
                            // The library reads a beacon without UpOrientation as up-oriented.
                            upOrientation = !b.TryGetProperty("UpOrientation", out JsonElement up) || up.GetBoolean()
                        });
                beacons = list;
                statusLabel.Content = beacons.Count + " beacons loaded";
            }
            catch (Exception ex) { MessageBox.Show("Site file not read: " + ex.Message); }
        }

        private void checkSurveyButton_Click(object sender, RoutedEventArgs e)
        {
            checkSurvey dialog = new checkSurvey(this) { Owner = this };
            dialog.Show();
            cancelCheckSurvey = false;
            new Thread(() => checkSurveyThread(dialog)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Points at each beacon in turn, waits for the lock and writes measured minus surveyed.
        /// The dialog's Cancel sets cancelCheckSurvey and wakes the wait.
        /// </summary>
        private void checkSurveyThread(checkSurvey dialog)
        {
            for (int i = 0; i < beacons.Count && !cancelCheckSurvey; i++)
            {
                beacon b = beacons[i];
                turnLaserOff();
                Thread.Sleep(250);
                turnOffTracking();
                pointAtBeacon(i);
                // Lets the instrument turn before it looks for the prism.
                Thread.Sleep(2000);
                mre.Reset();
                waitingForLock = true;
                if (ln150) turnOnTracking();
                else turnOnMessages();
                bool locked = mre.WaitOne(TimeSpan.FromSeconds(20));
                waitingForLock = false;
                if (cancelCheckSurvey) break;

                double z = prismHeight(b);
                string line = !locked ? "Beacon " + b.beaconID + " : no lock\n"
                    : string.Format("Beacon {0} : dX {1:0.000}m, dY {2:0.000}m, dZ {3:0.000}m\n", b.beaconID,
                        robotTranslatedX - b.x, robotTranslatedY - b.y, robotTranslatedZ - z);
                dialog.Dispatcher.Invoke(() => dialog.outputTextBox.AppendText(line));
            }
            if (ln150) turnOffTracking();
            dialog.Dispatcher.Invoke(() => dialog.outputTextBox.AppendText(cancelCheckSurvey ? "Cancelled\n" : "Done\n"));
        }
    }

    public class beacon
    {
        public int beaconID;
        public double x, y, z;
        public bool upOrientation;
    }

    /// <summary>
    /// The setup and settings dialogs edit these; saved and loaded as JSON.
    /// </summary>
    public class Settings
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

        public double offsetX, offsetY, totalStationAngle, robotHeight;
        public int refID1, refID2;
        public bool useBeaconsAsReference;
        public double refPointX1, refPointY1, refPointZ1, refPointX2, refPointY2, refPointZ2;
        public int UDPport;
        public bool UDPmaster, useCentimetresForDataPointOutput, rawRangeDiagnosticMode;

        public void Save(string file) { File.WriteAllText(file, JsonSerializer.Serialize(this, options)); }
        public static Settings Load(string file) { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(file), options); }
    }
}
