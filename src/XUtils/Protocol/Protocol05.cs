/*
 * Text packet protocol of the form "[AA TYPE name=v;v name=v]", with an optional " XXXX" CRC
 * before the closing bracket. PaketInOut builds outgoing packets in one StringBuilder, which
 * requires the order PaketOutCreateAdrType, then any PaketOutAddName calls, then PaketOutSend. For
 * incoming packets, PaketInFromString must come first: it stores the text, checks the CRC and
 * reads the address. The PaketInGetName readers then share the cursor paketPos. A reader given a
 * name jumps to that group, while a reader without a name continues after the previous value, so
 * call order decides which value is read. The CRC is the 16-bit Modbus form: start 0xFFFF,
 * reflected polynomial 0xA001.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

namespace XUtils.Protocol
{
    public class Protocol05
    {
        public static void Init()
        {
        }

        #region PaketConsts (константы)
        public class PaketConsts
        {
            public const char PAKET_START = '[';
            public const char PAKET_END = ']';
            public const char PAKET_END_TOTAL = '\0';
            public const char GROUP_START = '=';
            /// <summary>
            /// Separates groups and also precedes the CRC field.
            /// </summary>
            public const char GROUP_SEPARATOR = ' ';
            public const char ITEMS_SEPARATOR = ';';
            public const char NUMBER_DEC_POINT = '.';
            public const char NUMBER_DEC_COMMA = ',';
        }
        #endregion

        #region PaketTypes (типы пакетов)
        public class PaketTypes
        {
            public const string EnPaketTypeNone = "NON";
            public const string EnPaketTypeBRC = "BRC";
            public const string EnPaketTypeCMD = "CMD";
            public const string EnPaketTypeANS = "ANS";
        }
        #endregion

        #region PaketInOut

        public class PaketInOut
        {
            #region Члены класса и свойства
            /// <summary>
            /// Characters that would end or split a group, so string values escape them.
            /// </summary>
            private char[] communNoChars = { PaketConsts.GROUP_SEPARATOR, PaketConsts.ITEMS_SEPARATOR, PaketConsts.PAKET_START, PaketConsts.PAKET_END };
            private StringBuilder sb = new StringBuilder();
            /// <summary>
            /// True once a value has been written, so that the next unnamed value in the same group
            /// is preceded by ';'.
            /// </summary>
            protected bool itemBefore = false;

            /// <summary>
            /// Address of the last packet parsed by PaketInFromString.
            /// </summary>
            public byte Address { get; private set; } = 0;
            /// <summary>
            /// When set, outgoing packets get " XXXX" appended and incoming packets must end with
            /// it.
            /// </summary>
            public bool CheckCRC { get; set; } = true;
            public bool Valid { get; private set; } = false;

            private string paketIn = null;
            private int paketPos = 0;
            #endregion

            #region Посылка команд

            /// <summary>
            /// Starts a new packet and discards any unfinished one, e.g. address 1 and "CMD" give
            /// "[01 CMD"; address 255 writes no address field, giving "[CMD".
            /// </summary>
            public void PaketOutCreateAdrType(byte address, string type)
            {
                sb.Clear();
                sb.Append(PaketConsts.PAKET_START);
                // The parser reads the address from character 1 on, two digits or three.
                if (address < 255)
                {
                    sb.Append(address.ToString("D2")).Append(" ");
                }
                sb.Append(type);
                itemBefore = false;
            }

            /// <summary>
            /// A non-blank name opens a new group " name="; a blank name appends to the current
            /// group after ';'. For example, ("C", 3) then (null, 4, 5) give " C=3;4;5".
            /// </summary>
            public void PaketOutAddNameInt(string name, params int[] values)
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    sb.Append(PaketConsts.GROUP_SEPARATOR).Append(name).Append(PaketConsts.GROUP_START);
                    itemBefore = false;
                }
                if (itemBefore)
                {
                    sb.Append(PaketConsts.ITEMS_SEPARATOR);
                }
                if (values.Length > 0)
                {
                    sb.Append(values[0].ToString());
                }
                if (values.Length > 1)
                {
                    for (int i = 1; i < values.Length; i++)
                    {
                        sb.Append(PaketConsts.ITEMS_SEPARATOR).Append(values[i].ToString());
                    }
                }
                itemBefore = true;
            }

            /// <summary>
            /// Same grouping rules as PaketOutAddNameInt, with each value written to four decimals.
            /// </summary>
            public void PaketOutAddNameFloat(string name, params float[] values)
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    sb.Append(PaketConsts.GROUP_SEPARATOR).Append(name).Append(PaketConsts.GROUP_START);
                    itemBefore = false;
                }
                if (itemBefore)
                {
                    sb.Append(PaketConsts.ITEMS_SEPARATOR);
                }
                if (values.Length > 0)
                {
                    // Formatting uses the invariant culture, so the decimal separator is always
                    // '.', which the float reader expects.
                    sb.Append(values[0].ToString("F4", CultureInfo.InvariantCulture));
                }
                if (values.Length > 1)
                {
                    for (int i = 1; i < values.Length; i++)
                    {
                        sb.Append(PaketConsts.ITEMS_SEPARATOR).Append(values[i].ToString("F4", CultureInfo.InvariantCulture));
                    }
                }
                itemBefore = true;
            }

            /// <summary>
            /// Writes each byte as two uppercase hex digits without separators, e.g. { 0x0A, 0xFF }
            /// with start 0 and count 2 gives "0AFF"; start and count must lie within value.
            /// </summary>
            public void PaketOutAddNameBytes(string name, byte[] value, int start, int count)
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    sb.Append(PaketConsts.GROUP_SEPARATOR).Append(name).Append(PaketConsts.GROUP_START);
                    itemBefore = false;
                }
                if (itemBefore)
                {
                    sb.Append(PaketConsts.ITEMS_SEPARATOR);
                }
                if (value != null && value.Length > 0)
                {
                    for (int i = start; i < start + count; i++)
                    {
                        sb.Append(value[i].ToString("X2"));
                    }
                }
                itemBefore = true;
            }

            /// <summary>
            /// Each space, ';', '[' or ']' in text is written as '/' plus two hex digits of its
            /// code, e.g. "a b" becomes "a/20b"; text must not be null.
            /// </summary>
            public void PaketOutAddNameString(string name, string text)
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    sb.Append(PaketConsts.GROUP_SEPARATOR).Append(name).Append(PaketConsts.GROUP_START);
                    itemBefore = false;
                }
                if (itemBefore)
                {
                    sb.Append(PaketConsts.ITEMS_SEPARATOR);
                }
                foreach (var ch in text)
                {
                    if (communNoChars.Contains(ch))
                    {
                        sb.Append("/").Append(((byte)ch).ToString("X2"));
                    }
                    else
                    {
                        sb.Append(ch);
                    }
                }
                itemBefore = true;
            }


            /// <summary>
            /// The CRC covers everything after '[' up to the current end, i.e. address, type and
            /// groups; the builder keeps its content, so the next packet must begin with
            /// PaketOutCreateAdrType.
            /// </summary>
            public string PaketOutSend()
            {
                if (CheckCRC)
                {
                    UInt16 crc = CreateCRC(sb.ToString(), 1, sb.Length);
                    sb.Append(" ").Append(crc.ToString("X4"));
                }
                sb.Append(PaketConsts.PAKET_END);
                return sb.ToString();
            }

            /// <summary>
            /// Replaces any packet being built with a bare address packet, e.g. "[01]" for address
            /// 1.
            /// </summary>
            public string PaketOutMinimize(byte address)
            {
                sb.Clear();
                sb.Append(PaketConsts.PAKET_START).Append(address.ToString("D2")).Append(PaketConsts.PAKET_END);
                return sb.ToString();
            }

            #endregion

            #region Разбор команд

            /// <summary>
            /// Returns false and leaves Valid false on blank input or a CRC mismatch; on success
            /// the readers can use paketIn and Address.
            /// </summary>
            public bool PaketInFromString(string paket)
            {
                Valid = false;
                if (string.IsNullOrWhiteSpace(paket)) return Valid;

                // Surrounding whitespace is dropped, so the indexes below count from '['.
                paketIn = paket.Trim();

                if (CheckCRC)
                {
                    int crcPos = paketIn.LastIndexOf(' ');
                    // The last space must be followed by exactly four CRC characters and the final
                    // bracket, e.g. "... 1A2B]".
                    if (crcPos + 1 + 4 + 1 != paketIn.Length) return Valid;

                    string crcStr = paketIn.Substring(crcPos + 1, 4);
                    UInt16 crcPaket = 0;
                    try { crcPaket = UInt16.Parse(crcStr, NumberStyles.AllowHexSpecifier); }
                    catch { return Valid; }
                    // Computed over the characters from after '[' up to that space, the same range
                    // PaketOutSend covers before it appends the space.
                    UInt16 crcCheck = CreateCRC(paketIn, 1, crcPos);
                    if (crcPaket != crcCheck) return Valid;
                }

                // The address is two digits, or three from 100 on, as PaketOutCreateAdrType writes
                // it; if they are not a number, it falls back to 0 and the packet is still accepted.
                try { Address = byte.Parse(paketIn.Substring(1, char.IsDigit(paketIn[3]) ? 3 : 2)); }
                catch { Address = 0; }

                Valid = true;
                return Valid;
            }

            /// <summary>
            /// With a name, it finds " name=" and places the cursor just after '='; without a name,
            /// it keeps the cursor where the last read ended. In both cases it then skips any '='
            /// or ';'. For example, in "[01 ANS T=0;21.5]", name "T" puts the cursor on '0', and a
            /// following unnamed read skips ';' to reach '2'.
            /// </summary>
            private bool PaketInGetNamePos(string name = null)
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // The leading space means "T" does not match inside a longer name ending in T;
                    // only the first occurrence is used.
                    paketPos = paketIn.IndexOf(PaketConsts.GROUP_SEPARATOR + name + PaketConsts.GROUP_START);
                    if (paketPos < 0) return false;
                    paketPos += 1 + name.Length;
                    paketPos++;
                }
                while (paketIn[paketPos] == PaketConsts.GROUP_START || paketIn[paketPos] == PaketConsts.ITEMS_SEPARATOR)
                {
                    paketPos++;
                }
                return true;
            }

            /// <summary>
            /// Returns int.MaxValue when the name is absent or no digits stand at the cursor.
            /// </summary>
            public int PaketInGetNameInt(string name = null)
            {
                if (!PaketInGetNamePos(name)) return int.MaxValue;

                int result = 0;
                paketPos += IntFromString(paketIn, ref result, paketPos);
                return result;
            }

            /// <summary>
            /// Reads an integer part and an optional '.' fraction. For example, "-2.05" gives integ
            /// 2, decim 5 and decim_len 2; 5 divided by 10 twice is 0.05, plus 2 is 2.05, and the
            /// sign then makes it -2.05.
            /// </summary>
            public float PaketInGetNameFloat(string name = null)
            {
                if (!PaketInGetNamePos(name)) return float.MaxValue;

                int integ = 0;
                int decim = 0;
                int decim_len = 0;
                // The sign is taken from the packet, since IntFromString turns "-0" into 0; it is
                // removed from the integer part here and applied at the end, so "-0.5" keeps it.
                bool neg = paketIn[paketPos] == '-';
                paketPos += IntFromString(paketIn, ref integ, paketPos);
                if (integ < 0)
                {
                    integ = -integ;
                }
                if (paketIn[paketPos] == PaketConsts.NUMBER_DEC_POINT)
                {
                    paketPos++;
                    decim_len = IntFromString(paketIn, ref decim, paketPos);
                    paketPos += decim_len;
                }

                // Neither part had digits, so there is no number at the cursor.
                if (integ == int.MaxValue && decim_len == 0) return float.MaxValue;
                float value = decim;
                while (decim_len-- > 0)
                {
                    value /= 10;
                }
                if (integ != 0)
                {
                    value += integ;
                }
                if (neg)
                {
                    value = -value;
                }
                return value;
            }

            /// <summary>
            /// Reads pairs of uppercase hex digits until a non-hex character, e.g. "0AFF" gives {
            /// 0x0A, 0xFF }; it returns null when the name is missing or no pair is found.
            /// </summary>
            public byte[] PaketInGetNameBytes(string name = null)
            {
                if (!PaketInGetNamePos(name)) return null;

                List<byte> result = new List<byte>();
                byte r = 0;
                while ((('0' <= paketIn[paketPos] && paketIn[paketPos] <= '9') || ('A' <= paketIn[paketPos] && paketIn[paketPos] <= 'F')))
                {
                    r = (byte)(paketIn[paketPos] >= 'A' ? paketIn[paketPos] - 'A' + 10 : paketIn[paketPos] - '0');
                    paketPos++;
                    r <<= 4;
                    r |= (byte)(paketIn[paketPos] >= 'A' ? paketIn[paketPos] - 'A' + 10 : paketIn[paketPos] - '0');
                    paketPos++;
                    result.Add(r);
                }
                return (result.Count > 0 ? result.ToArray() : null);
            }

            /// <summary>
            /// Reads a value written by PaketOutAddNameString and decodes its escapes, e.g. "a/20b"
            /// gives "a b".
            /// </summary>
            public string PaketInGetNameString(string name = null)
            {
                if (!PaketInGetNamePos(name)) return null;
                StringBuilder result = new StringBuilder();
                byte r;
                // HEX value
                while (paketIn[paketPos] >= 33 && paketIn[paketPos] <= 126 && paketIn[paketPos] != PaketConsts.PAKET_END)
                {
                    // Escapes start with '/', as PaketOutAddNameString writes them; the loop runs
                    // only while characters are printable ASCII, 33 to 126, so a space or the
                    // closing bracket ends the value.
                    if (paketIn[paketPos] != '/')
                    {
                        result.Append(paketIn[paketPos++]);
                        continue;
                    }
                    r = 0;
                    paketPos++;
                    for (int i = 0; i < 2; i++)
                    {
                        r <<= 4;
                        // A non-alphanumeric character after '/' makes the whole result "(Err)".
                        if (!Char.IsLetterOrDigit(paketIn[paketPos]))
                            return "(Err)";
                        // Letters are mapped from 'A', so only uppercase A-F give hex values.
                        r |= (byte)(paketIn[paketPos] >= 'A' ? paketIn[paketPos] - 'A' + 10 : paketIn[paketPos] - '0');
                        paketPos++;
                    }
                    // A zero escape ends the read with "(null)" and discards the characters
                    // collected so far.
                    if (r == 0)
                        return "(null)";
                    result.Append((char)r);
                }
                // An empty value is also reported as "(null)".
                return (result.Length == 0 ? "(null)" : result.ToString());
            }

            #endregion

            #region Процедуры-функции

            /// <summary>
            /// Выделение целого числа из строки
            /// </summary>
            /// <param name="buffer">Строка</param>
            /// <param name="value">Переменная</param>
            /// <param name="pos">Позиция начала выделения</param>
            /// <returns>Длина числовой составляющей</returns>
            private static int IntFromString(string buffer, ref int value, int pos)
            {
                // An optional sign is read before the digits; the cursor is assumed to stop on a
                // non-digit such as ';', ' ' or ']' before the end of the text.
                bool neg = false;
                if (buffer[pos] == '-' || buffer[pos] == '+')
                {
                    if (buffer[pos] == '-')
                    {
                        neg = true;
                    }
                    pos++;
                }
                value = 0;
                int len = 0;
                while ('0' <= buffer[pos] && buffer[pos] <= '9')
                {
                    value *= 10;
                    value += buffer[pos] - '0';
                    pos++;
                    len++;
                }
                // The '-' is counted in the returned length, so the caller's cursor moves past it.
                if (neg)
                {
                    value = -value;
                    len++;
                }
                // No digits: int.MaxValue marks a missing number for the callers.
                if (len == 0)
                {
                    value = int.MaxValue;
                }
                return len;
            }

            /// <summary>
            /// Covers the characters from posFrom up to posTo - 1. Each character code is XORed in
            /// and shifted out bit by bit, with 0xA001 applied whenever a 1 bit is shifted out.
            /// </summary>
            private UInt16 CreateCRC(string paketStr, int posFrom, int posTo)
            {
                UInt16 crc = 0xFFFF;
                for (int i = posFrom; i < posTo; i++)
                {
                    crc ^= paketStr[i];
                    for (int j = 8; j != 0; j--)
                    {
                        if ((crc & 0x0001) != 0)
                        {
                            crc >>= 1;
                            crc ^= 0xA001;
                        }
                        else crc >>= 1;
                    }
                }
                return crc;
            }
            #endregion
        }

        #endregion
    }
}
