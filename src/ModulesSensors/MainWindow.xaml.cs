/*
 * A WPF window that lets the user pick a communication channel, open and close it, type raw
 * packets to send, and watch traffic in a log list. Incoming packets arrive through the
 * CmnMain.OnReceivePacket callback. Packets containing the answer type go to DataWork.DataProcess,
 * packets containing "INF" go to DataWork.InfoProcess, and anything else is acknowledged with
 * CmnMain.Processed. SetState keeps the controls consistent with whether a channel is open. The
 * nested DataRequest builds numbered command packets on one shared builder.
 */
using System;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using XUtils.Communs;

namespace ModulesSensors
{
	public partial class MainWindow : Window
    {
        #region private

        private DataWork dataWork = new DataWork();
        /// <summary>
        /// Starts false, so received packets are not logged until the toggle button is clicked
        /// once; hand-typed outgoing packets are logged regardless of this flag.
        /// </summary>
        private bool communLogEnable = false;

        private enum EnState
        {
            None,
            Open
        }

        /// <summary>
        /// PaketToLog uses this only to pick the "&lt;&lt; " or " &gt;&gt;" prefix.
        /// </summary>
        private enum EnCmnDir
        {
            Out = 0,
            In = 1
        }

        public class DataRequest
        {
            /// <summary>
            /// Static, so every DataRequest instance shares this one builder with CRC checking off.
            /// Each method below resets it with PaketOutCreateAdrType before adding fields.
            /// </summary>
            static XUtils.Protocol.Protocol05.PaketInOut paketSend = new XUtils.Protocol.Protocol05.PaketInOut { CheckCRC = false };
            
            /// <summary>
            /// The four request methods differ only in the "C" value they send: 1 here, 0 for data,
            /// 2 for start/stop, and 3 for visibility, which also adds "S".
            /// </summary>
            public void PaketRequestINFO()
            {
                paketSend.PaketOutCreateAdrType(1, XUtils.Protocol.Protocol05.PaketTypes.EnPaketTypeCMD);

                paketSend.PaketOutAddNameInt("C", new[] { 1 });

                string sPaket = paketSend.PaketOutSend();

                CmnMain.Send(sPaket);
             }         
            
            
            public void PaketRequestData()
            {
                paketSend.PaketOutCreateAdrType(1, XUtils.Protocol.Protocol05.PaketTypes.EnPaketTypeCMD);

                paketSend.PaketOutAddNameInt("C", new[] { 0 });

                string sPaket = paketSend.PaketOutSend();

                CmnMain.Send(sPaket);

            }

            public void PaketRequestStartStop()
            {
                paketSend.PaketOutCreateAdrType(1, XUtils.Protocol.Protocol05.PaketTypes.EnPaketTypeCMD);

                paketSend.PaketOutAddNameInt("C", new[] { 2 });

                string sPaket = paketSend.PaketOutSend();

                CmnMain.Send(sPaket);
            }

            public void PaketRequestVisibility(int cisloSensoru)
            {
                paketSend.PaketOutCreateAdrType(1, XUtils.Protocol.Protocol05.PaketTypes.EnPaketTypeCMD);

                paketSend.PaketOutAddNameInt("C", new[] { 3 });
                paketSend.PaketOutAddNameInt("S", new[] { cisloSensoru }); // Index of sensor, which was selected for visibility in the EDC (0 = no visibility on EDC)

                string sPaket = paketSend.PaketOutSend();

                CmnMain.Send(sPaket);
            }
        }

        #endregion private

        #region public

        public MainWindow()
        {
            //needs for dot "." in numbers instead of comma ","
            if (System.Diagnostics.Debugger.IsAttached)
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");


            InitializeComponent();

            // reference to receiving function
            CmnMain.OnReceivePacket = OnReceivePacket;
            // The receive callback is assigned before Init, then the table is set up, and
            // SetState(None) leaves Stop and Send disabled until a channel opens.
            CmnMain.Init();
            dataWork.Init(lvData); // table init - what we want to show in the table 
            
            SetState(EnState.None);
        }


        private void SelectChannelOnDropDownOpened(object sender, EventArgs e)
        {
            // The list is reassigned on every opening, so channels that appear after startup are
            // offered.
            cbSelectChannel.ItemsSource = CmnMain.AllPossibleChannels;
        }

        private void CommunStartOnClick(object sender, RoutedEventArgs e)
        {
            // With nothing selected, the cast yields null, and the outcome is left to
            // CmnMain.Start; the UI switches to Open only when Start returns true.
            if (CmnMain.Start((CmnChannelsBase)cbSelectChannel.SelectedItem))
            {
                SetState(EnState.Open); // state change
                CmnPaketCmd.PaketOutCmdSend(1, 0);
            }
        }

        private void CommunStopOnClick(object sender, RoutedEventArgs e)
        {
            if (CmnMain.Stop())
            {
                SetState(EnState.None); //state change
            }
        }

        private void DataClearOnClick(object sender, RoutedEventArgs e) //clear button for the data table
        {
            dataWork.DataClear();
        }

        private void CommunLogClearOnClick(object sender, RoutedEventArgs e)
        {
            lbCommun.Items.Clear();
        }

        private void CommunSendOnClick(object sender, RoutedEventArgs e)
        {
            // Empty or whitespace-only text is neither sent nor logged.
            if (!string.IsNullOrWhiteSpace(tbCmnSendPaket.Text))
            {
                CmnMain.Send(tbCmnSendPaket.Text);
                PaketToLog(tbCmnSendPaket.Text, EnCmnDir.Out);
            }
        }

        private void OnReceivePacket(string packet)
        {
            if (communLogEnable)
            {
                // The log list is a UI control, so the insert is marshalled through the
                // Dispatcher.
                Dispatcher.Invoke(() => { PaketToLogAsync(packet, EnCmnDir.In); });
            }

            // "ANS" is tested first, so a packet containing both "ANS" and "INF" is handled as
            // data only; packets with neither are ignored, and reception resumes.
            if (packet.Contains(XUtils.Protocol.Protocol05.PaketTypes.EnPaketTypeANS))
            {
                dataWork.DataProcess(packet);
            }
            else if (packet.Contains("INF"))
            {
                dataWork.InfoProcess(packet);
            }
            else
            {
                CmnMain.Processed();
            }
        }

        private void PaketToLogAsync(string packet, EnCmnDir dir)
        {
            Dispatcher.Invoke(() => { PaketToLog(packet, dir); });
        }

        private void PaketToLog(string packet, EnCmnDir dir)
        {
            // Index 0 keeps the newest entry on top. Outgoing entries read "<< text" and incoming
            // ones " >>text".
            lbCommun.Items.Insert(0, ((dir == EnCmnDir.Out) ? "<< " : " >>") + packet);
        }

        private void SetState(EnState state)
        {
            // For example, in None the selector and Start are enabled while Stop and Send are
            // disabled; Open inverts all of these.
            cbSelectChannel.IsEnabled = (state == EnState.None);


            bCommunStart.IsEnabled = (state == EnState.None);
            bCommunStop.IsEnabled = (state == EnState.Open);

            tbCmnSendPaket.IsEnabled = bCmnSendPaket.IsEnabled = (state == EnState.Open);
        }

        private void ButtonOnOffClick(object sender, RoutedEventArgs e)
        {
            // Each click flips logging of received packets on or off.
            communLogEnable = !communLogEnable;
        }

        #endregion public
    }

}
