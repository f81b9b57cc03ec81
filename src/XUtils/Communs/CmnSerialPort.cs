/*
 * Serial transport for CmnMain: it lists port names as channels, opens the chosen port at 115200
 * baud with two stop bits, and sends packets as raw text. Incoming bytes pass through a
 * three-state machine: bytes are dropped until '[', collected up to ']', and then the packet is
 * handed to CmnMain.OnReceivePacket. After that State stays Cptl and every byte is discarded until
 * Processed sets it back to None, so the consumer must call Processed once per packet.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using XUtils.Protocol;

namespace XUtils.Communs
{
    public class CmnSerialPort : CmnBase
    {
        #region Общие вещи ...
        /// <summary>
        /// None waits for '[', Recv collects bytes and Cptl ignores input until Processed is
        /// called.
        /// </summary>
        public enum EnCmnState { None, Recv, Cptl };
        public enum EnCmnResult { None, OK, TimeOut };

        /// <summary>
        /// Data bits and parity keep the SerialPort defaults; the baud rate is set in Start.
        /// </summary>
        private SerialPort serialPort = new SerialPort() { StopBits = StopBits.Two };
        /// <summary>
        /// Holds the packet being collected, including both brackets.
        /// </summary>
        private StringBuilder sb = new StringBuilder();

        #endregion

        EnCmnState State = EnCmnState.None;

        public CmnSerialPort()
        {

        }

        #region Класс канала (COM-порта) CmnChannelsSerPort
        public class CmnChannelsSerPort : CmnChannelsBase
        {
            public string Name { get; set; }
            public override string ToString()
            {
                return "VCP: " + Name;
            }
        }
        #endregion

        #region INIT
        public override void Init()
        {
            // SerialPort raises DataReceived on a secondary thread, so OnReceivePacket handlers
            // also run off the UI thread.
            serialPort.DataReceived += SerialPortOnDataReceived;
        }
        #endregion

        #region Перечень каналов ...
        public override List<CmnChannelsBase> AllPossibleChannels
        {
            get
            {
                List<CmnChannelsBase> list = new List<CmnChannelsBase>();
                // With no ports present the list is empty, not null.
                string[] names = SerialPort.GetPortNames();
                foreach (string name in names)
                {
                    list.Add(new CmnChannelsSerPort { Name = name });
                }
                return list;
            }
        }
        #endregion

        #region START, STOP ...
        public override bool Start(CmnChannelsBase channel)
        {
            serialPort.BaudRate = 115200;
            // A packet cut short or left unprocessed by Stop is not joined to the next one.
            State = EnCmnState.None;
            // Another channel type fails the cast, and renaming a port that is already open
            // throws; both cases return false.
            try { serialPort.PortName = ((CmnChannelsSerPort)channel).Name; }
            catch { return false; }
            // An open failure is swallowed here; IsOpen reports the outcome instead.
            try { serialPort.Open(); }
            catch { }
            return serialPort.IsOpen;
        }

        public override bool Stop()
        {
            serialPort.Close();
            return !serialPort.IsOpen;
        }
        #endregion

        #region DataReceived ...
        private void SerialPortOnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte c = 0;
            // Stop may close the port while this loop reads; what is left of the packet is then
            // dropped.
            try
            {
                // Drains all buffered bytes in one event. Because the handler is called
                // synchronously, a handler that calls Processed before returning lets a second
                // packet in the same buffer be captured too.
                while (serialPort.BytesToRead > 0)
                {
                    c = (byte)serialPort.ReadByte();
                    // ждём начала
                    if (State == EnCmnState.None && c == Protocol05.PaketConsts.PAKET_START)
                    {
                        sb.Clear();
                        State = EnCmnState.Recv;
                    }
                    // получение
                    if (State == EnCmnState.Recv)
                    {
                        // Each byte becomes the char with the same code, so the packet text is one
                        // char per byte.
                        sb.Append((char)c);
                        if (c == Protocol05.PaketConsts.PAKET_END)
                        {
                            State = EnCmnState.Cptl;
                            if (CmnMain.OnReceivePacket != null)
                            {
                                CmnMain.OnReceivePacket(sb.ToString());
                            }
                        }
                        continue;
                    }
                }
            }
            catch (Exception ex) when (ex is ObjectDisposedException || !serialPort.IsOpen) { }
        }

        public override void Processed()
        {
            // Returns to waiting for '['; whatever arrived since the last ']' has already been
            // discarded.
            State = EnCmnState.None;
        }

        #endregion

        #region Send
        public override bool Send(string packet)
        {
            // Returns false without writing while the port is closed; the string is encoded with
            // the port's Encoding.
            if (serialPort.IsOpen)
            {
                serialPort.Write(packet);
                return true;
            }
            return false;
        }
        #endregion
    }
}
