/*
 * Runs an RfidReaderService against a fresh folder of simulated readers and follows it through the
 * messages it logs, captured in memory. The sequence covers no reader, a reader connected, a card
 * added and removed, the reader unplugged and plugged back, and a swap to another reader. The
 * closing counts show that Reader A's disconnection and each card are logged just once per event.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using RALRAREX.ERP.RfidReader;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace RALRAREX.Tests
{
    public class RfidReaderServiceTests
    {
        readonly MemoryAppender _log = new MemoryAppender();
        readonly string _readers = TestData.Readers();

        public RfidReaderServiceTests()
        {
            // Attaches the memory appender to the test assembly's log repository, which Logged
            // reads back.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(RfidReaderServiceTests).Assembly), _log);
        }

        string[] Logged(string start)
        {
            // Matches on the start of each rendered message, so the result holds every such
            // message since the test began.
            return _log.GetEvents().Select(e => e.RenderedMessage).Where(message => message.StartsWith(start)).ToArray();
        }

        void WaitFor(string start, int count = 1)
        {
            // The count is a running total, so waiting for a repeat of a message needs count 2,
            // not a new call with 1.
            TestData.WaitUntil(() => Logged(start).Length >= count);
        }

        [Fact]
        public void WatchesTheReaderAndAnnouncesEachCardOnce()
        {
            var readerA = Path.Combine(_readers, "Reader A");
            using (var service = new RfidReaderService())
            {
                service.Start();
                WaitFor("Failed to find card reader.");

                Directory.CreateDirectory(readerA);
                WaitFor("Card reader connected: Reader A");
                TestData.PutCard(readerA, "04A1B2C3D4E5F6");
                WaitFor("Card added. UID: ");
                // Substring(17) skips the 17 characters of "Card added. UID: " and leaves the
                // encrypted UID in its hyphenated hex form.
                Assert.Equal(new byte[] { 0x04, 0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6 }, TestData.Decrypt(Logged("Card added. UID: ")[0].Substring(17)));
                File.Delete(Path.Combine(readerA, "uid"));
                WaitFor("Card removed.");

                // Unplugged after a poll that found it again, and plugged back, the reader
                // announces the next card once.
                Thread.Sleep(5000);
                Directory.Delete(readerA, true);
                WaitFor("Card reader disconnected: Reader A.");
                Directory.CreateDirectory(readerA);
                WaitFor("Card reader connected: Reader A", 2);
                TestData.PutCard(readerA, "0A0B0C0D");
                WaitFor("Card added. UID: ", 2);

                // Swapped for another reader.
                Directory.Delete(readerA, true);
                Directory.CreateDirectory(Path.Combine(_readers, "Reader B"));
                WaitFor("Card reader connected: Reader B");
                // Two disconnections of Reader A, the unplug and the swap, and still two cards
                // added for the two cards put, so nothing was announced twice.
                Assert.Equal(2, Logged("Card reader disconnected: Reader A.").Length);
                Assert.Equal(2, Logged("Card added. UID: ").Length);
                service.Stop();
            }
        }
    }
}
