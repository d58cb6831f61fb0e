// Stand-in for the Morpho scanner (Morpho.MorphoAcquisition): only the members the Portal Plugins
// Manager calls. The finger on the scanner is the file finger.bin beside this assembly: byte 0 is
// the image quality, the rest is the template. No file means no device is connected.
using System.IO;
using Sagem.MorphoKit;

namespace Morpho.MorphoAcquisition
{
    public enum DeviceType
    {
        MorphoSmart
    }

    public class EnrollmentResult
    {
        public byte[] Template { get; set; }
        public TemplateFormat TemplateFormat { get; set; }
        public int TemplateQuality { get; set; }
    }

    public class MorphoAcquisitionComponent
    {
        private static readonly string fingerFile = Path.Combine(
            Path.GetDirectoryName(typeof(MorphoAcquisitionComponent).Assembly.Location), "finger.bin");

        public string DeviceName { get; set; }
        public TemplateFormat TemplateFormat { get; set; }
        public bool Consolidation { get; set; }
        public int LiveQualityThreshold { get; set; }
        public CoderAlgorithm CoderAlgorithm { get; set; }
        public bool JuvenileMode { get; set; }
        public bool AcceptBadQualityEnrollment { get; set; }
        public int Timeout { get; set; }

        public DeviceType[] CheckAvailableComponents()
        {
            return new[] { DeviceType.MorphoSmart };
        }

        public void BindEnrollmentDevice(DeviceType deviceType)
        {
        }

        public string[] GetConnectedDevices()
        {
            return File.Exists(fingerFile) ? new[] { "MorphoSmart" } : new string[0];
        }

        /// <summary>
        /// Returns null when no finger is read or its quality is below the threshold and bad
        /// quality is not accepted.
        /// </summary>
        public EnrollmentResult RunEnroll()
        {
            if (!File.Exists(fingerFile))
                return null;
            byte[] finger = File.ReadAllBytes(fingerFile);
            if (finger.Length < 2 || (finger[0] < LiveQualityThreshold && !AcceptBadQualityEnrollment))
                return null;

            byte[] template = new byte[finger.Length - 1];
            System.Array.Copy(finger, 1, template, 0, template.Length);
            return new EnrollmentResult { Template = template, TemplateFormat = TemplateFormat, TemplateQuality = finger[0] };
        }
    }
}
