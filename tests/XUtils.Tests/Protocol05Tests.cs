/*
 * Round-trips Protocol05 packets as text. Each packet is built with PaketOutCreateAdrType, given
 * named values, and turned into a string by PaketOutSend. PaketInFromString then parses it back. A
 * named getter finds a value, and unnamed calls return the values after it in order. The tests
 * cover the CRC check, three-digit addresses, the results for a missing name, and floats written
 * under a comma-decimal culture.
 */
using System.Globalization;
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

            // Changing one digit leaves the CRC stale, so parsing is rejected.
            Assert.False(paketIn.PaketInFromString(packet.Replace("456", "457")));
        }

        [Fact]
        public void PacketWithoutCrcReadsAThreeDigitAddressAndAStringAtTheEnd()
        {
            var paketOut = new Protocol05.PaketInOut { CheckCRC = false };
            paketOut.PaketOutCreateAdrType(123, Protocol05.PaketTypes.EnPaketTypeANS);
            // The string holds a ']' and is the last value, and it must come back whole rather
            // than cut at that character.
            paketOut.PaketOutAddNameString("T", "a]b");

            var paketIn = new Protocol05.PaketInOut { CheckCRC = false };
            Assert.True(paketIn.PaketInFromString(paketOut.PaketOutSend()));
            Assert.Equal(123, paketIn.Address);
            Assert.Equal("a]b", paketIn.PaketInGetNameString("T"));
        }

        private static string FloatsBytesString()
        {
            var paketOut = new Protocol05.PaketInOut { CheckCRC = true };
            paketOut.PaketOutCreateAdrType(1, Protocol05.PaketTypes.EnPaketTypeANS);
            paketOut.PaketOutAddNameFloat("F", 1.5f, -0.5f, 2.25f);
            // Offset 0 and count 3 take the whole array, including the 0xFF and 0x00 bytes.
            paketOut.PaketOutAddNameBytes("D", new byte[] { 0x0A, 0xFF, 0x00 }, 0, 3);
            // A space and a semicolon inside the value must survive the round trip.
            paketOut.PaketOutAddNameString("T", "a b;c");
            return paketOut.PaketOutSend();
        }

        private static void AssertFloatsRead(Protocol05.PaketInOut paketIn)
        {
            Assert.Equal(1.5f, paketIn.PaketInGetNameFloat("F"));
            Assert.Equal(-0.5f, paketIn.PaketInGetNameFloat());
            Assert.Equal(2.25f, paketIn.PaketInGetNameFloat());
        }

        [Fact]
        public void FloatsBytesAndStringAreReadBackInOrder()
        {
            var paketIn = new Protocol05.PaketInOut { CheckCRC = true };
            Assert.True(paketIn.PaketInFromString(FloatsBytesString()));
            AssertFloatsRead(paketIn);
            Assert.Equal(new byte[] { 0x0A, 0xFF, 0x00 }, paketIn.PaketInGetNameBytes("D"));
            Assert.Equal("a b;c", paketIn.PaketInGetNameString("T"));

            // An unknown name gives int.MaxValue, float.MaxValue or null rather than throwing.
            Assert.Equal(int.MaxValue, paketIn.PaketInGetNameInt("X"));
            Assert.Equal(float.MaxValue, paketIn.PaketInGetNameFloat("X"));
            Assert.Null(paketIn.PaketInGetNameString("X"));
        }

        [Fact]
        public void FloatsWrittenUnderACommaCultureReadBackTheSame()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            string packet;
            try
            {
                // cs-CZ writes 1.5 as "1,5". Reading it back under the restored culture shows the
                // float text does not depend on the writer's culture.
                CultureInfo.CurrentCulture = new CultureInfo("cs-CZ");
                packet = FloatsBytesString();
            }
            finally
            {
                // Restored in finally so a failure here cannot leak the culture into other tests.
                CultureInfo.CurrentCulture = culture;
            }
            var paketIn = new Protocol05.PaketInOut { CheckCRC = true };
            Assert.True(paketIn.PaketInFromString(packet));
            AssertFloatsRead(paketIn);
        }
    }
}
