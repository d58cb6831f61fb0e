/*
 * Holds plain data with no logic of its own. Lowercase classes carry commands, enrolment replies,
 * print requests and validation replies as string fields. PACSData holds one card number in
 * several display forms along with its length, unused-bit count, message and detected type.
 * PrintQueueJob bundles a single card print job: name, type, master ID, front and back images,
 * encode text and status.
 */
using System;

namespace PortalPluginsManager.Models
{
    //classes for json 
    public class command
    {
        /// <summary>
        /// Every field is a string, even those named like numbers, flags or dates. Any parsing or
        /// range check therefore falls to the code that reads them.
        /// </summary>
        public string enrollType;
        public string validatePlugin;
        public string formatType;
        public string consolidate;
        public string qualityThreshold;
        public string coderAlgorithm;
        public string juvenileMode;
        public string acceptBadQualityEnrollment;
        public string compressed;
        public string compressedSize;
        public string masterId;
        public string tagId;
        public string cardId;
        public string printType;
        public string tagCode;
        public string tagholderName;
        public string tagPin;
        public string template1;
        public string template2;
        public string templateDuress;
        public string tagCardMode;
        public string expiryDate;
        public string writeCardData;
        public string tagBioPin;
        public string standardWiegand;
    }
    public class response
    {
        /// <summary>
        /// The same enrollType string field also appears in printResponse, cardPrinting and
        /// validateResponse.
        /// </summary>
        public string enrollType;
        public string enrollData;
    }
    public class printResponse
    {
        public string enrollType;
        public string masterId;
        public string tagCode;
        public string tagType;
        public string printType;
        public string status;
    }
    public class cardPrinting
    {
        public string enrollType;
        public string masterId;
        public string tagId;
        public string cardId;
        public string printerName;
        public string printerType;
        public string timeout;
    }
    public class validateResponse
    {
        public string enrollType;
        public string validatePlugin;
    }

    //classes for HID CardPlugin
    public class PACSData
    {
        /// <summary>
        /// Card id FC eg. 123,456
        /// </summary>
        public string CID_FC { get; set; }

        /// <summary>
        /// Card id eg. 123456
        /// </summary>
        public string CardNumber { get; set;} 

        /// <summary>
        /// PACS FC and CID eg. 123,000456
        /// </summary>
        public string PACS { get; set; } 

        /// <summary>
        /// Display with full parity eg. 123,011501456
        /// </summary>
        public string PACSFullParity { get; set; }

        /// <summary>
        /// Full length of PACS String
        /// </summary>
        public int PACSLength { get; set; } 

        /// <summary>
        /// Sum of Unused bits
        /// </summary>
        public int PACSUnusedBits { get; set; }

        /// <summary>
        /// Messages 
        /// </summary>
        public string PACSMessage { get; set; } 

        /// <summary>
        /// A plain string kept beside DetectedCardType, which holds the card type as an enum value.
        /// </summary>
        public string Card_Type { get; set; }

        /// <summary>
        /// Type of card detected eg. HID34bit, HID37bit or HID26bit
        /// </summary>
        public HID.CardBitLengthCheckEnum DetectedCardType { get; set;
        }
    }

    //classes for FargoPrinter.cs
    public class PrintQueueJob
    {
        /// <summary>
        /// Private backing fields, each exposed through the lowercase property of the same name.
        /// </summary>
        private String PrintJobName;
        private FargoPrintStatus PrintJobStatus;
        private FargoPrintJobTypeEnum PrintJobType;
        private int MasterID;
        /// <summary>
        /// Only a reference to the image is kept; this class neither copies nor disposes it.
        /// </summary>
        private System.Drawing.Image CardFrontImage;
        private System.Drawing.Image CardBackImage;
        private string MagEncodeMsg;

        // constructors
        public PrintQueueJob(String printJobName, 
            FargoPrintJobTypeEnum printJobType, 
            int masterID, System.Drawing.Image cardFrontImage, 
            System.Drawing.Image cardBackImage, string magEncodeMsg, 
            FargoPrintStatus printJobStatus)
        {
            // Stores every argument as given, with no null or range checks.
            PrintJobName = printJobName;
            PrintJobType = printJobType;
            MasterID = masterID;
            CardFrontImage = cardFrontImage;
            CardBackImage = cardBackImage;
            MagEncodeMsg = magEncodeMsg;
            PrintJobStatus = printJobStatus;
        }

        /// <summary>
        /// Leaves every field at its default: null name, images and message, a master ID of 0, and
        /// both enum fields at the value 0.
        /// </summary>
        public PrintQueueJob()
        {
        }


        // getter setters
        public string printJobName
        {
            // Each accessor passes values straight through without validation, so null or any
            // other value is accepted.
            get { return PrintJobName; }
            set { PrintJobName = value; }
        }
        public FargoPrintJobTypeEnum printJobType
        {
            get { return PrintJobType; }
            set { PrintJobType = value; }
        }
        public int masterID
        {
            get { return MasterID; }
            set { MasterID = value; }
        }
        public System.Drawing.Image cardFrontImage
        {
            get { return CardFrontImage; }
            set { CardFrontImage = value; }
        }
        public System.Drawing.Image cardBackImage
        {
            get { return CardBackImage; }
            set { CardBackImage = value; }
        }
        public string magEncodeMsg
        {
            get { return MagEncodeMsg; }
            set { MagEncodeMsg = value; }
        }
        public FargoPrintStatus printJobStatus
        {
            get { return PrintJobStatus; }
            set { PrintJobStatus = value; }
        }
    }
}
