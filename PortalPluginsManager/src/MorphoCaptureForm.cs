/*
 * A small borderless form runs one fingerprint enrollment on a MorphoSmart device while its Load
 * handler executes, and stores the outcome as a text record in MorphoTemplate. Load places the
 * form at the bottom-right of the screen, starts a static timer that raises the window by its
 * title, and then runs the plain or compressed enrollment path, which blocks until the device
 * returns. Both paths build a string of the form ":data=…:formatType=…:templateQuality=…;" and
 * fall back to data 0 and quality 0 on any failure. CloseForm and CloseAll stop and dispose every
 * timer before closing the form, from the UI thread where possible.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Timers;
using System.Diagnostics;
using System.Windows.Forms;
using Sagem.MorphoKit;
using System.Runtime.InteropServices;
using Morpho.MorphoAcquisition;
using Timer = System.Timers.Timer;


namespace PortalPluginsManager
{
    public class MorphoCaptureForm : Form
    {
        /// <summary>
        /// Created and wired in Load, but Enabled is false and nothing starts it; CloseAll disposes
        /// it.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Created in Load before enrollment begins; both enrollment methods enable it with the
        /// 15000 ms device timeout, and its handler closes the form.
        /// </summary>
        private Timer stoptimer;
        /// <summary>
        /// Static, so there is one per process, shared by every instance and by the static
        /// bringToFront path; CloseAll sets it back to null.
        /// </summary>
        public static Timer morphoTimer;

        /// <summary>
        /// Win32 insert-after value that places the window above all non-topmost windows; the three
        /// flags make SetWindowPos ignore the zero position and size arguments and show the window.
        /// </summary>
        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private const UInt32 SWP_NOSIZE = 0x0001;
        private const UInt32 SWP_NOMOVE = 0x0002;
        private const UInt32 SWP_SHOWWINDOW = 0x0040;

        [DllImport("user32.dll")]
        public static extern void SwitchToThisWindow(IntPtr hWnd, bool turnon);

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
            int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        
        TemplateFormat templateformat;
        /// <summary>
        /// These defaults are always overwritten by the constructor; they are forwarded unchanged
        /// to the acquisition component.
        /// </summary>
        bool Consolidation = true;
        int LiveQualityThreshold;
        CoderAlgorithm coderalgorithm;
        bool JuvenileMode = false;
        bool AcceptBadQualityEnrollment = false;
        bool Compressed = false;
        /// <summary>
        /// Target byte count passed to the template compressor on the compressed path only.
        /// </summary>
        int CompressedSize;

        private System.ComponentModel.IContainer components = null;

        public MorphoCaptureForm(TemplateFormat templateFormat, bool consolidation, int liveQualityThreshold, CoderAlgorithm coderAlgorithm, bool juvenileMode, bool acceptBadQualityEnrollment, bool compressed, int compressedSize)
        {
            InitializeComponent();
            this.templateformat = templateFormat;
            this.Consolidation = consolidation;
            this.LiveQualityThreshold = liveQualityThreshold;
            this.coderalgorithm = coderAlgorithm;
            this.JuvenileMode = juvenileMode;
            this.AcceptBadQualityEnrollment = acceptBadQualityEnrollment;
            this.Compressed = compressed;
            this.CompressedSize = compressedSize;
        }

        /// <summary>
        /// Holds the result string once Load has finished. For example, a failed capture with a
        /// configured format X gives ":data=0:formatType=X:templateQuality=0;".
        /// </summary>
        public string MorphoTemplate { get; set; }

        /// <summary>
        /// Creates a new timer on each call and replaces the static reference, with a 1000 ms
        /// interval. Its handler stops it on the first tick, so it raises the window once, about a
        /// second after the call.
        /// </summary>
        public static void RunMorphoWindowToFrontTimer()
        {
            morphoTimer = new System.Timers.Timer();
            morphoTimer.Enabled = true;
            morphoTimer.Interval = 1000;
            morphoTimer.AutoReset = true;
            morphoTimer.Elapsed += new ElapsedEventHandler(morphotimer_Elapsed);
            morphoTimer.Start();
        }

        /// <summary>
        /// Runs on a thread-pool thread, so it can act while Load is still blocked inside RunEnroll
        /// on the UI thread.
        /// </summary>
        private static void morphotimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (morphoTimer != null)
            {
                morphoTimer.Stop();
            }
            bringToFront("MorphoCaptureForm");
        }

        public static void bringToFront(string title)
        {
            // Matches by window title only; the caller passes "MorphoCaptureForm", which equals
            // the Text set in InitializeComponent, so renaming the Text breaks the lookup.
            IntPtr handleRTT = FindWindow(null, title);
            if (handleRTT != IntPtr.Zero)
            {
                SwitchToThisWindow(handleRTT, true);
                // Makes the window topmost without moving or resizing it.
                SetWindowPos(handleRTT, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_SHOWWINDOW);
            }
            else
            {
                PluginHelpers.LogException(System.DateTime.Now.ToString(), "Morpho - No handle", EventLogEntryType.Information);
            }
        }

        private void MorphoCaptureForm_Load(object sender, EventArgs e)
        {
            // Minimizing and restoring around Show makes the form visible before the blocking
            // enrollment call below. The 48 by 49 size matches the ClientSize set in
            // InitializeComponent.
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Show();
            this.WindowState = System.Windows.Forms.FormWindowState.Normal;
            this.Width = 48;
            this.Height = 49;
            // Uses the screen that contains the form's current location and anchors the form to
            // that screen's working-area corner, so it sits just above a bottom taskbar.
            Screen screen = Screen.FromPoint(this.DesktopLocation);
            this.DesktopLocation = new Point(screen.WorkingArea.Right - this.Width,
                                       screen.WorkingArea.Bottom - this.Height);

            // Must exist before either enrollment method runs, because both set properties on it.
            // If it were null, that would throw inside their try blocks and produce the failure
            // string.
            stoptimer = new Timer();
            RunMorphoWindowToFrontTimer();
            timer = new Timer();
            timer.Enabled = false;
            timer.Interval = 1000;
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);

            if (!Compressed)
            {
                MorphoTemplate = enrollMorphoTemplate();
            }
            else
            {
                MorphoTemplate = enrollMorphoTemplateCompressed();
            }

            // Stops the bring-to-front timer in case enrollment returned before its first tick;
            // CloseForm then disposes it.
            if (morphoTimer != null)
            {
                morphoTimer.Stop();
            }
            CloseForm();
        }

        /// <summary>
        /// Fires on a pool thread 15000 ms after an enrollment method enables it, and closes the
        /// form through CloseForm.
        /// </summary>
        void stoptimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (stoptimer != null)
            {
                stoptimer.Stop();
            }

            CloseForm();
        }

        void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (timer != null)
            {
                timer.Stop();
            }

            CloseForm();
        }

        /// <summary>
        /// Timer handlers call this from pool threads, so the close is marshalled onto the UI
        /// thread with Invoke. If Invoke throws, it falls back to calling Close directly on the
        /// current thread.
        /// </summary>
        private void CloseForm()
        {
            MethodInvoker method = new MethodInvoker(() =>
            {
                CloseAll();
            });
            try
            {
                this.Invoke(method);
            }
            catch
            {
                this.Close();
            }
        }

        /// <summary>
        /// Every timer is stopped and disposed, then nulled. The null checks make repeated calls
        /// harmless, which matters because Load and the stop-timer handler can both reach this.
        /// </summary>
        public void CloseAll()
        {

            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }

            if (stoptimer != null)
            {
                stoptimer.Stop();
                stoptimer.Dispose();
                stoptimer = null;
            }

            if (morphoTimer != null)
            {
                morphoTimer.Stop();
                morphoTimer.Dispose();
                morphoTimer = null;
            }

            this.Close();
        }

        /// <summary>
        /// Builds the result string from an uncompressed template in the configured format. Any
        /// failure returns data 0, the configured format and quality 0. This includes a failed
        /// SetDllDirectory, a failed library load, no enrollment result, no template, or any
        /// exception such as an empty device list at index 0.
        /// </summary>
        public string enrollMorphoTemplate()
        {
            string data = ":data=0";
            string details = string.Concat(":formatType=", this.templateformat.ToString(), ":templateQuality=0;");
            // Points the native DLL search path at the portal's "morpho" folder before the vendor
            // library is loaded from there.
            bool mPath = DLLImportHelper.SetDllDirectory(PluginHelpers.GetPortalPath("morpho"));

            if (mPath == true)
            {
                // Loads the USB support library in advance. A zero handle is logged with the Win32
                // error code and ends in the failure string.
                IntPtr pointerDLL = DLLImportHelper.LoadLibrary("Mso_SpUsb.dll");

                if (pointerDLL == IntPtr.Zero)
                {
                    PluginHelpers.LogException(System.DateTime.Now.ToString(), "P/Invoke marshal failed for 'Mso_SpUsb.dll' with Error - " + Marshal.GetLastWin32Error(), EventLogEntryType.Information);
                    return data + details.ToString();
                }

                try
                {
                    MorphoAcquisitionComponent component = new MorphoAcquisitionComponent();
                    DeviceType[] deviceTypes = component.CheckAvailableComponents();
                    component.BindEnrollmentDevice(DeviceType.MorphoSmart);
                    string[] DevicesNames = component.GetConnectedDevices();
                    // Always uses the first connected device.
                    component.DeviceName = DevicesNames[0];
                    component.TemplateFormat = this.templateformat;
                    component.Consolidation = this.Consolidation;
                    component.LiveQualityThreshold = this.LiveQualityThreshold;
                    component.CoderAlgorithm = this.coderalgorithm;
                    component.JuvenileMode = this.JuvenileMode;
                    component.AcceptBadQualityEnrollment = this.AcceptBadQualityEnrollment;
                    component.Timeout = 15000;
                    stoptimer.Enabled = true;
                    stoptimer.Interval = component.Timeout;
                    // Adds a handler on each call; the timer is enabled here, so the 15000 ms
                    // countdown to closing the form runs while RunEnroll blocks.
                    stoptimer.Elapsed += new ElapsedEventHandler(this.stoptimer_Elapsed);

                    EnrollmentResult result = component.RunEnroll();
                    if (result == null)
                    {
                        return ":data=0:formatType=" + this.templateformat.ToString() + ":templateQuality=0;";
                    }
                    if (result.Template == null)
                    {
                        return ":data=0:formatType=" + this.templateformat.ToString() + ":templateQuality=0;";
                    }
                    // On success, both the data and the reported format and quality come from the
                    // device result rather than the configured settings.
                    data = string.Concat(":data=", PluginHelpers.ByteArrayToString(result.Template));
                    details = string.Concat(":formatType=", result.TemplateFormat.ToString(), ":templateQuality=", result.TemplateQuality.ToString(), ";");
                }
                catch (Exception pe)
                {
                    PluginHelpers.LogException(System.DateTime.Now.ToString(), "An error occurred during acquisition." + Environment.NewLine + pe.Message, EventLogEntryType.Information);
                    return ":data=0:formatType=" + this.templateformat.ToString() + ":templateQuality=0;";
                }
            }
            return data + details.ToString();
        }

        /// <summary>
        /// Like enrollMorphoTemplate, except the device is always asked for PK_FVP and the template
        /// is compressed to CompressedSize bytes. Success reports format PK_COMP, while every
        /// failure string still reports the configured format.
        /// </summary>
        public string enrollMorphoTemplateCompressed()
        {
            string data = ":data=0";
            string details = string.Concat(":formatType=", this.templateformat.ToString(), ":templateQuality=0;");
            bool mPath = DLLImportHelper.SetDllDirectory(PluginHelpers.GetPortalPath("morpho"));

            if (mPath == true)
            {
                IntPtr pointerDLL = DLLImportHelper.LoadLibrary("Mso_SpUsb.dll");

                if (pointerDLL == IntPtr.Zero)
                {
                    PluginHelpers.LogException(System.DateTime.Now.ToString(), "P/Invoke marshal failed for 'Mso_SpUsb.dll' with Error - " + Marshal.GetLastWin32Error(), EventLogEntryType.Information);
                    return ":data=0:formatType=" + this.templateformat.ToString() + ":templateQuality=0;";
                }

                try
                {
                    MorphoAcquisitionComponent component = new MorphoAcquisitionComponent();
                    DeviceType[] deviceTypes = component.CheckAvailableComponents();
                    component.BindEnrollmentDevice(DeviceType.MorphoSmart);
                    string[] DevicesNames = component.GetConnectedDevices();
                    component.DeviceName = DevicesNames[0];
                    component.TemplateFormat = TemplateFormat.PK_FVP;
                    component.Consolidation = this.Consolidation;
                    component.LiveQualityThreshold = this.LiveQualityThreshold;
                    component.CoderAlgorithm = this.coderalgorithm;
                    component.JuvenileMode = this.JuvenileMode;
                    component.AcceptBadQualityEnrollment = this.AcceptBadQualityEnrollment;
                    component.Timeout = 15000;
                    stoptimer.Enabled = true;
                    stoptimer.Interval = component.Timeout;
                    stoptimer.Elapsed += new ElapsedEventHandler(this.stoptimer_Elapsed);

                    EnrollmentResult result = component.RunEnroll();
                    if (result != null)
                    {
                        if (result.Template != null)
                        {
                            // A template made only of zero bytes counts as a failed capture and is
                            // not compressed.
                            bool zeroTemplate = result.Template.All(singleByte => singleByte == 0);
                            if (!zeroTemplate)
                            {
                                // This buffer is replaced by the compressor's return value on the
                                // next line; a null return gives the failure string.
                                byte[] temp = new byte[this.CompressedSize];
                                TemplateCompressor compressor = new TemplateCompressor();
                                temp = compressor.Compress(result.Template, this.CompressedSize);
                                if (temp == null)
                                {
                                    return ":data=0:formatType=" + this.templateformat.ToString() + ":templateQuality=0;";
                                }
                                data = string.Concat(":data=", PluginHelpers.ByteArrayToString(temp));
                                details = string.Concat(":formatType=", TemplateFormat.PK_COMP.ToString(), ":templateQuality=", result.TemplateQuality.ToString(), ";");
                            }
                            else
                            {
                                return ":data=0:formatType=" + this.templateformat.ToString() + ":templateQuality=0;";
                            }
                        }
                        else
                        {
                            return ":data=0:formatType=" + this.templateformat.ToString() + ":templateQuality=0;";
                        }

                    }
                    else
                    {
                        return ":data=0:formatType=" + this.templateformat.ToString() + ":templateQuality=0;";
                    }

                }
                catch (Exception pe)
                {
                    PluginHelpers.LogException(System.DateTime.Now.ToString(), "An error occurred during acquisition." + Environment.NewLine + pe.Message, EventLogEntryType.Information);
                    return ":data=0:formatType=" + this.templateformat.ToString() + ":templateQuality=0;";
                }
            }
            return data + details.ToString();
        }

        /// <summary>
        /// Disposes designer components only; the timers are released in CloseAll.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets up a half-transparent, borderless, 48 by 49 form that does not appear in the
        /// taskbar. The Text value is the title that bringToFront searches for, and Load is the
        /// only event wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = global::PortalPluginsManager.Properties.Resources.portal_png;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.ClientSize = new System.Drawing.Size(48, 49);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MorphoCaptureForm";
            this.Opacity = 0.5D;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "MorphoCaptureForm";
            this.Load += new System.EventHandler(this.MorphoCaptureForm_Load);
            this.ResumeLayout(false);
        }

    }
}
