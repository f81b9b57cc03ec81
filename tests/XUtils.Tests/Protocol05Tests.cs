using XUtils.Protocol;
using Xunit;

namespace XUtils.Tests
{
    public class Protocol05Tests
    {
        [Fact]
        public void PacketWithCrcIsReadBackAndRejectedWhenChanged()
        {
            var paketOut = new Protocol05.PaketInOut { CheckCRC = true };
            paketOut.PaketOutCreateAdrType(7, Protocol05.PaketTypes.EnPaketTypeANS);
            paketOut.PaketOutAddNameInt("V", 12, -3, 456);
            string packet = paketOut.PaketOutSend();

            var paketIn = new Protocol05.PaketInOut { CheckCRC = true };
            Assert.True(paketIn.PaketInFromString(packet));
            Assert.Equal(7, paketIn.Address);
            Assert.Equal(12, paketIn.PaketInGetNameInt("V"));
            Assert.Equal(-3, paketIn.PaketInGetNameInt());
            Assert.Equal(456, paketIn.PaketInGetNameInt());

            Assert.False(paketIn.PaketInFromString(packet.Replace("456", "457")));
        }
    }
}
