/*
 * Sends a command packet to address 1, e.g. c = 3 and s = 5 give "[01 CMD C=3 S=5]", while any
 * other c sends only "C=c".
 */
using XUtils.Protocol;

namespace XUtils.Communs
{
    public static class CmnPaketCmd
    {
        // CMD
        public static Protocol05.PaketInOut paketSend = new Protocol05.PaketInOut() { CheckCRC = false };
        public static void PaketOutCmdSend(int c, int s)
        {
            paketSend.PaketOutCreateAdrType(1, Protocol05.PaketTypes.EnPaketTypeCMD);
            paketSend.PaketOutAddNameInt("C", c);
            if (c == 3)
            {
                paketSend.PaketOutAddNameInt("S", s);
            }
            // send ...
            string send = paketSend.PaketOutSend();
            CmnMain.Send(send);
        }
    }
}
