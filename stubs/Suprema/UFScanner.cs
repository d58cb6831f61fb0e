// Suprema SDK stand-in (see UFScannerManager.cs): one scanner.
using System;
using System.Drawing;
using System.IO;
using System.Threading;

namespace Suprema
{
    public class UFScannerCaptureEventArgs : EventArgs
    {
        public bool FingerOn { get; set; }
        public Bitmap ImageFrame { get; set; }
    }

    public delegate int UFScannerCaptureEventHandler(object sender, UFScannerCaptureEventArgs e);

    public class UFScanner
    {
        private volatile bool capturing;

        public UFScanner()
        {
            // The serial is a fixed value here, whereas Suprema's scanner reports the serial of
            // its device.
            Serial = "SUPREMA-STANDIN-0001";
        }

        public event UFScannerCaptureEventHandler CaptureEvent;

        public string Serial { get; private set; }
        public int nTemplateType { get; set; }
        public int Timeout { get; set; }

        public bool IsCapturing
        {
            get { return capturing; }
        }

        /// <summary>
        /// This does nothing in the stub, whereas Suprema's scanner clears its captured image
        /// buffer here.
        /// </summary>
        public void ClearCaptureImageBuffer()
        {
        }

        /// <summary>
        /// Raises CaptureEvent from a worker thread every 500 ms until a handler accepts the
        /// capture (returns 0), capturing is aborted, or Timeout milliseconds pass.
        /// </summary>
        public UFS_STATUS StartCapturing()
        {
            if (capturing)
                return UFS_STATUS.UFS_ERR_CAPTURE_RUNNING;
            capturing = true;
            DateTime end = DateTime.Now.AddMilliseconds(Timeout);
            new Thread(() =>
            {
                try
                {
                    while (capturing && DateTime.Now < end)
                    {
                        // Each frame, the first too, takes 500 ms to come from the sensor.
                        Thread.Sleep(500);
                        if (!capturing)
                            break;
                        UFScannerCaptureEventHandler handler = CaptureEvent;
                        UFScannerCaptureEventArgs args = new UFScannerCaptureEventArgs { FingerOn = File.Exists(UFScannerManager.FingerFile), ImageFrame = new Bitmap(160, 200) };
                        if (handler != null && handler(this, args) == 0)
                            break;
                    }
                }
                catch (Exception)
                {
                }
                capturing = false;
            }) { IsBackground = true }.Start();
            return UFS_STATUS.UFS_OK;
        }

        public UFS_STATUS AbortCapturing()
        {
            capturing = false;
            return UFS_STATUS.UFS_OK;
        }

        public UFS_STATUS Extract(byte[] template, out int templateSize, out int imageQuality)
        {
            templateSize = 0;
            imageQuality = 0;
            if (!File.Exists(UFScannerManager.FingerFile))
                return UFS_STATUS.UFS_ERR_NOT_GOOD_IMAGE;
            // The stub takes quality and template from a file, whereas Suprema's scanner extracts
            // them from the captured image.
            byte[] finger = File.ReadAllBytes(UFScannerManager.FingerFile);
            if (finger.Length < 2)
                return UFS_STATUS.UFS_ERR_NOT_GOOD_IMAGE;
            imageQuality = finger[0];
            templateSize = Math.Min(finger.Length - 1, template.Length);
            Array.Copy(finger, 1, template, 0, templateSize);
            return UFS_STATUS.UFS_OK;
        }

        public void DrawCaptureImageBuffer(Graphics graphics, Rectangle bounds, bool core)
        {
            // The stub only paints the area white, whereas Suprema's scanner draws the captured
            // fingerprint image.
            graphics.FillRectangle(Brushes.White, bounds);
        }

        public static UFS_STATUS GetErrorString(UFS_STATUS status, out string message)
        {
            message = status.ToString();
            return UFS_STATUS.UFS_OK;
        }
    }
}
