/*
 * Turns a JSON command from the web page into a hardware job and returns the JSON answer to it.
 * Command picks the device by enrollType. The fingerprint jobs show a capture form on an STA
 * thread of their own and wait for it to close. The MDE job reads a tag through the serial
 * reader's configuration dialog, and the omnikey job reads, and may write, the card on the first
 * PC/SC reader. Each job returns a record of colon-separated key=value pairs ending in a
 * semicolon, which Answer wraps with the enrollType; the printer's scan jobs reuse ReadCard and
 * its helpers.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using PortalPluginsManager.biometrics.morpho;
using PortalPluginsManager.HID;
using PortalPluginsManager.Models;
using PortalPluginsManager.Printing;
using Sagem.MorphoKit;

namespace PortalPluginsManager.Messages
{
    public static class CommandMessages
    {
        /// <summary>
        /// Runs the job that enrollType names and returns the JSON answer for the web page.
        /// </summary>
        public static string Command(string enrollType, string message)
        {
            // The command is parsed once for every case, and the print job parses the message
            // again on its own.
            command cmd = ParseHelpers.ParseSingleJSON<command>(message);
            string number, cardType;
            switch (enrollType)
            {
                case "morpho":
                    return Answer(enrollType, Morpho(cmd));
                case "suprema":
                    return Answer(enrollType, Suprema(cmd));
                case "mde":
                    return Answer(enrollType, Mde(cmd));
                case "omnikey":
                    // Only the enrollData text goes into the answer, so the card number and type
                    // are discarded here.
                    return Answer(enrollType, ReadCard(cmd, out number, out cardType));
                case "print":
                    // Print builds its own JSON answer, so its result is returned without Answer's
                    // wrapper.
                    return FargoPrinter.Print(message);
                default:
                    // There is no capture code for this scanner, so it answers as a job that gave
                    // nothing.
                    validateResponse response = new validateResponse();
                    response.enrollType = enrollType;
                    response.validatePlugin = "notvalid";
                    return JsonConvert.SerializeObject(response);
            }
        }

        private static string Answer(string enrollType, string enrollData)
        {
            response answer = new response();
            answer.enrollType = enrollType;
            answer.enrollData = enrollData;
            return JsonConvert.SerializeObject(answer);
        }

        /// <summary>
        /// format is written by its ToString, so an enum value appears as its member name.
        /// </summary>
        private static string EmptyRecord(object format)
        {
            return ":data=0:formatType=" + format + ":templateQuality=0;";
        }

        private static string Morpho(command cmd)
        {
            // The parsed enums are cast to the SDK's TemplateFormat and CoderAlgorithm, so each
            // pair must share the same numeric values.
            MorphoFormatEnum format = ParseHelpers.ParseEnum<MorphoFormatEnum>(cmd.formatType);
            MorphoCoderAlgorithmEnum coder = ParseHelpers.ParseEnum<MorphoCoderAlgorithmEnum>(cmd.coderAlgorithm);
            // The Convert calls throw on text that is not a boolean or a number. They run inside
            // create, on the form thread, so such a failure is logged there and the empty record
            // is returned instead.
            return Capture(() => new MorphoCaptureForm((TemplateFormat)format, Convert.ToBoolean(cmd.consolidate),
                Convert.ToInt32(cmd.qualityThreshold), (CoderAlgorithm)coder, Convert.ToBoolean(cmd.juvenileMode),
                Convert.ToBoolean(cmd.acceptBadQualityEnrollment), Convert.ToBoolean(cmd.compressed),
                Convert.ToInt32(cmd.compressedSize)), form => form.MorphoTemplate) ?? EmptyRecord(format);
        }

        private static string Suprema(command cmd)
        {
            SupremaFormatEnum format = ParseHelpers.ParseEnum<SupremaFormatEnum>(cmd.formatType);
            // The form takes the numeric value of the parsed format as its template type.
            return Capture(() => new SupremaCaptureForm((int)format), form => form.SupremaTemplate) ?? EmptyRecord(format);
        }

        /// <summary>
        /// Shows a capture form modally on a UI thread of its own and returns its record, or null
        /// when it captured nothing.
        /// </summary>
        private static string Capture<T>(Func<T> create, Func<T, string> record) where T : System.Windows.Forms.Form
        {
            // template is written on the form thread and read only after Join, so the caller sees
            // its final value.
            string template = null;
            Thread ui = new Thread(() =>
            {
                try
                {
                    using (T form = create())
                    {
                        form.ShowDialog();
                        // record reads the result after the dialog closes. If it gives null, the
                        // caller falls back to EmptyRecord.
                        template = record(form);
                    }
                }
                catch (Exception e)
                {
                    PluginHelpers.LogException(DateTime.Now.ToString(), typeof(T).Name + " failed: " + e.Message, EventLogEntryType.Information);
                }
            });
            // Windows Forms dialogs need a single-threaded apartment, which is why a dedicated
            // thread is used rather than the caller's.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Join blocks the calling thread for as long as the dialog stays open.
            ui.Join();
            return template;
        }

        /// <summary>
        /// Reads the tag on the MDE reader with the settings saved by its configuration dialog.
        /// </summary>
        private static unsafe string Mde(command cmd)
        {
            MDEFormatEnum format = ParseHelpers.ParseEnum<MDEFormatEnum>(cmd.formatType);
            string tags;
            // cmdReadTag returns a character pointer, and new string copies its text up to the
            // terminating null; that pointer is why the method is unsafe.
            using (SerialCommDll.ConfigForm reader = new SerialCommDll.ConfigForm("PortalPluginsManager"))
                tags = new string(reader.cmdReadTag());

            // "L:<125 kHz code>;H:<13.56 MHz code>"
            string[] codes = tags.Split(';');
            // The reply must contain a ';', with each part at least two characters long, or the
            // indexing or Substring throws. For example, "L:1234;H:ABCD" gives low 1234 and high
            // ABCD.
            string low = codes[0].Substring(2);
            string high = codes[1].Substring(2);
            // Any format other than LOW_TAG or HIGH_TAG sends both codes, low first, joined by a
            // comma, as in "1234,ABCD".
            string data = format == MDEFormatEnum.LOW_TAG ? low : format == MDEFormatEnum.HIGH_TAG ? high : low + "," + high;
            return ":data=" + data + ":formatType=" + format + ";";
        }

        /// <summary>
        /// Reads the card on the first PC/SC reader and, when writeCardData is "true" and the card
        /// is a Seos card, writes the message's tag data to it. Returns the enrollData text; number
        /// and cardType stay empty and UNKNOWN when no card is read. The print job's scans use it
        /// too.
        /// </summary>
        internal static string ReadCard(command cmd, out string number, out string cardType)
        {
            // These are set before anything can fail so every return leaves both out values
            // defined. The printer's scan treats an empty number as meaning no card was read.
            number = "";
            cardType = "UNKNOWN";
            using (SmartCardManager manager = new SmartCardManager())
            {
                ArrayList readers = null;
                try
                {
                    // If the context cannot be established, readers stays null and the method
                    // reports that no reader was found rather than throwing.
                    if (manager.EstablishContext(SCardContextScope.User))
                        readers = SmartCardHelpers.GetPCSCReaders(manager);
                }
                catch (Exception e)
                {
                    PluginHelpers.LogException(DateTime.Now.ToString(), "Omnikey - smart card service unavailable: " + e.Message, EventLogEntryType.Information);
                }
                if (readers == null || readers.Count == 0)
                    return "Error - No card reader found";

                try
                {
                    // Only the first reader in the list is used. Shared mode leaves the reader
                    // open to other applications, and either T=0 or T=1 is accepted.
                    if (!manager.Connect((string)readers[0], SCardAccessMode.Shared, SCardProtocolIdentifiers.T0 | SCardProtocolIdentifiers.T1))
                        return "Error - No card on the reader";
                }
                catch (Exception)
                {
                    return "Error - No card on the reader";
                }

                try
                {
                    byte[] atr;
                    SCardReaderState state;
                    SCardProtocolIdentifiers protocol;
                    // Only the answer to reset is used below.
                    manager.Status(out atr, out state, out protocol);
                    cardType = CardType(atr);
                    // The read call chosen for this card type is invoked at once. A failed PACS
                    // read puts its message into number in place of a card number.
                    number = CardNumberReader(manager, cardType, cmd.standardWiegand == "true")();
                    // For example, number 1234 on a card of unknown type gives
                    // ":data=1234:cardType=UNKNOWN;".
                    string enrollData = ":data=" + number + ":cardType=" + cardType + ";";

                    // writeCardData must be exactly the text "true", and only a card matching the
                    // Seos entry of ATRList is written.
                    if (cmd.writeCardData == "true" && cardType == nameof(ATRList.ISO_14443_TYPE_B_ICLASS_SEOS))
                    {
                        TLV tlv = new TLV(cmd.tagCode, cmd.tagholderName, cmd.template1, cmd.template2,
                            ParseHelpers.ParseEnum<TLV_TAG_CARD_MODE>(cmd.tagCardMode), cmd.expiryDate,
                            cmd.templateDuress, cmd.tagPin, cmd.tagBioPin);
                        // The write's result text is appended directly after the record, and the
                        // printer's write jobs look for its success message there.
                        enrollData += manager.WriteSeosCustomData(tlv.entireTLV, true);
                        if (tlv.StatusMessages != "")
                            enrollData += " " + tlv.StatusMessages;
                    }
                    return enrollData;
                }
                catch (Exception e)
                {
                    // Any failure while reading or writing becomes an "Error - " text. number and
                    // cardType keep whatever was set before the failure.
                    return "Error - " + e.Message;
                }
                finally
                {
                    // Once the connect succeeds, this runs on every path, including the successful
                    // return. LeaveCard leaves the card as it is.
                    manager.Disconnect(SCardDisposition.LeaveCard);
                }
            }
        }

        /// <summary>
        /// The name of the ATRList entry that holds this answer to reset, or UNKNOWN.
        /// </summary>
        internal static string CardType(byte[] atr)
        {
            // The ATR is compared as the hex text that ByteArrayToString produces, so ATRList's
            // public fields must be static strings written in exactly that form.
            string atrHex = PluginHelpers.ByteArrayToString(atr);
            // If two fields hold the same ATR, whichever one GetFields returns first gives the
            // name.
            FieldInfo entry = typeof(ATRList).GetFields().FirstOrDefault(field => (string)field.GetValue(null) == atrHex);
            return entry == null ? "UNKNOWN" : entry.Name;
        }

        /// <summary>
        /// The call that reads the number of this type of card. A PACS read that fails gives its
        /// error message instead of a number.
        /// </summary>
        internal static Func<string> CardNumberReader(SmartCardManager manager, string cardType, bool standardWiegand)
        {
            // The case labels are ATRList field names, the same names CardType returns, and any
            // other type, UNKNOWN included, falls through to the CSN read.
            switch (cardType)
            {
                case nameof(ATRList.ISO_14443_TYPE_A_MIFARE_1K):
                case nameof(ATRList.ISO_14443_TYPE_A_MIFARE_4K):
                case nameof(ATRList.ISO_14443_TYPE_A_MIFARE_ULTRALIGHT):
                case nameof(ATRList.FELICA):
                    // The read only happens when the caller invokes the returned Func, so the card
                    // connection must still be open at that point.
                    return manager.GetFelicaMifareUID1K4K;
                case nameof(ATRList.ISO_15693_ICODE):
                    return manager.GetICodeUID;
                case nameof(ATRList.HID_Proximity):
                case nameof(ATRList.ISO_15693_PICOPASS_2KS):
                case nameof(ATRList.ISO_15693_ICLASS_16K_CL):
                case nameof(ATRList.ISO_15693_ICLASS_PICOPASS_32KS):
                case nameof(ATRList.ISO_14443_TYPE_B_ICLASS_SEOS):
                    // The PACS read needs standardWiegand, so it is wrapped in a lambda to fit
                    // Func<string>.
                    return () =>
                    {
                        PACSData pacs = manager.getPACS(standardWiegand);
                        // Only the exact message "Success" counts as success; any other message is
                        // returned in place of the number.
                        return pacs.PACSMessage == "Success" ? pacs.PACS : pacs.PACSMessage;
                    };
                default:
                    return manager.GetSlimTagCSN;
            }
        }
    }
}
