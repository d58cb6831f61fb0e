/*
 * Handles the card printer commands from the web page. Print parses the same message twice, once
 * as the job and once as a command, and copies the job's ids and type into a printResponse. It
 * then runs the job and sets status from the result, and any exception is logged and leaves status
 * at FAILURE. Printing draws the card images onto a document sent to the named printer. The scan
 * types reuse CommandMessages.ReadCard and retry it through RetryUntil.
 */
using System;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Threading;
using Newtonsoft.Json;
using PortalPluginsManager.Messages;
using PortalPluginsManager.Models;
using PortalPluginsManager.Properties;

namespace PortalPluginsManager.Printing
{
    /// <summary>
    /// Runs a card printer job for the web page: prints a card, reads (and writes) the card at the
    /// printer's encoder, or cancels.
    /// </summary>
    public class FargoPrinter
    {
        public static string Print(string message)
        {
            cardPrinting job = ParseHelpers.ParseSingleJSON<cardPrinting>(message);
            command cmd = ParseHelpers.ParseSingleJSON<command>(message);
            printResponse response = new printResponse();
            response.enrollType = job.enrollType;
            response.masterId = job.masterId;
            // The raw text is set first so that an unparsable printType still appears in the
            // answer. Once parsing succeeds, it is replaced by the enum's name.
            response.printType = cmd.printType;
            response.tagCode = "";
            response.tagType = "";
            // FAILURE is the starting value, so an exception in any branch reports failure.
            FargoPrintStatus status = FargoPrintStatus.FAILURE;
            try
            {
                PrintJobTypeEnum printType = ParseHelpers.ParseEnum<PrintJobTypeEnum>(cmd.printType);
                response.printType = printType.ToString();
                switch (printType)
                {
                    case PrintJobTypeEnum.CANCEL_JOB:
                        // Cancel needs no device action and always reports success.
                        status = FargoPrintStatus.SUCCESS;
                        break;
                    case PrintJobTypeEnum.PRINT_JOB:
                        status = PrintCard(job);
                        break;
                    default:
                        // Every type other than cancel and print is treated as a scan. job.timeout
                        // must convert to an int, or the exception ends the job as FAILURE.
                        status = ScanCard(cmd, printType, Convert.ToInt32(job.timeout), response);
                        break;
                }
            }
            catch (Exception e)
            {
                PluginHelpers.LogException(DateTime.Now.ToString(), "Print job failed: " + e.Message, EventLogEntryType.Information);
            }
            response.status = status.ToString();
            return JsonConvert.SerializeObject(response);
        }

        private static FargoPrintStatus PrintCard(cardPrinting job)
        {
            // A printer that is not plugged in fails the job before anything is sent to it.
            if (!PrintersHelper.isPrinterPluggedIn(job.printerName))
                return FargoPrintStatus.FAILURE;

            // Both card faces come from images built into the program's resources. The job
            // supplies only the document name, the printer and the master id, and a non-numeric
            // masterId throws here.
            PrintQueueJob queueJob = new PrintQueueJob("Card " + job.cardId, FargoPrintJobTypeEnum.PRINT_ONLY,
                Convert.ToInt32(job.masterId), Resources.cardfront_landscape, Resources.card_back, "", FargoPrintStatus.UNKNOWN);
            using (PrintDocument document = new PrintDocument())
            {
                document.DocumentName = queueJob.printJobName;
                document.PrinterSettings.PrinterName = job.printerName;
                document.DefaultPageSettings.Landscape = PrintFunctions.GetOrientationLandscape(queueJob.cardFrontImage, queueJob.cardBackImage);
                // PrintPage runs once for each page. backSide makes the first call draw the front
                // and any later call draw the back.
                bool backSide = false;
                document.PrintPage += (sender, e) =>
                {
                    e.Graphics.DrawImage(backSide ? queueJob.cardBackImage : queueJob.cardFrontImage, e.PageBounds);
                    // A second page is requested only after the front, and only for a dual-sided
                    // card, so a single-sided card prints one page.
                    e.HasMorePages = !backSide && PrintFunctions.GetCardDualSidedPrint(queueJob.cardFrontImage, queueJob.cardBackImage);
                    backSide = true;
                };
                document.Print();
            }
            // SUCCESS is set once Print has returned without throwing.
            queueJob.printJobStatus = FargoPrintStatus.SUCCESS;
            return queueJob.printJobStatus;
        }

        /// <summary>
        /// Reads the card at the encoder with the omnikey job's code, and for the write types also
        /// writes it. The _WAIT types try again until timeout seconds pass.
        /// </summary>
        private static FargoPrintStatus ScanCard(command cmd, PrintJobTypeEnum printType, int timeout, printResponse response)
        {
            bool wait = printType == PrintJobTypeEnum.SCAN_WAIT || printType == PrintJobTypeEnum.SCAN_WRITE_WAIT;
            bool write = printType == PrintJobTypeEnum.SCAN_WRITE_ONLY || printType == PrintJobTypeEnum.SCAN_WRITE_WAIT;
            // This overrides the command's own writeCardData, so the print type alone decides
            // whether ReadCard writes.
            cmd.writeCardData = write ? "true" : "false";
            bool done = RetryUntil(() =>
            {
                string number, cardType;
                string enrollData = CommandMessages.ReadCard(cmd, out number, out cardType);
                // These are overwritten on every attempt, so the answer carries the last attempt's
                // values, or an empty number and UNKNOWN if no card was read.
                response.tagCode = number;
                response.tagType = cardType;
                // An attempt succeeds when ReadCard set a non-empty number, a PACS read's message
                // included, and, for write jobs, its text contains the write success message.
                return number != "" && (!write || enrollData.Contains("Success - Seos data written OK"));
            }, wait, timeout);
            return done ? FargoPrintStatus.SUCCESS : FargoPrintStatus.FAILURE;
        }

        /// <summary>
        /// Runs attempt until it succeeds. Without wait it runs once; with wait it tries again every
        /// PluginHelpers.printJobRetryWait seconds until timeout seconds have passed.
        /// </summary>
        internal static bool RetryUntil(Func<bool> attempt, bool wait, int timeout)
        {
            // The deadline is fixed before the first attempt, so the time the attempts themselves
            // take also counts against timeout.
            DateTime end = DateTime.Now.AddSeconds(timeout);
            while (!attempt())
            {
                // The loop gives up instead of sleeping when the next try would start after the
                // deadline. For example, with a timeout of 10 and a wait of 3, tries start at
                // about 0, 3, 6 and 9 seconds, and after the one at 9 the check 12 > 10 ends the
                // loop.
                if (!wait || DateTime.Now.AddSeconds(PluginHelpers.printJobRetryWait) > end)
                    return false;
                Thread.Sleep(PluginHelpers.printJobRetryWait * 1000);
            }
            return true;
        }
    }
}
