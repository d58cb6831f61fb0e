/*
 * Wraps the native magnetic stripe library so that each call goes through one method. Each method
 * records progress in MagAPIState, which callers can turn into text with
 * MagStripeStatus.getStatusText. Setup starts with SetMagApiDllPointerHandle, which adds the
 * plugin's magstripe folder to the DLL search path and loads the library. InitAndSetConnect then
 * closes any old link, finds the reader's COM port, opens it, cancels pending work, polls for the
 * firmware version and selects high coercivity. After setup, reads use Start_Read and
 * GetTrackData, writes use Write_Data and Write_GetTrackData, and erases use Erase_Data.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Management;
using Microsoft.Win32;
using magStripeStatus = PortalPluginsManager.Magstripe.MagStripeStatus.magStripeStatus;

namespace PortalPluginsManager.Magstripe
{
    /// <summary>
    /// Each operation sets MagAPIState to an in-progress value before its native call and to a
    /// result value after it. The field therefore reflects only the most recent call, not the
    /// device as a whole.
    /// </summary>
    public class MagAPIManager : IDisposable
    {
        /// <summary>
        /// Becomes true on the first Dispose call and stays true; IsDisposed reads it.
        /// </summary>
        private Boolean m_fDisposed;

        public const int ESC = 0x1B;
        public const int STX = 0x02;
        public const int STX_EN = 0xA2;
        public const int ETX = 0x03;
        /// <summary>
        /// Success code for MSR_InitComm and MSR_ExitComm only. Every other native call here is
        /// compared against OPERATION_SUCCESS instead.
        /// </summary>
        public const int SUCCESS = 0;

        /// <summary>
        /// Negative codes from the library are not mapped one by one. Any result other than the
        /// expected success code is handled as a plain failure.
        /// </summary>
        public const int CODE_CommandErr = -30;
        public const int CODE_ApduLenErr = -32;
        public const int Code_TimeoutErr = -34;
        public const int Code_RetFrameErr = -35;
        public const int Code_SetCommPortErr = -1;

        /// <summary>
        /// Success result (0x30) checked after the cancel, firmware, coercivity, read, track data,
        /// write and erase calls.
        /// </summary>
        public const int OPERATION_SUCCESS = 0x30;

        /// <summary>
        /// Per-track status values; GetTrackData checks only the call's overall return code, not
        /// these.
        /// </summary>
        public const int TrackErr_Blank = 0x71;
        public const int TrackErr_Head = 0x72;
        public const int TrackErr_Tail = 0x73;
        public const int TrackErr_Parity = 0x74;
        public const int TrackErr_LRC = 0x75;
        public const int TrackErr_Timeout = 0x76;


        /// <summary>
        /// Starts at WaitingToInitialize and is overwritten by every operation, including nested
        /// calls inside InitAndSetConnect and Set_LoCo.
        /// </summary>
        public magStripeStatus MagAPIState = magStripeStatus.WaitingToInitialize;

        /// <summary>
        /// Module handle returned by LoadLibrary, where zero means the load failed. The extern
        /// declarations bind by DLL name, so a copy already loaded from the plugin folder is the
        /// one later calls use.
        /// </summary>
        private IntPtr m_Handle;

        private IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [DllImport("MagAPI.dll")]
        internal static extern int MSR_GetDLL_Ver(byte[] rVer);

        [DllImport("MagAPI.dll")]
        internal static extern int MSR_InitComm(string portname, uint baud);

        [DllImport("MagAPI.dll")]
        internal static extern int MSR_ExitComm();


        [DllImport("MagAPI.dll")]
        internal static extern int MSR_Get_Firmware_Version(byte[] version);


        [DllImport("MagAPI.dll")]
        internal static extern int MSR_Read();


        [DllImport("MagAPI.dll")]
        internal static extern int MSR_Write(byte[] TK1Dat, byte[] TK2Dat, byte[] TK3Dat);



        [DllImport("MagAPI.dll")]
        internal static extern int MSR_Get_Write_Erase_Status();


        [DllImport("MagAPI.dll")]
        internal static extern int MSR_Erase(byte mode);


        [DllImport("MagAPI.dll")]
        internal static extern int MSR_DoCancel();


        /// <summary>
        /// Fills three caller-supplied buffers. GetTrackData passes 256 bytes each, while
        /// Write_GetTrackData passes whatever the caller gave it.
        /// </summary>
        [DllImport("MagAPI.dll")]
        internal static extern int MSR_GetTrackData(byte[] TK1Dat, byte[] TK2Dat, byte[] TK3Dat);


        [DllImport("MagAPI.dll")]
        internal static extern int MSR_Set_HiCo();

        [DllImport("MagAPI.dll")]
        internal static extern int MSR_Set_LoCo();

        [DllImport("MagAPI.dll")]
        internal static extern int MSR_CoStatus(byte[] result);


        public MagAPIManager()
        {
            m_fDisposed = false;
        }

        /// <summary>
        /// Only flips the flag, so that IsDisposed reports true; the fDisposing argument does not
        /// change what happens.
        /// </summary>
        private void _Dispose(Boolean fDisposing)
        {
            if (!m_fDisposed)
            {
                // Make sure we never do this again
                m_fDisposed = true;
            }
        }

        public void Dispose()
        {
            _Dispose(true);             // Dispose of this object's managed and unmanaged resources
            GC.SuppressFinalize(this);  // Prevent call to Finalize since we did the cleanup already
        }

        public Boolean IsDisposed
        {
            get { return m_fDisposed; }
        }

        /// <summary>
        /// Set DLL directory to bin folder then get the current pointer for magAPI.dll
        /// </summary>
        /// <returns></returns>
        public Boolean SetMagApiDllPointerHandle()
        {
            Boolean retVal = false;
            try
            {
                // Loading goes ahead only when this call returns true. The folder comes from
                // PluginHelpers.GetPortalPath with the key "magstripe".
                Boolean DLLSetDirectoryFailed = DLLImportHelper.SetDllDirectory(PluginHelpers.GetPortalPath("magstripe"));

                if (DLLSetDirectoryFailed == true)
                {
                    m_Handle = DLLImportHelper.LoadLibrary("MagAPI.dll");
                    // LoadLibrary returns zero on failure; the Win32 error code is then logged and
                    // the state becomes DllImportError.
                    if (m_Handle == System.IntPtr.Zero)
                    {
                        PluginHelpers.LogException(System.DateTime.Now.ToString(), "P/Invoke marshal failed for 'MagAPI.dll' with Error - " + Marshal.GetLastWin32Error().ToString(), System.Diagnostics.EventLogEntryType.Information);
                        MagAPIState = magStripeStatus.DllImportError;
                    }
                    else
                    {
                        // True is returned only when the handle loads. A false result from
                        // SetDllDirectory returns false and leaves MagAPIState untouched.
                        retVal = true;
                        MagAPIState = magStripeStatus.Initialising;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and turned into a false return with DllImportError instead
                // of being rethrown.
                PluginHelpers.LogException(System.DateTime.Now.ToString(), ex.Message, System.Diagnostics.EventLogEntryType.Information);
                MagAPIState = magStripeStatus.DllImportError;
            }

            return retVal;
        }

        /// <summary>
        /// Returns true only when the port opens and the firmware query succeeds. The results of
        /// ExitComm, DoCancel and Set_HiCo do not change the return value, though each of them
        /// overwrites MagAPIState along the way.
        /// </summary>
        public bool InitAndSetConnect()
        {
            bool rtnVal = false;
            MagAPIState = magStripeStatus.Initialising;

            // Closing first means a repeat call starts from a closed port. A failure here does not
            // stop initialisation.
            Boolean exitCommFailure = ExitComm();

            if (InitComm() == true)
            {
                Boolean doCancelFailure = DoCancel();

                // This step can block for one to five seconds because GetFirmwareVersion retries
                // with a one-second sleep.
                if(GetFirmwareVersion() == true)
                {
                    Boolean failure = Set_HiCo();
                    rtnVal = true;
                    // Ready is written last and replaces whatever Set_HiCo left, even
                    // CoercivityError.
                    MagAPIState = magStripeStatus.Ready;
                }
                else
                {
                    rtnVal = false;
                    MagAPIState = magStripeStatus.InitError;
                }
            }
            else
            {
                rtnVal = false;
                MagAPIState = magStripeStatus.InitError;
            }

            return rtnVal;
        }

        public Boolean ExitComm()
        {
            Boolean retVal = false;            
            MagAPIState = magStripeStatus.ExitingComm;

            // Compared against SUCCESS (0), like MSR_InitComm, not against OPERATION_SUCCESS.
            int ret = MSR_ExitComm();
            if (ret == SUCCESS)
            {
                retVal = true;
                MagAPIState = magStripeStatus.WaitingForCommand;
            }
            else
            {
                retVal = false;
                MagAPIState = magStripeStatus.ExitError;
            }

            return retVal;
        }

        private Boolean InitComm()
        {
            Boolean retVal = false;
            string comPort = string.Empty;

            try
            {
                // Every port whose description contains the model string matches, and the last
                // match in enumeration order wins. If nothing matches, comPort stays empty and the
                // native library is never called.
                foreach (COMPortInfo comPortInfo in COMPortInfo.GetCOMPortsInfo())
                {
                    if (comPortInfo.Description.Contains("MSR206"))
                        comPort = comPortInfo.Name;
                }

                if (string.IsNullOrEmpty(comPort) == false)
                {
                    MagAPIState = magStripeStatus.TryingToInitialize;
                    // The port is always opened at a fixed 9600 baud.
                    var ret = MSR_InitComm(comPort, 9600);

                    if (ret == SUCCESS)
                    {
                        retVal = true;
                        MagAPIState = magStripeStatus.WaitingForCommand;
                    }
                    else
                    {
                        retVal = false;
                        MagAPIState = magStripeStatus.InitError;
                    }
                }
                else
                {
                    retVal = false;
                    MagAPIState = magStripeStatus.InitError;
                }
            }
            catch (Exception)
            {
                // Exceptions from port enumeration or from the native call are swallowed and
                // reported as InitError.
                retVal = false;
                MagAPIState = magStripeStatus.InitError;
            }
            return retVal;
        }

        /// <summary>
        /// Public so callers can stop a pending operation. Set_LoCo and InitAndSetConnect also call
        /// it and ignore its result.
        /// </summary>
        public Boolean DoCancel()
        {
            Boolean retVal = false;
            MagAPIState = magStripeStatus.CancellingPreviousOperation;

            int ret = MSR_DoCancel();

            if (ret == OPERATION_SUCCESS)
            {
                retVal = true;
                MagAPIState = magStripeStatus.WaitingForCommand;
            }
            else
            {
                retVal = false;
                MagAPIState = magStripeStatus.DoCancelError;
            }

            return retVal;
        }

        /// <summary>
        /// retryCount starts at 5 and drops by one per attempt, so at most five attempts run. On
        /// success it is set to 0 and then decremented to -1, which ends the loop. Every pass
        /// sleeps one second, the successful one included, so a first-try success takes about one
        /// second and five failures take about five.
        /// </summary>
        private Boolean GetFirmwareVersion()
        {
            Boolean retVal = false;
            byte[] version = new byte[256];

            MagAPIState = magStripeStatus.GettingFirmwareVersion;

            int retryCount = 5;

            do
                {
                    int ret = MSR_Get_Firmware_Version(version);
                    if (ret == OPERATION_SUCCESS)
                    {
                        retVal = true;

                        // Trailing bytes are trimmed from the 256-byte buffer before the
                        // hex-to-ASCII conversion.
                        version = PortalPluginsManager.Utils.HexEncoding.TrimBytesEnd(version);

                        String tempStr = PortalPluginsManager.Utils.HexEncoding.HexStringToAscii(Utils.HexEncoding.ByteArrayToString(version));

                        MagAPIState = magStripeStatus.WaitingForCommand;
                    }
                    else
                    {
                        retVal = false;
                        MagAPIState = magStripeStatus.GetFirmwareError;
                    }

                    // A failed attempt leaves GetFirmwareErroras the state until the next try
                    // overwrites it.
                    if (retVal == true)
                        retryCount = 0; // set to zero to stop the loop

                    retryCount--;                
                    
                    Thread.Sleep(1000);

                } while (retryCount > 0); // stop the loop

            return retVal;
        }

        /// <summary>
        /// Unlike Set_LoCo, this switches mode without cancelling a pending operation first.
        /// </summary>
        public Boolean Set_HiCo()
        {

            Boolean retVal = false;
            MagAPIState = magStripeStatus.SettingHiCo;

            int ret = MSR_Set_HiCo();

            if (ret == OPERATION_SUCCESS)
            {
                retVal = true;
                MagAPIState = magStripeStatus.WaitingForCommand;
            }
            else
            {
                retVal = false;
                MagAPIState = magStripeStatus.CoercivityError;
            }

            return retVal;
        }
        public Boolean Set_LoCo()
        {

            Boolean retVal = false;
            MagAPIState = magStripeStatus.SettingLoCo;

            // DoCancel sets its own result state before the coercivity call writes the final one,
            // and its return value is ignored.
            Boolean doCancelFailure = DoCancel();

            int ret = MSR_Set_LoCo();

            if (ret == OPERATION_SUCCESS)
            {
                retVal = true;
                MagAPIState = magStripeStatus.WaitingForCommand;
            }
            else
            {
                retVal = false;
                MagAPIState = magStripeStatus.CoercivityError;
            }

            return retVal;
        }

        /// <summary>
        /// Only issues the read command and reports its code; no track data comes back from this
        /// method.
        /// </summary>
        public Boolean Start_Read()
        {
            Boolean retVal = false;

            MagAPIState = magStripeStatus.ReadingTrackData;

            int ret = MSR_Read();

            if (ret == OPERATION_SUCCESS)
            {
                retVal = true;
                MagAPIState = magStripeStatus.WaitingForCommand;
            }
            else
            {
                retVal = false;
                MagAPIState = magStripeStatus.ReadError;
            }

            return retVal;
        }

        /// <summary>
        /// Returns one string per track. On failure only element 0 is set, to the text "null",
        /// while elements 1 and 2 stay null references, so callers must test element 0 first. The
        /// state is then left as ReadingTrackData.
        /// </summary>
        public String[] GetTrackData()
        {
            String[] retVal = new string[3];
            retVal[0] = "null";
            // Each buffer is a fixed 256 bytes, the capacity handed to the native call.
            byte[] TK1_Dat = new byte[256];
            byte[] TK2_Dat = new byte[256];
            byte[] TK3_Dat = new byte[256];

            MagAPIState = magStripeStatus.ReadingTrackData;

            int ret = MSR_GetTrackData(TK1_Dat, TK2_Dat, TK3_Dat);

            if (ret == OPERATION_SUCCESS)
            {
                // Each track goes through the same three steps: trim trailing bytes, render the
                // bytes as a hex string, then decode that hex into ASCII text.
                TK1_Dat = PortalPluginsManager.Utils.HexEncoding.TrimBytesEnd(TK1_Dat);
                retVal[0] = Utils.HexEncoding.HexStringToAscii(Utils.HexEncoding.ByteArrayToString(TK1_Dat));

                TK2_Dat = PortalPluginsManager.Utils.HexEncoding.TrimBytesEnd(TK2_Dat);
                retVal[1] = Utils.HexEncoding.HexStringToAscii(Utils.HexEncoding.ByteArrayToString(TK2_Dat));

                TK3_Dat = PortalPluginsManager.Utils.HexEncoding.TrimBytesEnd(TK3_Dat);
                retVal[2] = Utils.HexEncoding.HexStringToAscii(Utils.HexEncoding.ByteArrayToString(TK3_Dat));

                Console.WriteLine(retVal[0] + " " + retVal[1] + " " + retVal[2]);
                // have to remove the first and last characters as they seem to be 0
                if (retVal[0].Length >= 2) // quick trim fix!
                {
                    retVal[0] = retVal[0].Substring(1, retVal[0].Length - 2);
                }
                if (retVal[1].Length >= 2) // quick trim fix!
                {
                    retVal[1] = retVal[1].Substring(1, retVal[1].Length - 2);
                }
                if (retVal[2].Length >= 2) // quick trim fix!
                {
                    retVal[2] = retVal[2].Substring(1, retVal[2].Length - 2);
                }

                MagAPIState = magStripeStatus.WaitingForCommand;
            }
            else
            {
                retVal[0] = "null";
                MagAPIState = magStripeStatus.ReadingTrackData;
            }

            return retVal;
        }


        public Boolean Write_Data(byte[] TK1Dat, byte[] TK2Dat, byte[] TK3Dat)
        {
            
            Boolean retVal = false;
            MagAPIState = magStripeStatus.WritingTrackData;

            // On failure the state stays WritingTrackData, so only the boolean return tells
            // success from failure.
            int ret = MSR_Write(TK1Dat, TK2Dat, TK3Dat);

            if (ret == OPERATION_SUCCESS)
            {
                retVal = true;
                MagAPIState = magStripeStatus.WaitingForCommand;
            }
            else
            {
                retVal = false;
                MagAPIState = magStripeStatus.WritingTrackData;
            }
            
            return retVal;
        }

        /// <summary>
        /// Uses the same native MSR_GetTrackData as GetTrackData, but with caller-supplied buffers
        /// and a boolean result. A non-success code is logged as "Nothing Yet" and the state stays
        /// WritingTrackData, so the call is treated as not finished rather than as an error.
        /// </summary>
        public Boolean Write_GetTrackData(byte[] TK1Dat, byte[] TK2Dat, byte[] TK3Dat)
        {

            Boolean retVal = false;
            MagAPIState = magStripeStatus.WritingTrackData;

            int ret = MSR_GetTrackData(TK1Dat, TK2Dat, TK3Dat);

            if (ret == OPERATION_SUCCESS)
            {
                retVal = true;
                MagAPIState = magStripeStatus.WaitingForCommand;

                Console.WriteLine("Write_GetTrackData Success: " + ret);
            }
            else
            {
                retVal = false;
                MagAPIState = magStripeStatus.WritingTrackData;
                Console.WriteLine("Write_GetTrackData Nothing Yet: " + ret);
            }

            return retVal;
        }

        public Boolean Erase_Data(int track)
        {
            Boolean retVal = false;
            // Convert.ToByte throws OverflowException for values outside 0 to 255, and nothing
            // here catches it. Values in range pass unchanged as the erase mode.
            byte mode = Convert.ToByte(track);

            MagAPIState = magStripeStatus.ErasingTrackData;

            int ret = MSR_Erase(mode);

            if (ret == OPERATION_SUCCESS)
            {
                retVal = true;
                MagAPIState = magStripeStatus.WaitingForCommand;
            }
            else
            {
                retVal = false;
                // Error has no case in getStatusText, so this state displays as the default
                // "Waiting...".
                MagAPIState = magStripeStatus.Error;
            }

            return retVal;
        }

    }

    public class MagStripeStatus
    {
        /// <summary>
        /// Maps a state to display text. Custom and Error have no case and fall to "Waiting...".
        /// WaitingForCommand, which every successful step sets, shows "Success".
        /// </summary>
        public static string getStatusText(magStripeStatus currentStatus)
        {
            String retVal = "Waiting to Initialize...";
            switch (currentStatus)
            {
                case magStripeStatus.WaitingToInitialize:
                    retVal = "Waiting to Initialize...";
                    break;
                case magStripeStatus.Initialized:
                    retVal = "Initialized";
                    break;
                case magStripeStatus.ReadingTrackData:
                    retVal = "Reading Track Data...";
                    break;
                case magStripeStatus.WritingTrackData:
                    retVal = "Writing Track Data...";
                    break;
                case magStripeStatus.ErasingTrackData:
                    retVal = "Erasing Track Data...";
                    break;
                case magStripeStatus.CancellingPreviousOperation:
                    retVal = "Cancelling last operation...";
                    break;
                case magStripeStatus.ExitingComm:
                    retVal = "Closing Communications to magstripe reader...";
                    break;
                case magStripeStatus.GettingFirmwareVersion:
                    retVal = "Getting Firmware Version, wait 5 seconds...";
                    break;
                case magStripeStatus.TryingToInitialize:
                    retVal = "Attempting To Initialize Mag Stripe Reader...";
                    break;
                case magStripeStatus.SettingHiCo:
                    retVal = "Setting Coercivity";
                    break;
                case magStripeStatus.SettingLoCo:
                    retVal = "Setting Low Coercivity";
                    break;
                case magStripeStatus.WaitingForCommand:
                    retVal = "Success";
                    break;
                case magStripeStatus.Ready:
                    retVal = "Ready...";
                    break;
                case magStripeStatus.InitError:
                    retVal = "Initialize Error!";
                    break;
                case magStripeStatus.ReadError:
                    retVal = "Read Error!";
                    break;
                case magStripeStatus.WriteError:
                    retVal = "Write Error!";
                    break;
                case magStripeStatus.ReadTracksError:
                    retVal = "Read Track Data Error!";
                    break;
                case magStripeStatus.DoCancelError:
                    retVal = "Cancel Operation Error!";
                    break;
                case magStripeStatus.ExitError:
                    retVal = "Exit Communications Error!";
                    break;
                case magStripeStatus.DllImportError:
                    retVal = "MagAPI dll Error!";
                    break;
                case magStripeStatus.GetFirmwareError:
                    retVal = "Get Firmware Error!";
                    break;
                case magStripeStatus.CoercivityError:
                    retVal = "Get/Set Coercivity Error!";
                    break;
                case magStripeStatus.Initialising:
                    retVal = "Please Wait...";
                    break;
                case magStripeStatus.CardNoData:
                    retVal = "Magstripe contains no data";
                    break;
                default:
                    retVal = "Waiting...";
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// The numbers group the states: 0 and 1 for setup, 2 to 11 for errors, 21 to 26 for
        /// settled states and 41 to 47 for steps in progress, with Custom at -1.
        /// </summary>
        public enum magStripeStatus
        {
            Custom = -1,
            WaitingToInitialize = 0,
            TryingToInitialize = 1,
            InitError = 2,
            ReadError = 3,
            WriteError = 4,
            ReadTracksError = 5,
            DoCancelError = 6,
            ExitError = 7,
            DllImportError = 8,
            GetFirmwareError = 9,
            CoercivityError = 10,
            Error = 11,
            Initialized = 21,
            CancellingPreviousOperation = 22,
            ExitingComm = 23,
            WaitingForCommand = 24,
            Ready = 25,
            CardNoData = 26,
            ReadingTrackData = 41,
            WritingTrackData = 42,
            ErasingTrackData = 43,
            GettingFirmwareVersion = 44,
            SettingHiCo = 45,
            SettingLoCo = 46,
            Initialising = 47
        }
    }
}
