/*
 * Exercises the tag reader library inside the test process. ConfigForm saves and reloads its
 * settings under USERPROFILE, keyed by the name it is given, and cmdReadTag reads both tag codes
 * over a serial line. Each test object gets its own profile folder, because xUnit builds a new
 * instance for every test. A test that needs a reader calls StartReader to link COM5 in the
 * current directory to a TagReader process or a TCP echo. Dispose stops that reader and deletes
 * both the link and the profile.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using SerialCommDll;
using Xunit;

namespace PortalPluginsManager.Tests
{
    /// <summary>
    /// The tag reader library: its saved settings and its serial protocol, with a reader on a
    /// pseudo-terminal linked as COM5 in the working folder.
    /// </summary>
    public class TagReaderTests : IDisposable
    {
        private readonly string profile = Path.Combine(Path.GetTempPath(), "ppm-tagreader-" + Guid.NewGuid());
        private Process reader;

        public TagReaderTests()
        {
            Directory.CreateDirectory(profile);
            // Set on the test process itself, so every ConfigForm created here reads and writes
            // its settings in this folder.
            Environment.SetEnvironmentVariable("USERPROFILE", profile);
        }

        public void Dispose()
        {
            if (reader != null)
            {
                reader.Kill();
                reader.WaitForExit();
                // The COM5 link sits in the current directory, not in the profile, so it has to be
                // removed separately.
                File.Delete("COM5");
            }
            Directory.Delete(profile, true);
        }

        private void StartReader(string address)
        {
            reader = Process.Start(new ProcessStartInfo("socat", "PTY,link=COM5,raw,echo=0 " + address) { UseShellExecute = false });
            // Waits up to 40 × 100 ms for socat to create the link, and carries on even if the
            // link never appears.
            for (int i = 0; i < 40 && !File.Exists("COM5"); i++)
                Thread.Sleep(100);
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            // Searches nested controls as well and takes the first match; a name that is not found
            // throws.
            return (T)form.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// cmdReadTag returns a char pointer, hence the unsafe block; new string copies the text
        /// before the form is disposed.
        /// </summary>
        private static unsafe string ReadTag(string appName)
        {
            using (ConfigForm form = new ConfigForm(appName))
                return new string(form.cmdReadTag());
        }

        [Fact]
        public void SettingsAreKeptAcrossDialogs()
        {
            using (ConfigForm form = new ConfigForm("settings"))
            {
                // A new profile starts with low-frequency reading on. The changes below are saved
                // when the form is disposed, as the file check after the block shows.
                Assert.True(Find<CheckBox>(form, "checkBoxLowTagFreq").Checked);
                Find<ComboBox>(form, "comboBoxTruncationFormat").SelectedIndex = 3;
                Find<CheckBox>(form, "checkBoxLowTagFreq").Checked = false;
            }
            Assert.True(File.Exists(Path.Combine(profile, "settings.tagreader.settings.xml")));
            using (ConfigForm form = new ConfigForm("settings"))
            {
                Assert.Equal(3, Find<ComboBox>(form, "comboBoxTruncationFormat").SelectedIndex);
                Assert.False(Find<CheckBox>(form, "checkBoxLowTagFreq").Checked);
                Assert.True(Find<CheckBox>(form, "checkBoxHighTagFreq").Checked);
            }

            // A saved index past the six formats is reset to untruncated.
            string file = Path.Combine(profile, "settings.tagreader.settings.xml");
            // Edits the saved index in the XML directly, since the combo box offers only six
            // formats to pick from.
            File.WriteAllText(file, File.ReadAllText(file).Replace("<truncation>3<", "<truncation>6<"));
            using (ConfigForm form = new ConfigForm("settings"))
                Assert.Equal(0, Find<ComboBox>(form, "comboBoxTruncationFormat").SelectedIndex);
        }

        [Fact]
        public void TagCodesAreTruncatedAndFilteredAsSet()
        {
            StartReader("EXEC:\"mono " + Path.Combine(ProgramFixture.Root, "stubs", "TagReader", "bin", "Debug", "net48", "TagReader.exe") + " 1234567 81985529216486895\"");
            // One expected high code for each truncation index, with index 0 leaving the full
            // code.
            string[] expected = { "81985529216486895", "52719", "11259375", "2309737967", "444691369455", "920735923817967" };
            for (int format = 0; format < expected.Length; format++)
            {
                using (ConfigForm form = new ConfigForm("truncation"))
                    Find<ComboBox>(form, "comboBoxTruncationFormat").SelectedIndex = format;
                // Format 1 also changes the low code to 54919, while every other format leaves
                // 1234567 as it is.
                Assert.Equal("L:" + (format == 1 ? "54919" : "1234567") + ";H:" + expected[format], ReadTag("truncation"));
            }
            using (ConfigForm form = new ConfigForm("truncation"))
                Find<CheckBox>(form, "checkBoxHighTagFreq").Checked = false;
            // With high-frequency reading switched off, the high code is left empty.
            Assert.Equal("L:1234567;H:", ReadTag("truncation"));
        }

        [Fact]
        public void RepliesWithABadCrcAreRejected()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            StartReader("TCP:127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            bool corrupt = false;
            // Echoes each 10-byte frame back. It reads one byte first so that a closed connection
            // ends the loop, then fills in the rest.
            Thread echo = new Thread(() =>
            {
                // A synchronise reply is the request itself; an echo of a read request holds no codes.
                using (NetworkStream stream = listener.AcceptTcpClient().GetStream())
                {
                    byte[] frame = new byte[10];
                    while (stream.Read(frame, 0, 1) == 1)
                    {
                        for (int length = 1; length < 10;)
                            length += stream.Read(frame, length, 10 - length);
                        if (corrupt)
                            frame[8] = (byte)(frame[8] == '0' ? '1' : '0');
                        stream.Write(frame, 0, 10);
                    }
                }
            }) { IsBackground = true };
            // Runs as a background thread, so a test that fails before the listener stops cannot
            // keep the process alive.
            echo.Start();

            // Clean echoes pass the synchronise step but carry no codes, so both reads fail.
            Assert.Equal("L:Read failed;H:Read failed", ReadTag("crc"));
            corrupt = true;
            // Corrupt replies fail even the synchronise step, so both readers are reported as
            // missing.
            Assert.Equal("L:No reader found;H:No reader found", ReadTag("crc"));
            listener.Stop();
        }
    }
}
