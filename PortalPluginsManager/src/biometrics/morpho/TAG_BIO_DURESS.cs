/*
 * Builds the tag "38" duress template field with the same nested layout as TAG_BIO_DATA: the outer
 * length is the template length plus 3, followed by an inner "02" header. An over-long template is
 * cut to its first 170 bytes rather than converted or compressed.
 */
using PortalPluginsManager.Utils;
using System;
using System.Linq;

namespace PortalPluginsManager.biometrics.morpho
{
    public class TAG_BIO_DURESS
    {
        private static string TAG_BIO_DATA_DURESS_TLV = "38";
        private static int maxLength = 170;

        public static string GetTAG_BIO_DATA_DURESS(string TEMPLATE)
        {
            string tagBioDataDuress = "";

            byte[] TemplateBytes = HexEncoding.stringToBytes(TEMPLATE);

            // A 200-byte template keeps 170 bytes, giving an outer length of 173 and an inner
            // length of 170.
            if (TemplateBytes.Length > maxLength)
            {
                TemplateBytes = TemplateBytes.Take(maxLength).ToArray();
            }

            string tagBioDataDuressBytesHex = "";

            for (int i = 0; i < TemplateBytes.Length; i++)
            {
                Int32 code = Convert.ToInt32(TemplateBytes[i]);
                tagBioDataDuressBytesHex += code.ToString("X2");
            }

            tagBioDataDuress = TAG_BIO_DATA_DURESS_TLV + TLV.formatLengthLittleEndian(TemplateBytes.Length + 3) + "02" + TLV.formatLengthLittleEndian(TemplateBytes.Length) + tagBioDataDuressBytesHex;

            return tagBioDataDuress;
        }
    }
}
