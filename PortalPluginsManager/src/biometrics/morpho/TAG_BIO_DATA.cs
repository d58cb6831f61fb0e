/*
 * Wraps a template given as hex text in a nested tag "08" field: an outer header, then an inner
 * "02" header, then the template bytes. A template over 170 bytes is first converted from Pk2008
 * to Minex with the MorphoKit Converter, then compressed with a 170 target. Shorter templates pass
 * through unchanged.
 */
using PortalPluginsManager.Utils;
using Sagem.MorphoKit;
using System;
using System.Text;

namespace PortalPluginsManager.biometrics.morpho
{
    public class TAG_BIO_DATA
    {
        private static string TAG_BIO_DATA_TLV = "08";
        private static int maxLength = 170;

        public static string GetTAG_BIO_DATA(string TEMPLATE)
        {
            string tagBioData = "";

            byte[] TemplateBytes = HexEncoding.stringToBytes(TEMPLATE);

            byte[] convertedAndCompressedTemplateBytes = convertAndCompress(TemplateBytes);

            string tagBioDataBytesHex = "";

            for (int i = 0; i < convertedAndCompressedTemplateBytes.Length; i++)
            {
                Int32 code = Convert.ToInt32(convertedAndCompressedTemplateBytes[i]);
                tagBioDataBytesHex += code.ToString("X2");
            }

            // The outer length is the inner length plus 3, which matches a one-byte "02"
            // identifier and the two length bytes that parseILV reads. For a 100-byte template,
            // the outer length is 103 and the inner length is 100, followed by 200 hex characters.
            tagBioData = TAG_BIO_DATA_TLV + TLV.formatLengthLittleEndian(convertedAndCompressedTemplateBytes.Length + 3) + "02" + TLV.formatLengthLittleEndian(convertedAndCompressedTemplateBytes.Length) + tagBioDataBytesHex;

            return tagBioData;
        }

        private static byte[] convertAndCompress(byte[] TEMPLATE)
        {
            // A template of exactly 170 bytes is not over the limit and is sent as is.
            if (TEMPLATE.Length > maxLength)
            {
                byte[] templMinexBytes = new byte[0];

                Converter converter = new Converter();
                templMinexBytes = converter.Convert(TEMPLATE, TemplateFormat.Pk2008, 0, TemplateFormat.Minex);

                byte[] templCompressedMinex = new byte[170];

                TemplateCompressor compressor = new TemplateCompressor();
                templCompressedMinex = compressor.Compress(templMinexBytes, 170);

                return templCompressedMinex;
            }
            else
            {
                return TEMPLATE;
            }
        }
    }
}
