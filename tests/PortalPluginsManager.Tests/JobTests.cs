/*
 * Drives the running program through each kind of job and compares the exact JSON answer. Each
 * request is one WebSocket message sent through the shared ProgramFixture. Scanner jobs depend on
 * a finger.bin file that PutFinger writes into a scanner's folder under the program folder and
 * LiftFinger deletes. For that reason each finger test lifts the finger in a finally block and
 * then checks the answer for an empty scanner. All tests share one program instance from the class
 * fixture, so none may stop it or leave a finger file behind; the second-start test kills only the
 * extra process it launched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace PortalPluginsManager.Tests
{
    /// <summary>
    /// Each job as a web page starts it: one message to the running program, one answer.
    /// </summary>
    public class JobTests : IClassFixture<ProgramFixture>
    {
        /// <summary>
        /// xUnit builds this once for the whole class, so state one test leaves behind, such as a
        /// finger file, is seen by the next.
        /// </summary>
        private readonly ProgramFixture program;

        public JobTests(ProgramFixture program)
        {
            this.program = program;
        }

        /// <summary>
        /// Puts a finger on a stand-in scanner: byte 0 is the quality, the rest the template.
        /// </summary>
        private static string PutFinger(string scanner, byte quality, int templateLength)
        {
            // The template is the bytes 1 to templateLength: a length of 3 gives 01 02 03, and the
            // file then holds quality, 01, 02, 03. Every length used here stays below 256, so no
            // byte wraps.
            byte[] template = Enumerable.Range(1, templateLength).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(ProgramFixture.ProgramFolder, scanner, "finger.bin"), new[] { quality }.Concat(template).ToArray());
            // Returns the template as uppercase hex, two characters per byte, which is the form
            // enrollData takes in the answers; 100 bytes give 200 characters.
            return string.Concat(template.Select(b => b.ToString("X2")));
        }

        private static void LiftFinger(string scanner)
        {
            // File.Delete does nothing when the file is absent, so lifting a finger twice does no
            // harm.
            File.Delete(Path.Combine(ProgramFixture.ProgramFolder, scanner, "finger.bin"));
        }

        [Fact]
        public void ASecondStartNamesTheProcessHoldingThePorts()
        {
            // Starts a second copy with its output redirected so its port messages can be read,
            // while the fixture's copy still holds both ports.
            using (Process second = program.Start("mono", "PortalPluginsManager.exe", true))
            {
                try
                {
                    // Lines are read on a task so that a copy which never prints the closing line
                    // cannot hang the test past the 60-second wait below.
                    Task<string> log = Task.Run(() =>
                    {
                        string text = "", line;
                        // Stops at the end of the output or at the line announcing the close, and
                        // that line itself is not kept.
                        while ((line = second.StandardOutput.ReadLine()) != null && !line.Contains("will now close"))
                            text += line + "\n";
                        return text;
                    });
                    Assert.True(log.Wait(TimeSpan.FromSeconds(60)));
                    // Each message ends with the fixture's process ID, so a match proves the
                    // program names the real holder; the name between the quotes may be anything
                    // except a quote.
                    string holder = "' (Process ID: " + program.ProcessId + ")!";
                    Assert.Matches("Port " + program.WsPort + " is already in use by '[^']+" + Regex.Escape(holder) + "\n" +
                        "Port " + program.WssPort + " is already in use by '[^']+" + Regex.Escape(holder), log.Result);
                }
                finally
                {
                    // Kills the second copy only if it has not closed by itself, so a failed
                    // assertion still leaves no extra process running.
                    if (!second.HasExited)
                        second.Kill();
                }
            }
            // The first instance goes on serving.
            Assert.Equal("{\"enrollType\":\"morpho\",\"validatePlugin\":\"valid\"}", program.Send("{enrollType:'morpho', validatePlugin:'true'}"));
        }

        [Fact]
        public void ValidationAnswersWhetherThePluginFolderExists()
        {
            Assert.Equal("{\"enrollType\":\"morpho\",\"validatePlugin\":\"valid\"}", program.Send("{enrollType:'morpho', validatePlugin:'true'}"));
            // Sending the same request over wss shows that both ports answer alike; nitgen answers
            // notvalid because it has no plugin folder beside the program.
            Assert.Equal("{\"enrollType\":\"morpho\",\"validatePlugin\":\"valid\"}", program.Send("{enrollType:'morpho', validatePlugin:'true'}", true));
            Assert.Equal("{\"enrollType\":\"nitgen\",\"validatePlugin\":\"notvalid\"}", program.Send("{enrollType:'nitgen', validatePlugin:'true'}", true));
        }

        [Fact]
        public void MessagesInEitherQuotingAreReformedAndParsed()
        {
            Assert.Equal("{\"enrollType\":\"suprema\",\"validatePlugin\":\"valid\"}", program.Send("{\"enrollType\": \"suprema\", \"validatePlugin\": \"true\"}"));
            Assert.Equal("{\"enrollType\":\"suprema\",\"validatePlugin\":\"valid\"}", program.Send("{ 'enrollType' : 'suprema' , validatePlugin:\"true\" }"));
            // Without validatePlugin the message is a command; nitgen has no capture code.
            Assert.Equal("{\"enrollType\":\"nitgen\",\"validatePlugin\":\"notvalid\"}", program.Send("{enrollType:'nitgen'}"));
            // A quoted value keeps its colons and commas.
            Assert.Equal("{\"enrollType\":\"print\",\"masterId\":\"12:30, B\",\"tagCode\":\"\",\"tagType\":\"\",\"printType\":\"CANCEL_JOB\",\"status\":\"SUCCESS\"}",
                program.Send("{enrollType:'print', printType:'CANCEL_JOB', masterId:'12:30, B'}"));
            // A job that fails is answered at once as one that gave nothing.
            Task<string> failed = Task.Run(() => program.Send("{enrollType:'morpho', formatType:'NO_SUCH_FORMAT'}"));
            // The job is given at most 20 seconds, because a failed job must answer rather than
            // wait for a finger.
            Assert.True(failed.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal("{\"enrollType\":\"morpho\",\"validatePlugin\":\"notvalid\"}", failed.Result);
        }

        [Fact]
        public void MorphoEnrollsTheFingerOnTheScanner()
        {
            // Quality 70 passes the qualityThreshold of 50 sent below, and templateQuality echoes
            // that 70 back.
            string template = PutFinger("morpho", 70, 100);
            try
            {
                // Uncompressed, the whole 100-byte template comes back. In the second request
                // compressedSize 64 keeps 64 bytes, which are the first 128 hex characters.
                Assert.Equal("{\"enrollType\":\"morpho\",\"enrollData\":\":data=" + template + ":formatType=PK_FVP:templateQuality=70;\"}",
                    program.Send("{enrollType:'morpho', formatType:'PK_FVP', consolidate:'true', qualityThreshold:'50', coderAlgorithm:'V10', compressed:'false'}"));
                // Enum fields take a number too; a compressed template is fitted to compressedSize bytes.
                Assert.Equal("{\"enrollType\":\"morpho\",\"enrollData\":\":data=" + template.Substring(0, 128) + ":formatType=PK_COMP:templateQuality=70;\"}",
                    program.Send("{enrollType:'morpho', formatType:'7', qualityThreshold:'50', coderAlgorithm:'2', compressed:'true', compressedSize:'64'}"));
            }
            finally
            {
                LiftFinger("morpho");
            }
            // With the finger lifted the answer is data=0 with quality 0, even when compression is
            // asked for.
            Assert.Equal("{\"enrollType\":\"morpho\",\"enrollData\":\":data=0:formatType=PK_FVP:templateQuality=0;\"}",
                program.Send("{enrollType:'morpho', formatType:'PK_FVP', compressed:'true', compressedSize:'64'}"));
        }

        [Fact]
        public void SupremaCapturesAFingerOfTheRequiredQuality()
        {
            // The 200 template bytes give 400 hex characters, and the answer pads them with '0' to
            // 768 characters, which is 384 bytes.
            string template = PutFinger("suprema", 85, 200);
            try
            {
                Assert.Equal("{\"enrollType\":\"suprema\",\"enrollData\":\":data=" + template.PadRight(768, '0') + ":formatType=UFM_TEMPLATE_TYPE_ISO19794_2:templateQuality=85;\"}",
                    program.Send("{enrollType:'suprema', formatType:'UFM_TEMPLATE_TYPE_ISO19794_2'}"));
                // Quality 40 is below the trackbar's 80: the form's own timeout ends the job.
                PutFinger("suprema", 40, 200);
                // formatType '2003' is answered as UFM_TEMPLATE_TYPE_ANSI378, and a capture that
                // timed out gives data=0 with quality 0.
                Assert.Equal("{\"enrollType\":\"suprema\",\"enrollData\":\":data=0:formatType=UFM_TEMPLATE_TYPE_ANSI378:templateQuality=0;\"}",
                    program.Send("{enrollType:'suprema', formatType:'2003'}"));
            }
            finally
            {
                LiftFinger("suprema");
            }
            // Once the finger is lifted, the SUPREMA format gets the same empty answer.
            Assert.Equal("{\"enrollType\":\"suprema\",\"enrollData\":\":data=0:formatType=UFM_TEMPLATE_TYPE_SUPREMA:templateQuality=0;\"}",
                program.Send("{enrollType:'suprema', formatType:'UFM_TEMPLATE_TYPE_SUPREMA'}"));
        }

        [Fact]
        public void MdeReadsTheTagsOnTheReader()
        {
            // The fixture's tag reader reports LowTag and HighTag, and LOW_TAG and HIGH_TAG each
            // pick one of them.
            Assert.Equal("{\"enrollType\":\"mde\",\"enrollData\":\":data=" + ProgramFixture.LowTag + ":formatType=LOW_TAG;\"}", program.Send("{enrollType:'mde', formatType:'LOW_TAG'}"));
            Assert.Equal("{\"enrollType\":\"mde\",\"enrollData\":\":data=" + ProgramFixture.HighTag + ":formatType=HIGH_TAG;\"}", program.Send("{enrollType:'mde', formatType:'HIGH_TAG'}"));
            // With no formatType the answer is DUAL: the low code, a comma, then the high code.
            Assert.Equal("{\"enrollType\":\"mde\",\"enrollData\":\":data=" + ProgramFixture.LowTag + "," + ProgramFixture.HighTag + ":formatType=DUAL;\"}", program.Send("{enrollType:'mde'}"));
        }

        [Fact]
        public void OmnikeyWithoutAReaderAnswersAnError()
        {
            // No card reader is attached, so omnikey puts its error text in enrollData instead of
            // answering with a status field.
            Assert.Equal("{\"enrollType\":\"omnikey\",\"enrollData\":\"Error - No card reader found\"}", program.Send("{enrollType:'omnikey', writeCardData:'true'}"));
        }

        [Fact]
        public void PrintJobsAnswerTheirStatus()
        {
            // No printer can be found here, so a print job fails; a cancel needs none.
            Assert.Equal("{\"enrollType\":\"print\",\"masterId\":\"42\",\"tagCode\":\"\",\"tagType\":\"\",\"printType\":\"PRINT_JOB\",\"status\":\"FAILURE\"}",
                program.Send("{enrollType:'print', printType:'PRINT_JOB', masterId:'42', cardId:'7', printerName:'Card Printer', timeout:'5'}"));
            // printType '0' is answered as CANCEL_JOB, which shows that a number is read as the
            // job kind.
            Assert.Equal("{\"enrollType\":\"print\",\"masterId\":\"42\",\"tagCode\":\"\",\"tagType\":\"\",\"printType\":\"CANCEL_JOB\",\"status\":\"SUCCESS\"}",
                program.Send("{enrollType:'print', printType:'0', masterId:'42'}"));
            // SCAN_ONLY finds no tag within its 5-second timeout and answers tagType UNKNOWN with
            // FAILURE.
            Assert.Equal("{\"enrollType\":\"print\",\"masterId\":\"42\",\"tagCode\":\"\",\"tagType\":\"UNKNOWN\",\"printType\":\"SCAN_ONLY\",\"status\":\"FAILURE\"}",
                program.Send("{enrollType:'print', printType:'SCAN_ONLY', masterId:'42', timeout:'5'}"));
            // REPRINT fails here as well; of these jobs only CANCEL_JOB succeeds without a
            // printer.
            Assert.Equal("{\"enrollType\":\"print\",\"masterId\":\"42\",\"tagCode\":\"\",\"tagType\":\"\",\"printType\":\"REPRINT\",\"status\":\"FAILURE\"}",
                program.Send("{enrollType:'print', printType:'REPRINT', masterId:'42'}"));
        }
    }
}
