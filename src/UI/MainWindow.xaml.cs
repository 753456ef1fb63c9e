/*
 * Connects to the instrument through SCPIClient using the IP and port typed in the window, and
 * gives the station panel shared helpers: log and progress-bar updates run on the UI thread via
 * the Dispatcher, plain pass-through SCPI send and receive, and a one-slot running-module flag.
 * CheckCurrentRunningModule refuses, with a message box, while the flag is anything but None, and
 * SetCurrentRunningModule sets or clears it. Disconnecting while STA_ON is set calls the panel's
 * DisconnectFromAP before the link is closed.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace WSTClient.UI
{
    public enum WST100A_MODULE
    {
        None,
        STA_ON
    }

    /// <summary>
    /// Holds the SCPI link to the instrument and the log and progress bar that the station panel uses.
    /// </summary>
    public partial class MainWindow : Window
    {
        private Config config = new Config();
        private SCPIClient scpiClient = new SCPIClient();
        /// <summary>
        /// Only None counts as idle; it changes only through SetCurrentRunningModule.
        /// </summary>
        private WST100A_MODULE currentModule = WST100A_MODULE.None;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            int port;
            // A non-numeric port stops here, before config is changed or a connection is tried.
            if (!int.TryParse(txtPort.Text, out port))
            {
                Notice("The port must be a number.");
                return;
            }
            config.WSTPort = port;

            string ret_val = "";
            // Connect closes any existing link first, so pressing Connect again replaces the old
            // connection.
            if (!scpiClient.Connect(txtIP.Text, config.WSTPort, ref ret_val))
            {
                Notice("Connection failed: " + ret_val);
                return;
            }
            DisplayLog("Connected to " + txtIP.Text + ":" + config.WSTPort, true);
            stationPanel.ClearPage();
        }

        private void BtnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            // Runs before scpiClient.Close, while the link is still open.
            if (currentModule == WST100A_MODULE.STA_ON)
                stationPanel.DisconnectFromAP();

            scpiClient.Close();
            stationPanel.ClearPage();
            DisplayLog("Disconnected", true);
        }

        public void DisplayLog(string log, bool bNewLine)
        {
            // Dispatcher.Invoke runs the delegate on the window's UI thread and blocks the caller
            // until it finishes, so this can be called from worker threads.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate ()
            {
                txtLog.AppendText(bNewLine ? log + Environment.NewLine : log);
                txtLog.ScrollToEnd();
            }));
        }

        public void Notice(string msg)
        {
            MessageBox.Show(msg);
        }

        public void SetProgress(int value, int maximum, bool bIndeterminate)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate ()
            {
                progressBar.Maximum = maximum;
                progressBar.Value = value;
                progressBar.IsIndeterminate = bIndeterminate;
            }));
        }

        public bool CheckCurrentRunningModule()
        {
            if (currentModule != WST100A_MODULE.None)
            {
                Notice(currentModule + " is running.");
                return false;
            }
            return true;
        }

        public void SetCurrentRunningModule(WST100A_MODULE module)
        {
            currentModule = module;
        }

        /// <summary>
        /// Returns the bytes written including the added '\n', 0 when not connected and -1 on a
        /// write error, with ret_val set in both failure cases.
        /// </summary>
        public int SendSCPI(string scpi, ref string ret_val)
        {
            return scpiClient.Send(scpi, ref ret_val);
        }

        /// <summary>
        /// Blocks the calling thread for up to timeout seconds; on timeout or a closed link it
        /// returns what arrived so far and sets ret_val.
        /// </summary>
        public string RecvSCPI(ref string ret_val, int timeout)
        {
            return scpiClient.Recv(ref ret_val, timeout);
        }
    }
}
