/*
 * Checks printing rules on their own, without the running program. It covers how PrintFunctions
 * chooses orientation and two-sided printing from the front and back images. It also covers how
 * FargoPrinter.RetryUntil loops using PluginHelpers.printJobRetryWait, and how
 * SocketHelper.Receive ends when the other side closes.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using PortalPluginsManager.Printing;
using Xunit;

namespace PortalPluginsManager.Tests
{
    /// <summary>
    /// The rules the print job rests on: page orientation, the back page and the wait for a card.
    /// </summary>
    public class PrintingRulesTests
    {
        [Fact]
        public void OrientationAndBackPageFollowTheCardImages()
        {
            // 86 by 54 is wider than tall and 54 by 86 is taller than wide; only the shape matters
            // to the rules.
            using (Bitmap landscape = new Bitmap(86, 54))
            using (Bitmap portrait = new Bitmap(54, 86))
            {
                Assert.True(PrintFunctions.GetOrientationLandscape(landscape, portrait));
                Assert.False(PrintFunctions.GetOrientationLandscape(portrait, landscape));
                // With no front image the back's shape decides, and with neither image the answer
                // is landscape.
                Assert.False(PrintFunctions.GetOrientationLandscape(null, portrait));
                Assert.True(PrintFunctions.GetOrientationLandscape(null, null));

                // Two sides are printed exactly when a back image is given, whether or not there
                // is a front.
                Assert.False(PrintFunctions.GetCardDualSidedPrint(landscape, null));
                Assert.True(PrintFunctions.GetCardDualSidedPrint(landscape, portrait));
                Assert.True(PrintFunctions.GetCardDualSidedPrint(null, portrait));
                Assert.False(PrintFunctions.GetCardDualSidedPrint(null, null));
            }
        }

        [Fact]
        public void AWaitingJobTriesAgainUntilItsTimeout()
        {
            // A wait of 1 keeps the retries short; this static setting stays changed for later
            // tests in the same run.
            PluginHelpers.printJobRetryWait = 1;
            int tries = 0;
            // With false as the second argument the condition is tried only once, and its false
            // result is returned.
            Assert.False(FargoPrinter.RetryUntil(() => ++tries > 5, false, 10));
            Assert.Equal(1, tries);

            tries = 0;
            // While retrying, a timeout of 2 with a wait of 1 allows two tries before giving up.
            Assert.False(FargoPrinter.RetryUntil(() => ++tries > 5, true, 2));
            Assert.Equal(2, tries);

            tries = 0;
            // The loop stops at the first true result, here on the second try, and returns true.
            Assert.True(FargoPrinter.RetryUntil(() => ++tries == 2, true, 10));
            Assert.Equal(2, tries);
        }

        [Fact]
        public void AReceiveWithoutTimeoutEndsWhenThePeerCloses()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                // Accepting the connection and closing it at once makes the peer close before any
                // data arrives.
                listener.AcceptTcpClient().Close();
                // A timeout of 0 sets no limit on the receive, so only the close can end the call;
                // its exception comes out through the task.
                Task receive = Task.Run(() => SocketHelper.Receive(client.Client, new byte[16], 0, 16, 0));
                Assert.True(((IAsyncResult)receive).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(10)));
                Assert.Equal("Connection closed.", receive.Exception.InnerException.Message);
            }
            listener.Stop();
        }
    }
}
