/*
 * Static entry point to one transport object held in commun. Init creates a CmnSerialPort and
 * attaches its receive handler; any other member used before Init finds commun null and throws
 * NullReferenceException. Received packets reach whatever delegate is stored in OnReceivePacket,
 * and Processed must follow each packet before the next is accepted.
 */
using System.Collections.Generic;

namespace XUtils.Communs
{
    public class CmnMain
    {
        private static CmnBase commun;

        public static void Init()
        {
            commun = new CmnSerialPort();
            commun.Init();
        }

        public static List<CmnChannelsBase> AllPossibleChannels
        {
            get { return commun.AllPossibleChannels; }
        }

        public static bool Start(CmnChannelsBase channel)
        {
            return (commun.Start(channel));
        }

        public static bool Stop()
        {
            return (commun.Stop());
        }

        public delegate void DelReceivePacket(string packet);
        /// <summary>
        /// Called by the transport once per complete packet, on the receiving thread; when it is
        /// null, packets are read and dropped.
        /// </summary>
        public static DelReceivePacket OnReceivePacket;

        public static void Processed()
        {
            commun.Processed();
        }

        public static bool Send(string packet)
        {
            return commun.Send(packet);
        }
    }

    /// <summary>
    /// Default transport: Start and Stop report success, Send reports failure and no channels are
    /// listed.
    /// </summary>
    public class CmnBase
    {
        public virtual void Init() { }

        public virtual List<CmnChannelsBase> AllPossibleChannels { get { return null; } }

        public virtual bool Start(CmnChannelsBase channel) { return true; }

        public virtual bool Stop() { return true; }

        public virtual void Processed() { }

        public virtual bool Send(string packet) { return false; }
    }

    public class CmnChannelsBase
    {
    }
}
