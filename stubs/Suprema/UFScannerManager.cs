// Stand-in for the Suprema fingerprint SDK: only the members the Portal Plugins Manager calls.
// The finger on the scanner is the file finger.bin beside this assembly: byte 0 is the image
// quality, the rest is the template. No file means no scanner is connected.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Suprema
{
    public enum UFS_STATUS
    {
        UFS_OK = 0,
        UFS_ERR_CAPTURE_RUNNING = -211,
        UFS_ERR_NOT_GOOD_IMAGE = -314
    }

    public class UFScannerManagerScannerEventArgs : EventArgs
    {
        public bool SensorOn { get; set; }
    }

    public delegate void UFScannerManagerScannerEventHandler(object sender, UFScannerManagerScannerEventArgs e);

    public class UFScannerManager
    {
        internal static readonly string FingerFile = Path.Combine(
            Path.GetDirectoryName(typeof(UFScannerManager).Assembly.Location), "finger.bin");

        public UFScannerManager(Form owner)
        {
            Scanners = new List<UFScanner>();
        }

        public event UFScannerManagerScannerEventHandler ScannerEvent;

        public List<UFScanner> Scanners { get; private set; }

        public UFS_STATUS Init()
        {
            Scanners.Clear();
            if (File.Exists(FingerFile))
                Scanners.Add(new UFScanner());
            return UFS_STATUS.UFS_OK;
        }

        public UFS_STATUS Uninit()
        {
            foreach (UFScanner scanner in Scanners)
                scanner.AbortCapturing();
            Scanners.Clear();
            return UFS_STATUS.UFS_OK;
        }
    }
}
