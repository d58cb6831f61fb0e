/*
 * Drives a magnetic stripe reader/writer over a serial port. It sends hex command strings and
 * polls the port's accumulated data stream for a status byte. Each public operation finds the port
 * by its description, opens it and sends ESC plus a command code. It then polls once a second
 * until a known success or error code arrives or its passes run out, and closes the port; all
 * operations except Init_Comms send a reset just before closing. parseDataResponse takes the
 * status code from the end of the stream, and isError and getStatusMessage classify it.
 * cleanupDataResponse and the three track parsers split a read into per-track text, and
 * MagAPIState records the latest operation's stage or outcome.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Management;
using System.IO.Ports;

using PortalPluginsManager.Utils;


#endregion

namespace PortalPluginsManager.Magstripe
{
    class MSR206U : System.IDisposable
    {
        /// <summary>
        /// Sent as two decimal digits after ERASE_CARD; for example, ERASE_CARD_TRACKS1_3 (5) gives
        /// the command "1B6305".
        /// </summary>
        public enum ERASE_TRACKS
        {
            ERASE_CARD_TRACK1 = 0,
            ERASE_CARD_TRACK2 = 2,
            ERASE_CARD_TRACK3 = 4,
            ERASE_CARD_TRACKS1_2 = 3,
            ERASE_CARD_TRACKS1_3 = 5,
            ERASE_CARD_TRACKS2_3 = 6,
            ERASE_CARD_TRACKS1_2_3 = 7,
        }; 

        /// <summary>
        /// Every command starts with this escape byte, and parseDataResponse expects it just before
        /// the status byte in a reply.
        /// </summary>
        public const string CONTROL_ESCAPE = "1B";
        public const string READ_DATA = "72";
        public const string WRITE_DATA = "77";
        //start/end fields have control character as part of the field.
        public const string WRITE_DATA_START_FIELD = "1B73";
        public const string WRITE_DATA_ENDING_FIELD = "3F1C";
        /// <summary>
        /// Sent first by Init_Comms and Get_HiLoCo, and after the poll loop of the read, write,
        /// erase and coercivity operations.
        /// </summary>
        public const string RESET_DEVICE = "61";
        public const string COMMS_TEST = "65";
        public const string ALL_LED_OFF = "81";
        public const string ALL_LED_ON = "82";
        public const string GREEN_LED_ON = "83";
        public const string YELLOW_LED_ON = "84";
        public const string RED_LED_ON = "85";
        public const string SENSOR_TEST = "86";
        public const string RAM_TEST = "87";
        public const string SET_LEADING_ZERO = "7A";
        public const string CHECK_LEADING_ZERO = "6C";
        public const string ERASE_CARD = "63";
        public const string SELECT_BPI_TRACK2 = "62";
        public const string READ_RAW_DATA = "6D";
        public const string WRITE_RAW_DATA = "6E";
        public const string GET_DEVICE_MODEL = "74";
        public const string GET_FIRMWARE_VERSION = "76";
        public const string SET_HICO = "78";//includes yellow flash
        public const string SET_LOCO = "79";//includes red flash
        public const string GET_HICO_OR_LOCO_STATUS = "64";
        public const string SET_BPC = "6F";
        
        public const string DATA_START_FIELD = "1B73";
        /// <summary>
        /// This read trailer ends with ESC and the success code, so cleanupDataResponse removes the
        /// status together with the trailer.
        /// </summary>
        public const string DATA_END_FIELD = "3F1C1B30";
        /// <summary>
        /// Leading sentinels stripped from track text: "25" for track 1 and "3B" for tracks 2 and
        /// 3. The trailing "3F" is cut by position, whatever those two characters are.
        /// </summary>
        public const string CARD_DATA_TRACK1_BEGIN = "25";
        public const string CARD_DATA_TRACK_2_3_BEGIN_DELIMITER = "3B";        
        public const string CARD_DATA_FORMAT_END_DELIMITER = "3F";
        /// <summary>
        /// Per-track markers used both to build write commands and to split read replies; parsing
        /// relies on them appearing in the order 1, 2, 3.
        /// </summary>
        public const string CARD_DATA1_FORMAT_START = "1B01";
        public const string CARD_DATA2_FORMAT_START = "1B02";
        public const string CARD_DATA3_FORMAT_START = "1B03";

        /// <summary>
        /// Status codes compared with the last byte returned by parseDataResponse. Any other code
        /// neither stops a poll loop as success nor as an error.
        /// </summary>
        public const string OPERATION_SUCCESS = "30";
        public const string COMMS_TEST_SUCCESS = "79";
        public const string GENERAL_SUCCESS = "00";
        public const string WRITE_OR_READ_ERROR = "31";
        public const string COMMAND_FORMAT_ERROR = "32";
        public const string INVALID_COMMAND_ERROR = "34";
        public const string INVALID_CARD_SWIPE_IN_WRITE_MODE_ERROR = "39";
        public const string ERASE_ERROR = "41";
       
        private Boolean m_fDisposed;

        /// <summary>
        /// Public stage or result of the most recent operation, set by each public method when it
        /// starts and when it finishes. Only Read_Data changes it on timeout; every other poll loop
        /// that times out leaves the starting stage in place.
        /// </summary>
        public MagStripeStatus.magStripeStatus MagAPIState = MagStripeStatus.magStripeStatus.WaitingToInitialize;

        /// <summary>
        /// A single port object reused by every operation; _Dispose sets it to null.
        /// </summary>
        private COMPortManager comm = new COMPortManager();

        /// <summary>
        /// Selects hex transmission, so every command below is written as a string of hex digits.
        /// openPort later sets the port name and applies the line settings again.
        /// </summary>
        public MSR206U()
        {
            m_fDisposed = false;
            //Default values
            comm.CurrentTransmissionType = COMPortManager.TransmissionType.Hex;
            comm.Parity = "None";
            comm.StopBits = "One";
            comm.DataBits = "8";
            comm.BaudRate = "9600";
        }

        //Destructor
        ~MSR206U()
        {
            //Call the private Dispose(bool) helper and indicate
            //that we are not disposing
            _Dispose(false);
        }

        //Private implementation.
        private void _Dispose(bool fDisposing)
        {
            // Closes and disposes the port at most once; setting comm to null makes a repeated
            // call skip this block.
            if (comm != null)
            {
                if (!comm.IsDisposed)
                {
                    comm.ClosePort();
                    comm.Dispose();
                }
                comm = null;
            }

            m_fDisposed = true;
        }


        //Implement IDisposable. Do not make this method
        //virtual. A derived class should not be
        //able to override this method.
        public void Dispose()
        {
            // Disposal releases only the serial port and sets the disposed flag.
            _Dispose(true);
            //This object will be cleaned up by the Dispose method.
            //Therefore, you should call GC.SupressFinalize to
            //take this object off the finalization queue
            //and prevent finalization code for this object
            //from executing a second time.
            GC.SuppressFinalize(this);
        }


        public Boolean IsDisposed
        {
            get { return m_fDisposed; }
        }

        /// <summary>
        /// Picks the port whose description contains "MSR206"; if several match, the last one
        /// listed wins. Returns false when none matches, and otherwise the result of opening that
        /// port.
        /// </summary>
        private Boolean openPort()
        {
            string maglowerPort = null;

            List<COMPortInfo> comPorts = COMPortInfo.GetCOMPortsInfo();

            foreach (COMPortInfo item in comPorts)
            {
                if (item.Description.Contains("MSR206"))
                {
                    maglowerPort = item.Name;
                }
            }

            if (maglowerPort != null)
            {
                comm.PortName = maglowerPort;

                comm.Parity = "None";
                comm.StopBits = "One";
                // Every open re-applies 9600 baud, 8 data bits, no parity and one stop bit, the
                // same values as the constructor defaults.
                comm.DataBits = "8";
                comm.BaudRate = "9600";

                return comm.OpenPort();
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Ignores msg and reads the live stream instead; braces and spaces are stripped so only
        /// hex digits remain. For "{1B 30}" the result is "30". A status follows an escape, so a
        /// stream that does not end with one (card data still arriving) gives "".
        /// </summary>
        private String parseDataResponse(String msg)
        {
            String parsedData = "";

            parsedData = comm.DataStream.ToString();
            parsedData = parsedData.Replace("{", "").Replace("}", "").Replace(" ", "");

            int length = parsedData.Length;
            // Needs at least two bytes and ESC in the second-to-last position. For example,
            // "1B7331" yields "" because "73" precedes the last byte.
            if (length < 4 || parsedData.Substring(length - 4, 2) != CONTROL_ESCAPE)
            {
                return "";
            }
            // The last two hex digits are the status code that callers compare with the constants.
            parsedData = parsedData.Substring(length - 2, 2);

            return parsedData;
        }

        /// <summary>
        /// Expects the full read reply. For example, "1B73 1B01 … 1B02 … 1B03 … 3F1C1B30" loses its
        /// four-digit start field and eight-digit trailer, and each track slice is then converted
        /// from hex to text. A stream too short for these removals throws, and Read_Data catches
        /// the exception.
        /// </summary>
        private String[] cleanupDataResponse(String msg)
        {
            String[] tracks = new String[3];

            msg = msg.Replace("{", "").Replace("}", "").Replace(" ", "");

            //Remove the starting field
            msg = msg.Remove(0, DATA_START_FIELD.Length);
            //Remove the ending field
            msg = msg.Substring(0, msg.Length - DATA_END_FIELD.Length);

            // Each parser searches the same trimmed string for its own markers, so the order of
            // these calls does not matter.
            tracks[0] = HexEncoding.HexStringToAscii(parseTrackData1(msg));
            tracks[1] = HexEncoding.HexStringToAscii(parseTrackData2(msg));
            tracks[2] = HexEncoding.HexStringToAscii(parseTrackData3(msg));

            return tracks;
        }

        /// <summary>
        /// Assumes the track 1 marker sits at the start, so the index of the track 2 marker minus
        /// four equals the track 1 slice length. For example, with "1B01"+"2541423F"+"1B02…" the
        /// slice starts at 4 and the track 2 marker is at 12, giving length 8 and "2541423F". The
        /// trailing "3F" and the leading "25" are then dropped, leaving "4142".
        /// </summary>
        private String parseTrackData1(String msg)
        {
            int trackDataStart = msg.IndexOf(CARD_DATA1_FORMAT_START) + CARD_DATA1_FORMAT_START.Length;
            int trackDataEnd = msg.IndexOf(CARD_DATA2_FORMAT_START) - CARD_DATA2_FORMAT_START.Length;//get end position

            msg = msg.Substring(trackDataStart, trackDataEnd);

            if (msg.Length > 0)
            {
                msg = msg.Remove(msg.Length - CARD_DATA_FORMAT_END_DELIMITER.Length, CARD_DATA_FORMAT_END_DELIMITER.Length);

                if (msg.StartsWith(CARD_DATA_TRACK1_BEGIN))
                {
                    msg = msg.Substring(CARD_DATA_TRACK1_BEGIN.Length, msg.Length - CARD_DATA_TRACK1_BEGIN.Length);
                }
            }

            return msg;
        }

        /// <summary>
        /// Takes the text between the track 2 and track 3 markers, drops its last two hex digits
        /// and, if present, a leading "3B". For example, "3B31323F" becomes "3132".
        /// </summary>
        private String parseTrackData2(String msg)
        {
            int trackDataStart = msg.IndexOf(CARD_DATA2_FORMAT_START) + CARD_DATA2_FORMAT_START.Length;
            int trackDataEnd = msg.IndexOf(CARD_DATA3_FORMAT_START);//get end position

            msg = msg.Substring(trackDataStart, trackDataEnd - trackDataStart);

            if (msg.Length > 0)
            {
                msg = msg.Remove(msg.Length - CARD_DATA_FORMAT_END_DELIMITER.Length, CARD_DATA_FORMAT_END_DELIMITER.Length);

                if (msg.StartsWith(CARD_DATA_TRACK_2_3_BEGIN_DELIMITER))
                {
                    msg = msg.Substring(CARD_DATA_TRACK_2_3_BEGIN_DELIMITER.Length, msg.Length - CARD_DATA_TRACK_2_3_BEGIN_DELIMITER.Length);
                }
            }

            return msg;
        }

        /// <summary>
        /// Takes everything after the track 3 marker up to the end of the already-trimmed reply,
        /// then trims it the same way as track 2.
        /// </summary>
        private String parseTrackData3(String msg)
        {
            int trackDataStart = msg.IndexOf(CARD_DATA3_FORMAT_START) + CARD_DATA3_FORMAT_START.Length;

            msg = msg.Substring(trackDataStart, msg.Length - trackDataStart);

            if (msg.Length > 0)
            {
                msg = msg.Remove(msg.Length - CARD_DATA_FORMAT_END_DELIMITER.Length, CARD_DATA_FORMAT_END_DELIMITER.Length);

                if (msg.StartsWith(CARD_DATA_TRACK_2_3_BEGIN_DELIMITER))
                {
                    msg = msg.Substring(CARD_DATA_TRACK_2_3_BEGIN_DELIMITER.Length, msg.Length - CARD_DATA_TRACK_2_3_BEGIN_DELIMITER.Length);
                }
            }

            return msg;
        }

        /// <summary>
        /// Only the five listed error codes return true. An empty or unrecognised code returns
        /// false, so the poll loops keep waiting rather than stopping.
        /// </summary>
        private Boolean isError(String code)
        {
            Boolean goToError = false;

            if (code == WRITE_OR_READ_ERROR ||
                code == INVALID_COMMAND_ERROR ||
                code == INVALID_CARD_SWIPE_IN_WRITE_MODE_ERROR ||
                code == COMMAND_FORMAT_ERROR ||
                code == ERASE_ERROR)
            {
                goToError = true;

            }
            else if (code == OPERATION_SUCCESS ||
                    code == COMMS_TEST_SUCCESS ||
                    code == GENERAL_SUCCESS)
            {
                goToError = false;
            }

            return goToError;
        }

        /// <summary>
        /// Maps a status code to text for the user. Any code without its own branch, ERASE_ERROR
        /// included, gets the unknown-error text.
        /// </summary>
        private String getStatusMessage(String code)
        {
            if (code == WRITE_OR_READ_ERROR)
            {
               return "A write or read error has occured!";
            }
            else if (code == INVALID_COMMAND_ERROR)
            {
                return "An invalid command error has occured!";
            }
            else if (code == INVALID_CARD_SWIPE_IN_WRITE_MODE_ERROR)
            {
                return "An invalid card swipe when in write mode error has occured";
            }
            else if (code == COMMAND_FORMAT_ERROR)
            {
                return "A command format error error has occured";
            }
            else if (code == OPERATION_SUCCESS)
            {
                return "Operation successful";
            }
            else if (code == COMMS_TEST_SUCCESS)
            {
                return "Communications successful";
            }
            else if (code == GENERAL_SUCCESS)
            {
                return "Operation successful";
            }
            else
            {
                return "An unknown error has occured";
            }
        }

        /// <summary>
        /// Method to initialize the MSR206 settings, etc.
        /// </summary>
        /// <returns>A status message.</returns>
        public Boolean Init_Comms()
        {
            Boolean goodStatus = false;

            // Sends a reset, waits one second, then sends the comms test and polls up to five
            // times, one second apart. On success it sends the HiCo command and sets the state to
            // WaitingForCommand. A timeout returns false and leaves the state at
            // TryingToInitialize; the port is closed without a trailing reset.
            MagAPIState = MagStripeStatus.magStripeStatus.TryingToInitialize;

            //initialize the port
            if (openPort())
            {
                comm.WriteData(CONTROL_ESCAPE + RESET_DEVICE);

               System.Threading.Thread.Sleep(1000);

                comm.WriteData(CONTROL_ESCAPE + COMMS_TEST); //Send Comms Test

                String status = "";
                int time = 5;

                do
                {
                    //Max response is {1b 79 XX}XX == Error
                    if (comm.DataStream.ToString().Length > 3)
                    {
                        // The length guard above skips parsing until at least four characters have
                        // arrived. Even after that, parseDataResponse returns "" until ESC
                        // precedes the last byte.
                        status = parseDataResponse(comm.DataStream.ToString());

                        if (status == COMMS_TEST_SUCCESS)
                        {
                            comm.WriteData(CONTROL_ESCAPE + SET_HICO);
                            System.Threading.Thread.Sleep(1000);
                            goodStatus = true;

                            MagAPIState = MagStripeStatus.magStripeStatus.WaitingForCommand;

                            // Setting time to 0 ends the loop after this pass: the decrement makes
                            // it -1, though the one-second sleep below still runs.
                            time = 0; //Exit while loop
                        }
                        else if (isError(status))
                        {
                            goodStatus = false;

                            MagAPIState = MagStripeStatus.magStripeStatus.InitError;
                            time = 0; //Exit while loop
                        }
                    }

                    // time counts down once per pass, so a loop that never sees a known code stops
                    // after five passes, about five seconds.
                    time--;
                    System.Threading.Thread.Sleep(1000);
                } while (time > 0);

                //Deinitialize the port
                comm.ClosePort();
            }
            else
            {
                goodStatus = false;
                MagAPIState = MagStripeStatus.magStripeStatus.Error;
            }
            return goodStatus;
        }

        /// <summary>
        /// Read data from the magnetic stripe.
        /// </summary>
        /// <returns>An array of track data</returns>
        public String[] Read_Data()
        {
            Boolean goodStatus = false;
            String[] tracks = new String[3];

            // Waits up to ten one-second polls for a swipe. On success the track strings come from
            // cleanupDataResponse, and on a device error tracks[0] carries the message. On timeout
            // all three entries stay null.
            MagAPIState = MagStripeStatus.magStripeStatus.ReadingTrackData;

            try
            {
                //initialize the port
                if (openPort())
                {
                    comm.WriteData(CONTROL_ESCAPE + READ_DATA);

                    String status = "";
                    int time = 10;

                    do
                    {
                        if (comm.DataStream.ToString().Length > 3)
                        {
                            status = parseDataResponse(comm.DataStream.ToString());

                            if (status == OPERATION_SUCCESS)
                            {
                                goodStatus = true;

                                // The whole stream is parsed, not just the status, because the
                                // swiped card data sits in it ahead of the trailer.
                                tracks = cleanupDataResponse(comm.DataStream.ToString());

                                MagAPIState = MagStripeStatus.magStripeStatus.WaitingForCommand;
                                time = 0;
                            }
                            else if (isError(status))
                            {
                                goodStatus = false;

                                tracks[0] = getStatusMessage(status);

                                MagAPIState = MagStripeStatus.magStripeStatus.ReadError;
                                time = 0;
                            }
                        }

                        time--;
                        System.Threading.Thread.Sleep(1000);
                    } while (time > 0);

                    // A reset is sent after every read attempt, whether or not it succeeded,
                    // before the port is closed.
                    comm.WriteData(CONTROL_ESCAPE + RESET_DEVICE);
                    //Deinitialize the port
                    comm.ClosePort();

                    // With no success code the final state is CardNoData, which also replaces a
                    // ReadError set inside the loop.
                    if (!goodStatus)
                    {
                        MagAPIState = MagStripeStatus.magStripeStatus.CardNoData;
                    }
                }
                else
                {
                    tracks[0] = "Failed to open COM Port! Is the MSR206U plugged in?";

                    MagAPIState = MagStripeStatus.magStripeStatus.Error;
                }
            }
            catch
            {
                // Any exception lands here, including a malformed reply in cleanupDataResponse.
                // tracks[0] gets this message, and the other entries keep whatever they held.
                tracks[0] = "Failed, not all track data was returned, possibly a com port error.";

                MagAPIState = MagStripeStatus.magStripeStatus.Error;

                // Leave read mode and close the port, as a read that ends normally does.
                try
                {
                    // A reset that throws is ignored, so the port still gets closed.
                    comm.WriteData(CONTROL_ESCAPE + RESET_DEVICE);
                }
                catch
                {
                }
                comm.ClosePort();
            }

            return tracks;
        }

        /// <summary>
        /// Write data to the magnetic stripe, this function does not choose HiCo or LoCo. Call Set_HiLoCo first before this function.
        /// </summary>
        /// <param name="TK1Dat">Track 1 data.</param>
        /// <param name="TK2Dat">Track 2 data.</param>
        /// <param name="TK3Dat">Track 3 data.</param>
        /// <returns>A status message.</returns>
        public String Write_Data(String TK1Dat, String TK2Dat, String TK3Dat)
        {
            String message = "";

            MagAPIState = MagStripeStatus.magStripeStatus.WritingTrackData;

            //initialize the port
            if (openPort())
            {
                // One hex command: ESC, the write code and the start field, then each track after
                // its marker, then the end field. The track arguments are inserted unchanged, as
                // in the sample below, so TK1Dat "3132" adds "1B013132".
                string fullCommand = CONTROL_ESCAPE + WRITE_DATA +
                                    WRITE_DATA_START_FIELD +
                                    CARD_DATA1_FORMAT_START + TK1Dat +
                                    CARD_DATA2_FORMAT_START + TK2Dat +
                                    CARD_DATA3_FORMAT_START + TK3Dat +
                                    WRITE_DATA_ENDING_FIELD;

                comm.WriteData(fullCommand); //Send Write Data command

                String status = "";
                // Ten one-second polls. A timeout returns "" and leaves the state at
                // WritingTrackData.
                int time = 10;


                // 1B 77 1B 73 1B 01 31 32 33 34 35 36 37 38 39 30 3F 1B 02 41 42 43 44 45 3F 1B 03 36 3F 1C
                //wait for the Results, Max Responce will be {1b 30} b/c if there is an error then we will exit the loop.
                do
                {
                    if (comm.DataStream.ToString().Length > 3)
                    {
                        status = parseDataResponse(comm.DataStream.ToString());

                        if (status == OPERATION_SUCCESS)
                        {
                            message = getStatusMessage(status);

                            MagAPIState = MagStripeStatus.magStripeStatus.WaitingForCommand;

                            time = 0;
                        }
                        else if (isError(status))
                        {
                            message = getStatusMessage(status);

                            MagAPIState = MagStripeStatus.magStripeStatus.WriteError;

                            time = 0;
                        }
                    }

                    time--;
                    System.Threading.Thread.Sleep(1000);
                } while (time > 0);

                // A reset follows the write whatever its outcome.
                comm.WriteData(CONTROL_ESCAPE + RESET_DEVICE);
                //Deinitialize the port
                comm.ClosePort();
            }
            else
            {
                message = "Failed to open COM Port! Is the MSR206U plugged in?";
                MagAPIState = MagStripeStatus.magStripeStatus.Error;
            }

            return message;
        }

        /// <summary>
        /// Erases track data on a card.
        /// </summary>
        /// <param name="eraseTracks">A defined ERASE_TRACKS enum that specifies which tracks to erase.</param>
        /// <returns>A status message</returns>
        public String Erase_Data(ERASE_TRACKS eraseTracks)
        {
            String message = "";

            MagAPIState = MagStripeStatus.magStripeStatus.ErasingTrackData;

            //initialize the port
            if (openPort())
            {
               // The track selector becomes two decimal digits; for example,
               // ERASE_CARD_TRACKS1_2_3 gives "1B6307".
               string fullCommand = CONTROL_ESCAPE + ERASE_CARD + ((int)eraseTracks).ToString("D2");

               comm.WriteData(fullCommand); // Erase tracks

                String status = "";
                // Five polls. A device error sets the generic Error state, and a timeout returns
                // "" and leaves the state at ErasingTrackData.
                int time = 5;

                do
                {
                    if (comm.DataStream.ToString().Length > 3)
                    {
                        status = parseDataResponse(comm.DataStream.ToString());

                        if (status == OPERATION_SUCCESS)
                        {
                            message = getStatusMessage(status);

                            MagAPIState = MagStripeStatus.magStripeStatus.WaitingForCommand;

                            time = 0;
                        }
                        else if (isError(status))
                        {
                            message = getStatusMessage(status);

                            MagAPIState = MagStripeStatus.magStripeStatus.Error;

                            time = 0;
                        }
                    }

                    time--;
                    System.Threading.Thread.Sleep(1000);
                } while (time > 0);

                comm.WriteData(CONTROL_ESCAPE + RESET_DEVICE);
                //Deinitialize the port
                comm.ClosePort();
            }
            else
            {
                message = "Failed to open COM Port! Is the MSR206U plugged in?";
                MagAPIState = MagStripeStatus.magStripeStatus.Error;
            }

            return message;
        }

        /// <summary>
        /// Sets the MSR206's coercivity.
        /// </summary>
        /// <param name="setHigh">
        /// True, set coercivity high.
        /// False, set coercivity low.
        /// </param>
        /// <returns>Returns true on successful command, otherwise false.</returns>
        public Boolean Set_HiLoCo(Boolean setHigh)
        {
            Boolean goodStatus = false;

            // The state reads SettingHiCo when low coercivity is requested as well.
            MagAPIState = MagStripeStatus.magStripeStatus.SettingHiCo;

            //initialize the port
            if (openPort())
            {
                if (setHigh)
                {
                    comm.WriteData(CONTROL_ESCAPE + SET_HICO);
                }
                else
                {
                    comm.WriteData(CONTROL_ESCAPE + SET_LOCO);
                }

                String status = "";
                int time = 5;

                do
                {
                    if (comm.DataStream.ToString().Length > 3)
                    {
                        status = parseDataResponse(comm.DataStream.ToString());

                        // Either GENERAL_SUCCESS or OPERATION_SUCCESS counts as acceptance of the
                        // coercivity command.
                        if (status == GENERAL_SUCCESS || status == OPERATION_SUCCESS)
                        {
                            goodStatus = true;

                            MagAPIState = MagStripeStatus.magStripeStatus.WaitingForCommand;

                            time = 0;
                        }
                        else if (isError(status))
                        {
                            goodStatus = false;

                            MagAPIState = MagStripeStatus.magStripeStatus.CoercivityError;

                            time = 0;
                        }
                    }

                    time--;
                    System.Threading.Thread.Sleep(1000);
                } while (time > 0);

                comm.WriteData(CONTROL_ESCAPE + RESET_DEVICE);
                //Deinitialize the port
                comm.ClosePort();
            }
            else
            {
                goodStatus = false;
                MagAPIState = MagStripeStatus.magStripeStatus.Error;
            }

            return goodStatus;
        }

        public String Get_HiLoCo()
        {
            String message = "";

            // The query also uses the SettingHiCo state while it runs.
            MagAPIState = MagStripeStatus.magStripeStatus.SettingHiCo;

            //initialize the port
            if (openPort())
            {
                // The reset goes out before the query. A reply of "48" or the success code gives
                // "H", "4C" gives "L", and an error or a timeout after five polls gives "".
                comm.WriteData(CONTROL_ESCAPE + RESET_DEVICE);
                comm.WriteData(CONTROL_ESCAPE + GET_HICO_OR_LOCO_STATUS);

                String status = "";
                int time = 5;

                do
                {
                    if (comm.DataStream.ToString().Length > 3)
                    {
                        status = parseDataResponse(comm.DataStream.ToString());

                        if (status == "48" || status == OPERATION_SUCCESS)
                        {
                            message = "H";

                            MagAPIState = MagStripeStatus.magStripeStatus.WaitingForCommand;

                            time = 0;
                        }
                        else if (status == "4C")
                        {
                            message = "L";

                            MagAPIState = MagStripeStatus.magStripeStatus.WaitingForCommand;

                            time = 0;
                        }
                        else if (isError(status))
                        {
                            message = "";

                            MagAPIState = MagStripeStatus.magStripeStatus.CoercivityError;

                            time = 0;
                        }
                    }

                    time--;
                    System.Threading.Thread.Sleep(1000);
                } while (time > 0);

                // As in the other operations, a reset is sent before the port closes, whatever the
                // reply was.
                comm.WriteData(CONTROL_ESCAPE + RESET_DEVICE);
                //Deinitialize the port
                comm.ClosePort();
            }
            else
            {
                message = "Failed to open COM Port! Is the MSR206U plugged in?";

                MagAPIState = MagStripeStatus.magStripeStatus.Error;
            }

            return message;
        }
    }
}
