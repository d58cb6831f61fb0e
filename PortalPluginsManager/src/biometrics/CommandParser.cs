/*
 * Decodes one identifier-length-value record from a byte array: one identifier byte, then two
 * length bytes, then that many value bytes. parseILV slices the input into a DecodedILV and passes
 * it to decodeValue. For the TEMPLATE identifier, decodeValue has parseTemplateILV write a
 * readable dump into the record's message.
 */
using PortalPluginsManager.biometrics.morpho;
using PortalPluginsManager.Utils;
using System;
using System.Linq;
using System.Numerics;
using System.Text;

namespace PortalPluginsManager.biometrics
{
    public class CommandParser
    {
        /// <summary>
        /// Identifier value 2, the same "02" that TAG_BIO_DATA and TAG_BIO_DURESS write as their
        /// inner identifier.
        /// </summary>
        static int TEMPLATE = 2;

        /// <summary>
        /// The message lists a separator line, the name from getCommandName, the length decoded by
        /// TLV.parseIntLittleEndian, and the value bytes as hex.
        /// </summary>
        private static void parseTemplateILV(DecodedILV ilv)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("----------|\n");
            builder.Append(getCommandName(ilv.identifier[0]) + "\n");
            builder.Append(" L  : " + TLV.parseIntLittleEndian(ilv.length) + "\n");
            builder.Append(" Vb : " + HexEncoding.ByteArrayToString(ilv.value) + "\n");

            ilv.setMessage(builder.ToString());
        }

        private static String getCommandName(int identifier)
        {

            // The identifier byte is widened to int before the comparison, so byte 0x02 matches.
            // Any other value is reported as its decimal number.
            if (TEMPLATE == identifier)
            {
                return "TEMPLATE 0x02";
            }

            return "Unknown Identifier " + identifier;
        }

        public static DecodedILV parseILV(byte[] input)
        {
            // readerIndex moves from 0 to 1 to 3 to 3 + L, where L is the decoded length. Bytes
            // after the value are ignored.
            int readerIndex = 0;
            BigInteger stepCount = 1;
            byte[] identifier = new byte[(int)stepCount];
            Buffer.BlockCopy(input, readerIndex, identifier, 0, (int)stepCount);
            readerIndex += (int)stepCount;

            stepCount = 2;
            byte[] length = new byte[(int)stepCount];
            Buffer.BlockCopy(input, readerIndex, length, 0, (int)stepCount);
            readerIndex += (int)stepCount;
            stepCount = TLV.parseIntLittleEndian(length);
            // This check only writes to the console. The copy below still uses the declared
            // length.
            if (stepCount > (input.Length - readerIndex))
            {
                Console.WriteLine("Trying to read more characters than available : " + (input.Length - readerIndex));
            }

            byte[] value = new byte[(int)stepCount];
            Console.WriteLine("valueLengthShouldBe " + stepCount);

            Buffer.BlockCopy(input, readerIndex, value, 0, (int)stepCount);
            readerIndex += (int)stepCount;

            DecodedILV decodedILV = new DecodedILV(identifier, length, value);
            decodeValue(decodedILV);
            return decodedILV;
        }

        private static void decodeValue(DecodedILV ilv)
        {
            // A record with any other identifier is returned with its message left unset by this
            // parser.
            if (TEMPLATE == ilv.identifier[0])
            {
                parseTemplateILV(ilv);
            }
        }
    }
}
