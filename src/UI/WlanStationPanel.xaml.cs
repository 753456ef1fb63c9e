/*
 * Drives a device's Wi-Fi station mode from a WPF panel by sending SCPI text commands through the
 * main window and showing the replies in controls and the log. Scan and connect run on Task.Run
 * workers, so their control updates go through Dispatcher.Invoke helpers; the other handlers send
 * their commands on the UI thread. Most commands follow one pattern: SendSCPI, log the command,
 * log ret_val and stop when the result is zero or less, otherwise RecvSCPI and log the reply.
 * Multi-line replies mark line breaks with character 26, which is turned into '\n' before parsing.
 * Connecting sets the running module to STA_ON, disconnecting sets it to None, and a
 * DispatcherTimer animates the main window's progress bar while a connection attempt runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading;

namespace WSTClient.UI
{
    /// <summary>
    /// WlanStationPanel.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class WlanStationPanel : UserControl
    {
        /// <summary>
        /// Cast from Application.Current.MainWindow in the constructor, so it throws
        /// InvalidCastException if the application's main window is another type; all SCPI traffic,
        /// logging and progress updates go through it.
        /// </summary>
        private MainWindow mainWindow;


        /// <summary>
        /// Given a 500 ms interval and its Tick handler in UserControl_Loaded; ConnectToApProc
        /// starts it and stops it on both of its exit paths.
        /// </summary>
        private DispatcherTimer blink_timer = new DispatcherTimer();

        /// <summary>
        /// Progress position; timer_Tick adds 10 per tick and wraps at blink_end, so a full sweep
        /// of 1000 takes 100 ticks, about 50 seconds.
        /// </summary>
        private int blink_count;
        private int blink_end = 1000;

        public WlanStationPanel()
        {
            InitializeComponent();
            this.mainWindow = (WSTClient.UI.MainWindow)(Application.Current.MainWindow);
        }

        private void DisplayLog(string log)
        {
            mainWindow.DisplayLog(log, true);
        }
        private void Notice(string msg)
        {
            mainWindow.Notice(msg);
        }

        /// <summary>
        /// Dispatcher.Invoke runs the setter synchronously on the UI thread and blocks the caller
        /// until it has run, which lets worker threads call this; on the UI thread the setter runs
        /// inline.
        /// </summary>
        public void SetText(TextBox textbox, string text)
        {

            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate ()
            {
                textbox.Text = text;
            }));
        }

        public void SetText(Label label, string text)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate ()
            {
                label.Content = text;
            }));
        }

        public void EnableButton(Button btn, bool bEnabled)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate ()
            {
                btn.IsEnabled = bEnabled;
            }));

        }

        /// <summary>
        /// Returns the Num of the last item whose SSID matches, or -1 when none does. Num is
        /// 1-based as AddApListItem assigns it, so the result is not a position in Items; callers
        /// only test it against zero.
        /// </summary>
        private int FindApListItem(string ssid)
        {
            int index = -1;
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate ()
            {
                foreach (APItem item in ApListView.Items)
                {
                    if (item.SSID == ssid)
                    {
                        index = item.Num;
                    }
                }
            }));
            return index;
        }

        /// <summary>
        /// Items whose SSID is already listed are dropped, which keeps SSIDs unique in the list.
        /// The new item gets Num one above the current count; with two items listed it becomes 3.
        /// The nested Invoke inside FindApListItem runs inline because this code is already on the
        /// UI thread.
        /// </summary>
        private void AddApListItem(APItem item)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate ()
            {
                if (FindApListItem(item.SSID) < 0)
                {
                    item.Num = ApListView.Items.Count + 1;
                    ApListView.Items.Add(item);

                }
            }));
        }

        /// <summary>
        /// Reads the count on the UI thread so a worker thread can call it.
        /// </summary>
        private int GetListItemCount()
        {
            int count = 0;
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate ()
            {
                count = ApListView.Items.Count;
            }));
            return count;
        }
        public void ClearApListItem()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate ()
            {
                ApListView.Items.Clear();
            }));
        }

        /// <summary>
        /// Clears the text fields in one dispatcher call, then restores the idle button state:
        /// connect, scan and TX power enabled, disconnect disabled. The ping button is left as it
        /// is.
        /// </summary>
        public void ClearPage()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate ()
            {
                txtStaPasswd.Text = string.Empty;

                txtStaPingAddr.Text = string.Empty;
                txtStaPingResult.Text = string.Empty;

                lblStaAPFreq.Content = string.Empty;
                lblStaAPRssi.Content = string.Empty;
                lblStaAPBitRate.Content = string.Empty;
                lblStaAPChan.Content = string.Empty;
            }));
            SetText(lblStationStatus, string.Empty);

            ClearApListItem();
            EnableButton(BtnConnectToAP, true);
            EnableButton(BtnDisconnectFromAP, false);
            EnableButton(BtnScan, true);
            EnableButton(btnSetTxPower, true);
        }
        /// <summary>
        /// The handler is removed before it is added, so Loaded firing more than once still leaves
        /// a single subscription and one progress step per tick. The progress bar starts at 0 of
        /// 1000.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            blink_count = 0;
            blink_timer.Interval = TimeSpan.FromMilliseconds(500);
            blink_timer.Tick -= new EventHandler(timer_Tick);
            blink_timer.Tick += new EventHandler(timer_Tick);
            mainWindow.SetProgress(0, blink_end, false);
        }

        private void BtnScan_Click(object sender, RoutedEventArgs e)
        {
            // The main window decides whether a scan may start now; when it refuses, nothing is
            // cleared or sent.
            if(!mainWindow.CheckCurrentRunningModule())
            {
                return;
            }
            // Cleared on the UI thread before the worker starts, so the list is rebuilt from this
            // scan's reply only.
            ClearApListItem();
            Task.Run(() =>
            {
                ScanProc();
            });
        }

        /// <summary>
        /// Runs on a worker thread and disables every action button until the reply has been
        /// parsed.
        /// </summary>
        void ScanProc()
        {
            EnableButton(BtnScan, false);
            EnableButton(BtnConnectToAP, false);
            EnableButton(BtnDisconnectFromAP, false);
            EnableButton(btnSetTxPower, false);
            EnableButton(btnStaPingTest, false);

            string ret_val = "";
            string scpi = "INIT:WLAN:SCAN ON";
            var result = mainWindow.SendSCPI(scpi, ref ret_val);

            DisplayLog(scpi);
            // When the scan command cannot be sent the method returns early, and the buttons
            // disabled above are enabled again.
            if(result <= 0)
            {
                DisplayLog(ret_val);
                EnableButton(BtnScan, true);
                EnableButton(BtnConnectToAP, true);
                EnableButton(btnSetTxPower, true);
                EnableButton(btnStaPingTest, true);
                return;
            }

            var resp = mainWindow.RecvSCPI(ref ret_val, 10);

            // Character 26 separates reply lines; once it becomes '\n', the split below yields one
            // entry per line.
            char separator = (char)26;
            resp = resp.Replace(separator, '\n');

            DisplayLog(resp);
            string[] lines = resp.Split('\n');
            // Each access-point block uses three lines, so lines.Length / 3 slots are enough; with
            // 9 lines there are 3 slots, indexed by count.
            string[] address = new string[lines.Length / 3];
            string[] freq = new string[lines.Length / 3];
            string[] channel = new string[lines.Length / 3];
            int count = 0;

            for (int i = 0; i < lines.Length; i++)
            {
                int index = 0;
                // Only a "Cell" line with two lines after it starts a block; they are read by offset
                // as the frequency and SSID lines, and the outer loop still visits them but skips
                // them because they do not contain "Cell".
                if (lines[i].IndexOf("Cell") > 0 && i + 2 < lines.Length)
                {
                    //address
                    if ((index = lines[i].IndexOf("Address:")) >= 0)
                    {
                        // index + 9 skips "Address:" (8 characters) and the space after it, so
                        // "Cell 01 - Address: AA:BB" yields "AA:BB".
                        address[count] = lines[i].Substring(index + 9);
                    }
                    //frequency
                    if ((lines[i + 1].IndexOf("Frequency:") >= 0))
                    {
                        // Only data[1] is kept, the text between the first and second colon.
                        // "Frequency:2.412 GHz (Channel 1)" gives freq "2.412 GHz " and channel
                        // "Channel 1".
                        string[] data = lines[i + 1].Split(':');
                        if (data[1].IndexOf("(Channel") > 0)
                        {
                            freq[count] = data[1].Split('(')[0];
                            channel[count] = data[1].Split('(')[1].Replace(")", "");
                        }
                        else
                            freq[count] = data[1];
                    }

                    //SSID
                    if (lines[i + 2].Contains("SSID:"))
                    {
                        // Takes the text after the first colon and strips quotes, so ESSID:"Lab"
                        // becomes Lab; a block with an empty SSID is not listed.
                        string ssid = lines[i + 2].Split(':')[1].Replace("\"", "");
                        if (ssid != "")
                        {
                            APItem ap = new APItem();
                            ap.Addr = address[count];
                            ap.Frequency = freq[count];
                            ap.Channel = channel[count];
                            ap.SSID = ssid;
                            AddApListItem(ap);
                        }
                    }
                    // Advances once per Cell block, even when no item was added, so the slot index
                    // stays in step with the blocks.
                    count++;
                }
                // A 10 ms pause per reply line; a 60-line reply adds about 0.6 s before the
                // buttons come back.
                Thread.Sleep(10);
            }
            EnableButton(BtnScan, true);
            EnableButton(BtnConnectToAP, true);
            EnableButton(btnSetTxPower, true);
            EnableButton(btnStaPingTest, true);

        }
        private void BtnConnectToAP_Click(object sender, RoutedEventArgs e)
        {
            // Restarts the progress animation from zero; ConnectToApProc resets it again on its
            // worker thread.
            blink_count = 0;
            ConnectToAp();
        }


        /// <summary>
        /// Shows the current position and then advances it: 0, 10, …, 990, then back to 0.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            mainWindow.SetProgress(blink_count, blink_end, false);
            blink_count+=10;
            if (blink_count >= blink_end)
                blink_count = 0;

        }

        private void menuConnectAP_Click(object sender, RoutedEventArgs e)
        {
            // Connects to the selected item the same way as the button handler.
            ConnectToAp();
        }

        /// <summary>
        /// Runs on the UI thread, so the panel waits while RecvSCPI reads the reply. An empty box
        /// sends nothing; otherwise the text is appended to the command as typed.
        /// </summary>
        private void btnSetTxPower_Click(object sender, RoutedEventArgs e)
        {
            string ret_val = "";
            string scpi;
            string response;
            int result;

            if (txtStaTxPower.Text == "")
                return;

            scpi = "CONF:WLAN:TXP " + txtStaTxPower.Text;
            result = mainWindow.SendSCPI(scpi, ref ret_val);
            DisplayLog(scpi);

            if (result <= 0)
            {
                DisplayLog(ret_val);
                return;
            }
            response = mainWindow.RecvSCPI(ref ret_val, 10);
            DisplayLog(response);
        }


        /// <summary>
        /// The selection and text boxes are read here on the UI thread and handed to the worker as
        /// values, because the worker must not touch controls directly. Nothing happens when no row
        /// is selected.
        /// </summary>
        void ConnectToAp()
        {
            int index = ApListView.SelectedIndex;
            if (index < 0)
                return;


            APItem item = (APItem)ApListView.Items.GetItemAt(index);

            string pw = txtStaPasswd.Text;
            string txpower = txtStaTxPower.Text;

            // Frequency and channel come from the scanned item and are shown before the connection
            // is attempted.
            SetText(lblStaAPFreq, item.Frequency);
            SetText(lblStaAPChan, item.Channel);

            Task.Run(() =>
            {
                ConnectToApProc(item.SSID, pw, txpower);
            });

        }

        /// <summary>
        /// Sends SET:DEV:ATT 0, the password if one was given, the SSID, and then INIT:WLAN:CONN.
        /// Only a failed send of the first command ends the method early; later failed sends are
        /// logged and the sequence goes on.
        /// </summary>
        void ConnectToApProc(string ssid, string pw, string txpower)
        {
            EnableButton(BtnConnectToAP, false);
            EnableButton(BtnDisconnectFromAP, false);
            EnableButton(btnSetTxPower, false);
            EnableButton(btnStaPingTest, false);
            EnableButton(BtnScan, false);
            blink_count = 0;
            blink_timer.Start();

            string scpi;
            var resp = "";
            var ret_val = "";


            scpi = "SET:DEV:ATT 0";

            int result = mainWindow.SendSCPI(scpi, ref ret_val);
            DisplayLog(scpi);

            if (result <= 0)
            {
                DisplayLog(ret_val);
                EnableButton(BtnConnectToAP, true);
                EnableButton(btnSetTxPower, true);
                EnableButton(btnStaPingTest, true);
                EnableButton(BtnScan, true);
                blink_timer.Stop();
                return;
            }
            resp = mainWindow.RecvSCPI(ref ret_val, 10);
            DisplayLog(resp);

            // An empty password box skips the password command entirely.
            if (pw != "")
            {
                scpi = "CONF:WLAN:PW " + pw;
                mainWindow.SendSCPI(scpi, ref ret_val);
                DisplayLog(scpi);
                resp = mainWindow.RecvSCPI(ref ret_val, 10);
                DisplayLog(resp);
            }


            scpi = "CONF:WLAN:SSID " + ssid;
            mainWindow.SendSCPI(scpi, ref ret_val);
            DisplayLog(scpi);
            resp = mainWindow.RecvSCPI(ref ret_val, 10);
            DisplayLog(resp);

            scpi = "INIT:WLAN:CONN " + ssid;

            result = mainWindow.SendSCPI(scpi, ref ret_val);
            DisplayLog(scpi);
            if (result <= 0)
            {
                DisplayLog(ret_val);
            }

            resp = mainWindow.RecvSCPI(ref ret_val, 10);
            DisplayLog(resp);

            // The attempt counts as successful when "OK" appears anywhere in the connect reply.
            if (resp.IndexOf("OK") >= 0)
            {
                mainWindow.SetCurrentRunningModule(WST100A_MODULE.STA_ON);

                int index = -1;
                string my_ip = resp.Substring(resp.IndexOf("ip")).Replace("\n", "");

                //link status
                for (int i = 0; i < 5; i++)
                {
                    ret_val = "";
                    scpi = "READ:WLAN:STAT?";

                    result = mainWindow.SendSCPI(scpi, ref ret_val);
                    DisplayLog(scpi);
                    if (result <= 0)
                    {
                        DisplayLog(ret_val);
                    }

                    resp = mainWindow.RecvSCPI(ref ret_val, 10);
                    DisplayLog(resp);

                    if ((index = resp.IndexOf("OK")) >= 0)
                        break;

                    Thread.Sleep(500);
                }

                if (index > 0)
                {
                    string str = resp.Substring(index + 3).Split(' ')[2];
                }


                // The link reply is split into lines, and "signal:" (7 characters) and "tx
                // bitrate:" (11 characters) are cut off, so "signal: -45 dBm" shows " -45 dBm".
                scpi = "READ:WLAN:LINK?";
                mainWindow.SendSCPI(scpi, ref ret_val);
                DisplayLog(scpi);

                resp = mainWindow.RecvSCPI(ref ret_val, 10);
                
                char separator = (char)26;
                resp = resp.Replace(separator, '\n');

                DisplayLog(resp);
                var parse = resp.Split('\n');
                foreach (var line in parse)
                {
                    if ((index = line.IndexOf("signal:")) >= 0)
                    {
                        SetText(lblStaAPRssi, line.Substring(index + 7));
                    }
                    if ((index = line.IndexOf("tx bitrate:")) >= 0)
                    {
                        SetText(lblStaAPBitRate, line.Substring(index + 11));
                    }
                }
                


                SetText(lblStationStatus, ssid + " Connection successful.  ( my " + my_ip + " )");
                // After a successful connect only disconnect stays available among the connection
                // buttons.
                EnableButton(BtnConnectToAP, false);
                EnableButton(BtnDisconnectFromAP, true);
            }
            else
            {
                EnableButton(BtnConnectToAP, true);
                EnableButton(BtnDisconnectFromAP, false);
            }


            // These buttons come back whatever the outcome; the progress bar is then filled to
            // 1000 of 1000.
            EnableButton(btnSetTxPower, true);
            EnableButton(btnStaPingTest, true);
            EnableButton(BtnScan, true);

            blink_timer.Stop();
            mainWindow.SetProgress(blink_end, blink_end, false);

        }

        private void BtnDisconnectFromAP_Click(object sender, RoutedEventArgs e)
        {
            DisconnectFromAP();
        }

        /// <summary>
        /// Runs synchronously on the caller's thread. The running module and the link fields are
        /// cleared even when the disconnect command could not be sent.
        /// </summary>
        public void DisconnectFromAP()
        {
            string ret_val = "";
            string response;
            string scpi;
            scpi = "INIT:WLAN:DISC";

            var result = mainWindow.SendSCPI(scpi, ref ret_val);
            DisplayLog(scpi);
            if (result <= 0)
            {
                DisplayLog(ret_val);
            }
            response = mainWindow.RecvSCPI(ref ret_val, 10);
            DisplayLog(response);

            mainWindow.SetCurrentRunningModule(WST100A_MODULE.None);
            ClearStationLinkInfo();

            EnableButton(BtnConnectToAP, true);
            EnableButton(BtnDisconnectFromAP, false);
        }

        /// <summary>
        /// Sends the count, timeout and TTL settings and then the ping, each as typed. The first
        /// send that fails stops the sequence, so later commands, including the ping, are not sent.
        /// </summary>
        private void BtnStaPingTest_Click(object sender, RoutedEventArgs e)
        {
            string ret_val = "";
            string scpi;
            string ping_addr = txtStaPingAddr.Text;
            string count = txtStaPingCount.Text;
            string timeout = txtStaPingTimeout.Text;
            string ttl = txtStaPingTTL.Text;


            int result;
            string response;

            // Only the address is required; empty count, timeout or TTL values are still sent.
            if (txtStaPingAddr.Text == "")
                return;

            txtStaPingResult.Text = string.Empty;

            scpi = "CONF:WLAN:PCNT " + count;
            result = mainWindow.SendSCPI(scpi, ref ret_val);
            DisplayLog(scpi);

            if (result <= 0)
            {
                DisplayLog(ret_val);
                return;
            }
            response = mainWindow.RecvSCPI(ref ret_val, 10);
            DisplayLog(response);

            scpi = "CONF:WLAN:PWAIT " + timeout;
            result = mainWindow.SendSCPI(scpi, ref ret_val);
            DisplayLog(scpi);

            if (result <= 0)
            {
                DisplayLog(ret_val);
                return;
            }
            response = mainWindow.RecvSCPI(ref ret_val, 10);
            DisplayLog(response);

            scpi = "CONF:WLAN:PTTL " + ttl;
            result = mainWindow.SendSCPI(scpi, ref ret_val);
            DisplayLog(scpi);

            if (result <= 0)
            {
                DisplayLog(ret_val);
                return;
            }
            response = mainWindow.RecvSCPI(ref ret_val, 10);
            DisplayLog(response);

            scpi = "INIT:WLAN:PING " + ping_addr;
            result = mainWindow.SendSCPI(scpi, ref ret_val);
            DisplayLog(scpi);

            if (result <= 0)
            {
                DisplayLog(ret_val);
                return;
            }
            response = mainWindow.RecvSCPI(ref ret_val, 10);

            char separator = (char)26;
            response = response.Replace(separator, '\n');

            DisplayLog(response);
            int index = -1;
            // index + 3 skips "OK" and the one character after it, so "OK\n3 packets" shows "3
            // packets".
            if ((index = response.IndexOf("OK")) >= 0)
                txtStaPingResult.Text = response.Substring(index + 3);

        }

        /// <summary>
        /// Sets controls directly, so it must be called on the UI thread.
        /// </summary>
        private void ClearStationTab()
        {
            txtStaTxPower.Text = string.Empty;
            txtStaPasswd.Text = string.Empty;
            txtStaPingResult.Text = string.Empty;

            ClearStationLinkInfo();
        }

        /// <summary>
        /// Wrapped in Invoke because DisconnectFromAP may run off the UI thread.
        /// </summary>
        private void ClearStationLinkInfo()
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate ()
            {
                lblStaAPIP.Content = string.Empty;
                lblStaAPFreq.Content = string.Empty;
                lblStaAPBitRate.Content = string.Empty;
                lblStaAPRssi.Content = string.Empty;
                lblStaAPProtocol.Content = string.Empty;
                lblStaAPChan.Content = string.Empty;

                txtStaPingAddr.Text = string.Empty;
                txtStaPingResult.Text = string.Empty;
                lblStationStatus.Content = string.Empty;
            }));
        }

        /// <summary>
        /// Rejects the input when the last character of the composed text is not a digit, which
        /// keeps typed TX power values numeric.
        /// </summary>
        private void txtStaTxPower_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!Char.IsDigit(e.Text, e.Text.Length - 1))
                e.Handled = true;
        }

    }
}
