/*
 * Checks the smart-card building blocks behind the omnikey job directly in the program's assembly.
 * These are HidUtils.ProcessStringLengths filling length placeholders in Seos commands,
 * SecureChannel's wrapping and reply checks, HexEncoding conversions, WiegandBits splitting PACS
 * bits, CommandMessages choosing a read call from an answer-to-reset, and the TLV tags written to
 * a card. Expected values are exact hex strings, so each assertion pins down both byte order and
 * length encoding. Pack turns a bit string into the bytes and unused-bit count that
 * GetWiegandCardBits takes.
 */
using System;
using System.Linq;
using System.Reflection;
using PortalPluginsManager.biometrics.morpho;
using PortalPluginsManager.HID;
using PortalPluginsManager.Messages;
using PortalPluginsManager.Utils;
using Xunit;

namespace PortalPluginsManager.Tests
{
    /// <summary>
    /// The rules the omnikey job rests on: Seos command lengths, PACS decoding, the choice of the
    /// reading call and the tag data written to a Seos card.
    /// </summary>
    public class SmartCardRulesTests
    {
        /// <summary>
        /// ProcessStringLengths rewrites the command in place through ref, so this helper returns
        /// the rewritten string.
        /// </summary>
        private static string Processed(string command)
        {
            HidUtils.ProcessStringLengths(ref command);
            return command;
        }

        /// <summary>
        /// Each LL becomes the byte count of everything after it, and each TT the byte count of the
        /// value after its tag. In the authenticate command 25 bytes follow A0, giving A019, and
        /// 80TT2B0601 becomes 80032B0601.
        /// </summary>
        [Fact]
        public void SeosCommandLengthsAreFilledIn()
        {
            // Authenticate (as Seos.AuthenticateCustomADF builds it).
            Assert.Equal("A019A517A615A113301180032B0601810101820102830103840101",
                Processed("A0LLA5LLA6LLA1LL30LL80TT" + "2B0601" + "81TT" + "01" + "82TT" + "02" + "83TT" + "03" + "84TT" + "01"));

            // Put data, built by Seos itself.
            MethodInfo putData = typeof(SmartCardManager).Assembly.GetType("PortalPluginsManager.HID.Seos")
                .GetMethod("samCommandCardApiSeosPutData", BindingFlags.NonPublic | BindingFlags.Static);
            // samCommandCardApiSeosPutData is private, so reflection is used to reach it; its
            // result already has every length filled in.
            Assert.Equal("A00DA50BA609A3078001C081020102", putData.Invoke(null, new object[] { "0102", "C0" }));

            // Create ADF (as Seos.CreateSeosCustomADF builds it): LLLL after 82 is a two-byte length.
            string inCred = Processed("30LL" + "80TT" + "0081TT" + "008782TT" + "11" + "83TT" + "22");
            // adfSCC comes to 12 bytes, and inCred (300D plus its 13 bytes) to 15, which is why A6
            // and A7 get 0F and 0C below.
            string adfSCC = Processed("30LL" + "80TT" + "0181TT" + "008682TT" + "33");
            Assert.Equal("300D80010081020087820111830122", inCred);
            // After tag 82 the LLLL placeholder becomes a two-byte length, for example 004A for
            // the 74 bytes that follow.
            Assert.Equal("A082004AA5820046A6820042A482003E" + "800109" + "810106" + "82032B0601" + "83080102030405060708"
                + "8403C00101" + "8503C00101" + "A60F" + inCred + "A70C" + adfSCC,
                Processed("A082LLLLA582LLLLA682LLLLA482LLLL" + "80TT" + "09" + "81TT" + "06" + "82TT" + "2B0601" + "83TT" + "0102030405060708"
                    + "84TT" + "C00101" + "85TT" + "C00101" + "A6TT" + inCred + "A7TT" + adfSCC));
        }

        [Fact]
        public void SecureCommandsCarryTheirWrappedLengthAndBadRepliesAreRefused()
        {
            // A new channel is used with no session set up, because only lengths are checked, not
            // the encrypted bytes.
            SecureChannel channel = new SecureChannel();
            byte[] buffer = new byte[300];
            int length = buffer.Length;
            // FF 70 07 6B, the length, ten data bytes and 00 make 16 bytes: padded to 32, plus the MAC.
            Assert.True(channel.EncodeSecure("00112233445566778899", buffer, ref length));
            // buffer[4] holds the wrapped length: 48 is 32 padded bytes plus a 16-byte MAC. The
            // four header bytes and this length byte come before it and one byte comes after,
            // giving 54.
            Assert.Equal(48, buffer[4]);
            Assert.Equal(5 + 48 + 1, length);

            // A PACS reply too short for a MAC, or not a whole number of blocks, is no PACS data.
            Assert.False(channel.GetPacsResponse(new byte[10], 10, buffer, ref length));
            // 30 bytes is not a multiple of the 16-byte block, so the reply is refused even though
            // it is long enough for a MAC.
            Assert.False(channel.GetPacsResponse(new byte[30], 30, buffer, ref length));
        }

        [Fact]
        public void PacsBytesAreShiftedAndReadAsNumbers()
        {
            // The shift keeps the array length: bits shifted past the end are lost and zeros come
            // in at the front, so a shift of 8 moves every byte one place right.
            Assert.Equal(new byte[] { 0x01, 0x23 }, HexEncoding.ShiftByteArrayRight(new byte[] { 0x12, 0x34 }, 4));
            Assert.Equal(new byte[] { 0x00, 0x02, 0x46 }, HexEncoding.ShiftByteArrayRight(new byte[] { 0x02, 0x46, 0x80 }, 8));
            Assert.Equal("10", HexEncoding.BinaryToDecimal("1010"));
            // 37 ones is 2^37 - 1, beyond the range of a 32-bit int, so the conversion must handle
            // wider values.
            Assert.Equal("137438953471", HexEncoding.BinaryToDecimal(new string('1', 37)));
            // Spaces between and after the hex pairs are skipped.
            Assert.Equal(new byte[] { 0x04, 0xA2 }, HexEncoding.StringToByteArray("04 A2 "));
        }

        /// <summary>
        /// Packs a string of bits into bytes, padding the last byte with unused zero bits.
        /// </summary>
        private static byte[] Pack(string bits, out int unusedBits)
        {
            // For example, 26 bits leave 26 % 8 = 2 bits in the last byte, so 6 zero bits pad it
            // out to 4 bytes; a multiple of 8 gets no padding.
            unusedBits = (8 - bits.Length % 8) % 8;
            string padded = bits + new string('0', unusedBits);
            return Enumerable.Range(0, padded.Length / 8).Select(i => Convert.ToByte(padded.Substring(i * 8, 8), 2)).ToArray();
        }

        /// <summary>
        /// Each case is leading bits, facility code, card number and one trailing bit: 1+8+16+1 for
        /// 26-bit, 2+12+20+1 for 35-bit, 1+16+19+1 for 37-bit and 2+22+23+1 for 48-bit. A 40-bit
        /// code matches none of these and is kept whole as the card number.
        /// </summary>
        [Theory]
        [InlineData("0" + "01111011" + "0001000111010111" + "1", CardBitLengthCheckEnum.H10301_26BIT, "01111011", "0001000111010111")]
        [InlineData("01" + "000001111011" + "00000001000111010111" + "1", CardBitLengthCheckEnum.C1K_35BIT, "000001111011", "00000001000111010111")]
        [InlineData("1" + "0000000001111011" + "0000000001000111010" + "1", CardBitLengthCheckEnum.H10302_37BIT, "0000000001111011", "0000000001000111010")]
        [InlineData("10" + "0000000000000001111011" + "00000000001000111010111" + "1", CardBitLengthCheckEnum.C1K_48BIT, "0000000000000001111011", "00000000001000111010111")]
        [InlineData("1010101010101010101010101010101010101010", CardBitLengthCheckEnum.UNKNOWN, "", "1010101010101010101010101010101010101010")]
        public void WiegandFormatsSplitFacilityAndCardNumber(string bits, CardBitLengthCheckEnum expectedType, string facility, string cardNumber)
        {
            int unusedBits;
            WiegandBitData data = WiegandBits.GetWiegandCardBits(Pack(bits, out unusedBits), bits.Length, unusedBits);
            Assert.Equal(expectedType, data.DetectedCardType);
            Assert.Equal(facility, data.CID_FC);
            Assert.Equal(cardNumber, data.Card_Number);
        }

        [Fact]
        public void AShort37BitCodeKeepsItsMiddleBitsAsTheCardNumber()
        {
            int unusedBits;
            // Only 24 bits are packed but the length given is 37. The split then yields no
            // facility code, and the 22 bits between the first and last become the card number.
            WiegandBitData data = WiegandBits.GetWiegandCardBits(Pack("1" + new string('0', 22) + "1", out unusedBits), 37, unusedBits);
            Assert.Equal("", data.CID_FC);
            Assert.Equal(new string('0', 22), data.Card_Number);
        }

        [Theory]
        [InlineData(ATRList.ISO_14443_TYPE_A_MIFARE_1K, "ISO_14443_TYPE_A_MIFARE_1K", "GetFelicaMifareUID1K4K")]
        [InlineData(ATRList.FELICA, "FELICA", "GetFelicaMifareUID1K4K")]
        [InlineData(ATRList.ISO_15693_ICODE, "ISO_15693_ICODE", "GetICodeUID")]
        [InlineData(ATRList.HID_Proximity, "HID_Proximity", "CardNumberReader")]
        [InlineData(ATRList.ISO_15693_ICLASS_PICOPASS_32KS, "ISO_15693_ICLASS_PICOPASS_32KS", "CardNumberReader")]
        [InlineData(ATRList.ISO_14443_TYPE_B_ICLASS_SEOS, "ISO_14443_TYPE_B_ICLASS_SEOS", "CardNumberReader")]
        [InlineData("3B8F8001804F0CA0000003060300FF0000000000", "UNKNOWN", "GetSlimTagCSN")]
        public void TheAnswerToResetChoosesTheReadingCall(string atr, string cardType, string call)
        {
            // The manager is only handed to CardNumberReader, and the using block disposes of it
            // afterwards.
            using (SmartCardManager manager = new SmartCardManager())
            {
                // An ATR outside the known list is typed UNKNOWN and read with GetSlimTagCSN.
                Assert.Equal(cardType, CommandMessages.CardType(HexEncoding.stringToBytes(atr)));
                // The PACS read is a lambda made in CardNumberReader.
                Assert.Contains(call, CommandMessages.CardNumberReader(manager, cardType, true).Method.Name);
            }
        }

        [Fact]
        public void TlvHoldsTheTagsInOrderWithTheirLengths()
        {
            // Empty arguments leave their tags out, and the rest appear in the order ID, name,
            // PIN, expiry date, card mode. Each tag is its type byte, a two-byte length with the
            // low byte first, then the value bytes; ID_ONLY is written as mode 01.
            TLV tlv = new TLV("ID1", "John", "", "", TLV_TAG_CARD_MODE.TAG_CARD_MODE_ID_ONLY, "000000000000000000000000", "", "1234", "");
            Assert.Equal("32" + "0300" + "494431" + "20" + "0400" + "4A6F686E" + "33" + "0400" + "31323334"
                + "0A" + "0C00" + new string('0', 24) + "35" + "0100" + "01", tlv.entireTLV);
            // An empty status message means every tag was written without complaint.
            Assert.Equal("", tlv.StatusMessages);

            // Values past their maximum (ID 24, name 20, PIN 15 bytes) are cut.
            Assert.Equal("32" + "1800" + string.Concat(Enumerable.Repeat("41", 24)), TAG_ID.GetTAG_ID(new string('A', 30)));
            Assert.Equal("20" + "1400" + string.Concat(Enumerable.Repeat("42", 20)), TAG_NAME.GetTAG_NAME(new string('B', 30)));
            Assert.Equal("33" + "0F00" + string.Concat(Enumerable.Repeat("39", 15)), TAG_PIN.GetTAG_PIN(new string('9', 20)));
        }

        [Fact]
        public void OnlyAnExpiryDateInTheFutureIsWritten()
        {
            // An expiry date that is not written is the 0A tag with 12 zero bytes.
            string noDate = "0A" + "0C00" + new string('0', 24);
            // Six four-digit hex fields beginning with next year's number, so this date always
            // lies in the future.
            string future = (DateTime.UtcNow.Year + 1).ToString("X4") + "000C" + "001F" + "0017" + "003B" + "003B";
            // A future date keeps all 24 of its characters, each written as one byte, so the
            // length is 0x18.
            Assert.Equal("0A" + "1800" + HexEncoding.AsciiStringToHexString(future), TAG_EXPIRY_DATE.GetTAG_EXPIRY_DATE(future));
            // A past year, an all-zero date and a value too short to hold a date all produce
            // noDate.
            Assert.Equal(noDate, TAG_EXPIRY_DATE.GetTAG_EXPIRY_DATE("07D0000C001F0017003B003B"));
            Assert.Equal(noDate, TAG_EXPIRY_DATE.GetTAG_EXPIRY_DATE("000000000000000000000000"));
            Assert.Equal(noDate, TAG_EXPIRY_DATE.GetTAG_EXPIRY_DATE("07EE"));
        }

        [Fact]
        public void FingerprintModesWithoutTheMorphoPluginReportIt()
        {
            // A template over 170 bytes needs the Morpho SDK, a plugin that is not beside the tests,
            // as it is not beside the program.
            TLV tlv = new TLV("ID1", "John", new string('1', 342), "0304", TLV_TAG_CARD_MODE.TAG_CARD_MODE_PKS, "000000000000000000000000", "", "", "");
            // A string of 342 hex characters is 171 bytes, so this template takes the SDK path and
            // reports that message.
            Assert.Equal("Morpho Plugin not installed, Template write failed.", tlv.StatusMessages);
            // The card mode is still written after the failed template, with PKS as 02.
            Assert.EndsWith("35" + "0100" + "02", tlv.entireTLV);
        }
    }
}
