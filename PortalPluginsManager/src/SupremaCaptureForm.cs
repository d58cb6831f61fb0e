/*
 * Opens a Suprema fingerprint scanner through UFScannerManager, captures one template, and
 * publishes it as a text string in SupremaTemplate. Load initializes the manager, takes the first
 * scanner, registers EnrollEvent as the capture callback and starts capturing. EnrollEvent may run
 * off the UI thread, so every control update it makes goes through BeginInvoke. Three
 * System.Timers timers share shutdown: stoptimer closes the form 15 seconds after load, timer
 * closes it 2 seconds after a successful capture, and the static supremaTimer raises the window
 * once. CloseAll disposes all three and closes the form, and FormClosing then aborts the capture
 * and uninitializes the manager.
 */
#region

using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using PortalPluginsManager.Models;
using Suprema;
using Timer = System.Timers.Timer;

#endregion

namespace PortalPluginsManager
{
    public class SupremaCaptureForm : Form
    {
        /// <summary>
        /// Created disabled in Load and enabled by EnrollEvent after a template is accepted, so the
        /// form closes 2000 ms after success.
        /// </summary>
        public Timer timer;
        /// <summary>
        /// Enabled as soon as it is created, so the form closes after 15000 ms whether or not a
        /// capture succeeded.
        /// </summary>
        public Timer stoptimer;

        private UFScannerManager m_ScannerManager;
        private UFScanner m_Scanner;
        private string scannerSerial;
        /// <summary>
        /// 50 buffers of 512 bytes, but only slot 0 is ever filled, because m_try_extract turns
        /// false after the first accepted template.
        /// </summary>
        private byte[][] m_EnrollTemplate_input;
        private int[] m_EnrollTemplateSize_input;
        private int m_extract_num;
        /// <summary>
        /// Lowest image quality EnrollEvent accepts; it follows the trackbar (range 30 to 100,
        /// default 80).
        /// </summary>
        private int m_quality;
        /// <summary>
        /// Gate for EnrollEvent: once false, every later callback returns at once without
        /// extracting or drawing.
        /// </summary>
        private bool m_try_extract;
        private string m_strError;
        /// <summary>
        /// Win32 values for SetWindowPos, used by bringToFront to make the window topmost without
        /// moving or resizing it.
        /// </summary>
        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        public const UInt32 SWP_NOSIZE = 0x0001;

        public const UInt32 SWP_NOMOVE = 0x0002;

        public const UInt32 SWP_SHOWWINDOW = 0x0040;
        /// <summary>
        /// Static, so it is shared by all instances of the form; CloseAll disposes it and sets it
        /// to null.
        /// </summary>
        public static Timer supremaTimer;
        private Label statusLabel;
        private Label label2;
        private Label label1;
        private Label instructionLabel;
        private TrackBar minQualityTrackBar;
        private ProgressBar requiredQuality;
        private ProgressBar actualQuality;
        private PictureBox pbImageFrame;
        private int nTemplateType = 2001;
        private string nTemplateTypeFull = "UFM_TEMPLATE_TYPE_SUPREMA";
        /// <summary>
        /// Null until a capture succeeds, then ":data=&lt;768 hex chars&gt;:formatType=&lt;enum
        /// name&gt;:templateQuality=&lt;n&gt;;".
        /// </summary>
        public string SupremaTemplate { get; set; }
        private IContainer components = null;

        public SupremaCaptureForm(int TemplateType)
        {
            InitializeComponent();
            nTemplateType = TemplateType;
            // Enum.GetName returns null when TemplateType is not a defined SupremaFormatEnum
            // member, and the formatType field of the result is then empty.
            nTemplateTypeFull = Enum.GetName(typeof(SupremaFormatEnum), TemplateType);
            FormClosing += new FormClosingEventHandler(SupremaCaptureForm_FormClosing);
        }

        /// <summary>
        /// Runs after CloseAll or a user close. The loop polls every 10 ms with no time limit; the
        /// UI helpers use BeginInvoke, so a callback still running does not wait on this blocked UI
        /// thread.
        /// </summary>
        private void SupremaCaptureForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // With no scanner found there is no capture to abort.
            if (m_Scanner == null)
                return;
            // The status of the abort and of Uninit is overwritten and never checked.
            UFS_STATUS UFS = m_Scanner.AbortCapturing();
            UFS = m_ScannerManager.Uninit();
            m_Scanner.CaptureEvent -= EnrollEvent;

            while (m_Scanner.IsCapturing)
                Thread.Sleep(10);
        }

        private void SupremaCaptureForm_Load(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Minimized;
            Show();
            WindowState = FormWindowState.Normal;
            RunSupremaWindowToFrontTimer();

            // The 15-second limit starts before any scanner is found, so it also closes the form
            // when capture never starts.
            stoptimer = new Timer();
            stoptimer.Enabled = true;
            stoptimer.Interval = 15000;
            stoptimer.Elapsed += new ElapsedEventHandler(stoptimer_Elapsed);
            timer = new Timer();
            timer.Enabled = false;
            timer.Interval = 2000;
            timer.Elapsed += timer_Elapsed;

            m_ScannerManager = new UFScannerManager(this);
            // Init only logs a failed SDK init; with zero scanners it calls CloseAll, and
            // GetCurrentScanner below then returns false.
            Init();
            // Brings the required-quality bar and the threshold in line with the trackbar's
            // initial value before any capture.
            requiredQuality.Value = minQualityTrackBar.Value;
            m_quality = minQualityTrackBar.Value;

            if (!GetCurrentScanner(out m_Scanner))
                return;

            m_Scanner.nTemplateType = nTemplateType;
            m_extract_num = 0;
            m_try_extract = true;
            m_EnrollTemplate_input = new byte[50][];
            for (int i = 0; i < 50; i++)
                m_EnrollTemplate_input[i] = new byte[512];
            m_EnrollTemplateSize_input = new int[50];
            SetStatusLabelMessage("Place your first finger on the scanner");
            m_Scanner.ClearCaptureImageBuffer();
            m_Scanner.Timeout = 15000;

            // The callback must be registered before StartCapturing so that the first frame
            // reaches EnrollEvent.
            m_Scanner.CaptureEvent += EnrollEvent;

            // If capturing fails to start, the form stays open until stoptimer closes it.
            UFS_STATUS result2 = m_Scanner.StartCapturing();
            if (result2 != UFS_STATUS.UFS_OK)
                return;
        }

        /// <summary>
        /// Runs on a thread-pool thread; it stops the timer first so an auto-reset tick cannot call
        /// CloseAll again.
        /// </summary>
        public void stoptimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (stoptimer != null)
            {
                stoptimer.Stop();
            }
            CloseAll();
        }

        public void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (timer != null)
            {
                timer.Stop();
            }
            CloseAll();
        }

        /// <summary>
        /// Can be called more than once: each timer is set to null after disposal, so a second call
        /// skips it and only requests Close again.
        /// </summary>
        public void CloseAll()
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }

            if (supremaTimer != null)
            {
                supremaTimer.Stop();
                supremaTimer.Dispose();
                supremaTimer = null;
            }

            if (stoptimer != null)
            {
                stoptimer.Stop();
                stoptimer.Dispose();
                stoptimer = null;
            }
            // The timers call this from a thread-pool thread; the form closes on its own thread.
            if (InvokeRequired)
                BeginInvoke((MethodInvoker)Close);
            else
                Close();
        }

        /// <summary>
        /// actualQuality keeps the ProgressBar default range of 0 to 100, which the quality value
        /// must fit.
        /// </summary>
        private void SetActualQuality(int quality)
        {
            if (actualQuality.InvokeRequired)
            {
                // BeginInvoke does not wait for the UI thread, which may be waiting in FormClosing
                // for the capture to stop.
                SetActualQualityCallback callBack = SetActualQuality;
                BeginInvoke(callBack, new object[] { quality });
            }
            else
            {
                actualQuality.Value = quality;
            }
        }

        private void SetStatusLabelMessage(string message)
        {
            if (statusLabel.InvokeRequired)
            {
                SetStatusLabelMessageCallback callBack = SetStatusLabelMessage;
                BeginInvoke(callBack, new object[] { message });
            }
            else
            {
                statusLabel.Text = message;
            }
        }

        delegate void _UpdatePictureBox(PictureBox pbox, Bitmap image);

        /// <summary>
        /// Marshals the frame onto the UI thread when called from the capture callback.
        /// </summary>
        public void UpdatePictureBox(PictureBox pbox, Image image)
        {
            if (pbox.InvokeRequired)
            {
                _UpdatePictureBox callBack = UpdatePictureBox;
                BeginInvoke(callBack, new object[] { pbox, image });
            }
            else
            {
                pbox.Image = image;
            }
        }

        /// <summary>
        /// The trackbar's 30 to 100 range fits the progress bar's default 0 to 100, so assigning
        /// its value directly is valid.
        /// </summary>
        private void minQualityTrackBar_Scroll(object sender, EventArgs e)
        {
            requiredQuality.Value = minQualityTrackBar.Value;
            m_quality = requiredQuality.Value;
        }

        /// <summary>
        /// Leaves scannerSerial holding the serial of the last scanner in the manager's list;
        /// nothing else changes.
        /// </summary>
        private void UpdateScannerList()
        {
            int scannerCount = m_ScannerManager.Scanners.Count;
            for (int i = 0; i < scannerCount; ++i)
            {
                UFScanner scanner = m_ScannerManager.Scanners[i];
                scannerSerial = scanner.Serial;
            }

            if (scannerCount > 0)
            {
            }
        }

        /// <summary>
        /// A plug and an unplug event both end in the same list refresh.
        /// </summary>
        public void ScannerEvent(object sender, UFScannerManagerScannerEventArgs e)
        {
            if (e.SensorOn)
            {
                UpdateScannerList();
                return;
            }

            UpdateScannerList();
        }

        /// <summary>
        /// ScannerEvent is subscribed only when the SDK init succeeds; the cursor is restored on
        /// both paths.
        /// </summary>
        private void Init()
        {
            Cursor.Current = Cursors.WaitCursor;
            UFS_STATUS result = m_ScannerManager.Init();
            if (result != UFS_STATUS.UFS_OK)
            {
                UFScanner.GetErrorString(result, out m_strError);
                PluginHelpers.LogException(DateTime.Now.ToString(), "EnrollEvent() error - " + m_strError,
                    System.Diagnostics.EventLogEntryType.Information);
                Cursor.Current = Cursor;
                return;
            }

            m_ScannerManager.ScannerEvent += ScannerEvent;
            int scannerCount = m_ScannerManager.Scanners.Count;
            if (scannerCount > 0)
            {
                /* add scanners */
                for (int i = 0; i < scannerCount; ++i)
                {
                    UFScanner scanner = m_ScannerManager.Scanners[i];
                    scannerSerial = scanner.Serial;
                }
            }
            else
                CloseAll();

            Cursor.Current = Cursor;
        }

        /// <summary>
        /// Always takes the scanner at index 0 and logs whether one was found.
        /// </summary>
        private bool GetCurrentScanner(out UFScanner Scanner)
        {
            int scannerCount = m_ScannerManager.Scanners.Count;
            Scanner = scannerCount > 0 ? m_ScannerManager.Scanners[0] : null;

            if (scannerCount > 0)
            {
                if (Scanner != null)
                {
                    PluginHelpers.LogException(DateTime.Now.ToString(),
                        "GetCurrentScanner() success, scanners found = " + scannerCount.ToString() + ", Serial = " +
                        Scanner.Serial.ToString(), System.Diagnostics.EventLogEntryType.Information);
                    return true;
                }
            }
            PluginHelpers.LogException(DateTime.Now.ToString(),
                "GetCurrentScanner() failed, scanners found = " + scannerCount.ToString(),
                System.Diagnostics.EventLogEntryType.Information);
            return false;
        }

        /// <summary>
        /// Draws straight onto the picture box surface, so the drawing is not kept across repaints;
        /// it sets actualQuality directly and so must run on the UI thread.
        /// </summary>
        private void DrawCapturedImage(UFScanner Scanner, int aQuality)
        {
            PluginHelpers.LogException(DateTime.Now.ToString(), "Suprema - drawing image",
                System.Diagnostics.EventLogEntryType.Information);

            actualQuality.Value = aQuality;

            Graphics key = pbImageFrame.CreateGraphics();
            Rectangle CaptureBounds = new Rectangle(0, 0, pbImageFrame.Width, pbImageFrame.Height);

            try
            {
                Scanner.DrawCaptureImageBuffer(key, CaptureBounds, true);
            }
            catch (Exception ex)
            {
                PluginHelpers.LogException(DateTime.Now.ToString(), "DrawCapturedImage() failed, " + ex.Message,
                    System.Diagnostics.EventLogEntryType.Information);
            }
            finally
            {
                key.Dispose();
            }
        }

        /// <summary>
        /// Replaces any earlier static timer; the handler stops it on the first tick, so it fires
        /// once, 2000 ms after load.
        /// </summary>
        public static void RunSupremaWindowToFrontTimer()
        {
            supremaTimer = new Timer();
            supremaTimer.Enabled = true;
            supremaTimer.Interval = 2000;
            supremaTimer.AutoReset = true;
            supremaTimer.Elapsed += supremaTimer_Elapsed;
            supremaTimer.Start();
        }

        public static void supremaTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (supremaTimer != null)
            {
                supremaTimer.Stop();
            }

            // The title must match the form's Text set in InitializeComponent, or FindWindow finds
            // no handle.
            bringToFront("Suprema Finger Capture");
        }

        [DllImport("user32.dll", EntryPoint = "SwitchToThisWindow")]
        public static extern void SwitchToThisWindow(IntPtr hWnd, bool turnon);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Finds a top-level window by exact title, switches to it and marks it topmost; a missing
        /// window is only logged.
        /// </summary>
        public static void bringToFront(string title)
        {
            IntPtr windowHandle = FindWindow(null, title);

            if (windowHandle == IntPtr.Zero)
            {
                PluginHelpers.LogException(DateTime.Now.ToString(), "Suprema - No handle",
                                           System.Diagnostics.EventLogEntryType.Information);
            }
            else
            {
                SwitchToThisWindow(windowHandle, true);
                SetWindowPos(windowHandle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_SHOWWINDOW);
            }
        }

        private delegate void SetActualQualityCallback(int s);

        private delegate void SetStatusLabelMessageCallback(string s);

        /// <summary>
        /// Array.Resize gives the local reference a 384-byte copy: longer input is cut, shorter
        /// input is padded with zeros. {0x0A, 0xFF} gives "0AFF" followed by 764 '0' characters, so
        /// the result is always 768 uppercase hex characters.
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            Array.Resize(ref ba, 384);
            StringBuilder hex = new StringBuilder();
            foreach (byte b in ba)
                hex.AppendFormat("{0:X2}", b);
            return hex.ToString();
        }

        /// <summary>
        /// On each callback with a finger present it extracts a template. A quality below m_quality
        /// only shows a message and lets the next frame try again. The first accepted template is
        /// stored, serialized into SupremaTemplate, and starts the close timer, after which every
        /// callback is ignored.
        /// </summary>
        public int EnrollEvent(object sender, UFScannerCaptureEventArgs e)
        {
            StringBuilder sb = new StringBuilder();

            byte[] Template = new byte[512];
            int TemplateSize;
            int ImageQuality;

            if (m_try_extract == false)
            {
                return 1;
            }

            if (e.FingerOn && m_try_extract)
            {
                PluginHelpers.LogException(DateTime.Now.ToString(), "EnrollEvent(), FingerOn:" + e.FingerOn.ToString() + ", Extracting: " + m_try_extract.ToString(), System.Diagnostics.EventLogEntryType.Information);
                // Resets the quality bar so a failed extract does not leave the previous value
                // shown.
                SetActualQuality(0);

                UFS_STATUS result = m_Scanner.Extract(Template, out TemplateSize, out ImageQuality);

                if (result == UFS_STATUS.UFS_OK)
                {
                    SetActualQuality(ImageQuality);
                    if (ImageQuality < m_quality)
                    {
                        SetStatusLabelMessage("Template Quality is too low");
                        SetActualQuality(ImageQuality);
                    }
                    else
                    {
                        // Copies only TemplateSize bytes into the 512-byte slot; the rest of the
                        // slot stays zero.
                        Array.Copy(Template, 0, m_EnrollTemplate_input[m_extract_num], 0, TemplateSize);
                        m_EnrollTemplateSize_input[m_extract_num] = TemplateSize;
                        m_extract_num++;
                        m_try_extract = false;

                        if (m_extract_num == 1) // capture only one time for login purposes.
                        {
                            // Always serializes 384 bytes of slot 0 regardless of TemplateSize: a
                            // 300-byte template gives its 300 bytes plus 84 zero bytes, and bytes
                            // past 384 are dropped.
                            SupremaTemplate = ":data=" + ByteArrayToString(m_EnrollTemplate_input[0]) + ":formatType=" + nTemplateTypeFull + ":templateQuality=" + ImageQuality.ToString() + ";";

                            SetStatusLabelMessage("✓ Capture success, please remove fingerprint.");
                            // The stop timer may have closed the form and released this timer.
                            Timer closeTimer = timer;
                            if (closeTimer != null)
                            {
                                closeTimer.Enabled = true;
                                closeTimer.Start();
                            }

                            return 0;
                        }
                    }
                }
                else
                {
                    string t;
                    UFScanner.GetErrorString(result, out t);
                    PluginHelpers.LogException(DateTime.Now.ToString(), "EnrollEvent() error - " + t,
                        System.Diagnostics.EventLogEntryType.Information);
                }
            }
            // The live frame is shown for every callback while extraction is still active,
            // including low-quality and failed extracts, but not after the accepted capture, which
            // returned above.
            UpdatePictureBox(pbImageFrame, e.ImageFrame);

            return 1;
        }

        /// <summary>
        /// Disposes only the designer container; the timers and scanner manager are released in
        /// CloseAll and FormClosing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The trackbar's Value of 80 becomes the starting threshold in Load, and the form's Text
        /// is the title bringToFront searches for.
        /// </summary>
        private void InitializeComponent()
        {
            this.statusLabel = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.instructionLabel = new System.Windows.Forms.Label();
            this.minQualityTrackBar = new System.Windows.Forms.TrackBar();
            this.requiredQuality = new System.Windows.Forms.ProgressBar();
            this.actualQuality = new System.Windows.Forms.ProgressBar();
            this.pbImageFrame = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.minQualityTrackBar)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbImageFrame)).BeginInit();
            this.SuspendLayout();
            // 
            // statusLabel
            // 
            this.statusLabel.AutoSize = true;
            this.statusLabel.Location = new System.Drawing.Point(32, 370);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(52, 13);
            this.statusLabel.TabIndex = 33;
            this.statusLabel.Text = "Waiting...";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.BackColor = System.Drawing.Color.Transparent;
            this.label2.Font = new System.Drawing.Font("Lucida Sans", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.ForeColor = System.Drawing.Color.Gray;
            this.label2.Location = new System.Drawing.Point(253, 347);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(62, 14);
            this.label2.TabIndex = 32;
            this.label2.Text = "(Required)";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = System.Drawing.Color.Transparent;
            this.label1.Font = new System.Drawing.Font("Lucida Sans", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.Color.Gray;
            this.label1.Location = new System.Drawing.Point(254, 317);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(47, 14);
            this.label1.TabIndex = 31;
            this.label1.Text = "(Actual)";
            // 
            // instructionLabel
            // 
            this.instructionLabel.AutoSize = true;
            this.instructionLabel.BackColor = System.Drawing.Color.Transparent;
            this.instructionLabel.Font = new System.Drawing.Font("Lucida Sans", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.instructionLabel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(0)))), ((int)(((byte)(192)))));
            this.instructionLabel.Location = new System.Drawing.Point(19, 20);
            this.instructionLabel.Name = "instructionLabel";
            this.instructionLabel.Size = new System.Drawing.Size(300, 27);
            this.instructionLabel.TabIndex = 30;
            this.instructionLabel.Text = "Place finger on scanner";
            // 
            // minQualityTrackBar
            // 
            this.minQualityTrackBar.BackColor = System.Drawing.Color.LightGray;
            this.minQualityTrackBar.Cursor = System.Windows.Forms.Cursors.Hand;
            this.minQualityTrackBar.LargeChange = 20;
            this.minQualityTrackBar.Location = new System.Drawing.Point(267, 70);
            this.minQualityTrackBar.Maximum = 100;
            this.minQualityTrackBar.Minimum = 30;
            this.minQualityTrackBar.Name = "minQualityTrackBar";
            this.minQualityTrackBar.Orientation = System.Windows.Forms.Orientation.Vertical;
            this.minQualityTrackBar.Size = new System.Drawing.Size(45, 239);
            this.minQualityTrackBar.SmallChange = 10;
            this.minQualityTrackBar.TabIndex = 28;
            this.minQualityTrackBar.TickFrequency = 5;
            this.minQualityTrackBar.Value = 80;
            this.minQualityTrackBar.Scroll += new System.EventHandler(this.minQualityTrackBar_Scroll);
            // 
            // requiredQuality
            // 
            this.requiredQuality.ForeColor = System.Drawing.Color.Chartreuse;
            this.requiredQuality.Location = new System.Drawing.Point(30, 341);
            this.requiredQuality.Name = "requiredQuality";
            this.requiredQuality.Size = new System.Drawing.Size(217, 23);
            this.requiredQuality.TabIndex = 29;
            // 
            // actualQuality
            // 
            this.actualQuality.BackColor = System.Drawing.Color.White;
            this.actualQuality.ForeColor = System.Drawing.Color.DarkGreen;
            this.actualQuality.Location = new System.Drawing.Point(30, 312);
            this.actualQuality.Name = "actualQuality";
            this.actualQuality.Size = new System.Drawing.Size(217, 23);
            this.actualQuality.TabIndex = 27;
            // 
            // pbImageFrame
            // 
            this.pbImageFrame.BackColor = System.Drawing.Color.White;
            this.pbImageFrame.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.pbImageFrame.Location = new System.Drawing.Point(30, 69);
            this.pbImageFrame.Name = "pbImageFrame";
            this.pbImageFrame.Size = new System.Drawing.Size(217, 240);
            this.pbImageFrame.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbImageFrame.TabIndex = 26;
            this.pbImageFrame.TabStop = false;
            // 
            // SupremaCaptureForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(342, 404);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.instructionLabel);
            this.Controls.Add(this.minQualityTrackBar);
            this.Controls.Add(this.requiredQuality);
            this.Controls.Add(this.actualQuality);
            this.Controls.Add(this.pbImageFrame);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SupremaCaptureForm";
            this.ShowIcon = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Suprema Finger Capture";
            this.Load += new System.EventHandler(this.SupremaCaptureForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.minQualityTrackBar)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbImageFrame)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
