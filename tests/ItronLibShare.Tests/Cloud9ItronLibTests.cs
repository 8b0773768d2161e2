/*
 * Exercises Cloud9ItronLib end to end against terminal files instead of devices. Each test writes
 * Name=Value lines to a text file named after the device type, opens that file as the port, sends
 * one command and collects the answer with getReadMsg as a status and a message. Status 0 carries
 * a tab-separated callback text or a card as JSON, -1 an error, and -3 comes back when no card
 * arrived within the wait. The log tests read the day's HCCLIB file, which the static constructor
 * prepares before any library call.
 */
using ItronLibShare;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

// The library keeps its answer in static fields: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ItronLibShare.Tests
{
    public class Cloud9ItronLibTests
    {
        /// <summary>
        /// Only the last four digits, 0119, may reach the log (see the masked Track1 and Track2
        /// asserts), and the middle digits 9001010 must not.
        /// </summary>
        private const string Pan = "4761739001010119";
        /// <summary>
        /// The library gives this track back with '=' in place of 'D', as the swipe and chip tests
        /// expect.
        /// </summary>
        private const string Track2 = "Track2=" + Pan + "D22122011143804400000";
        /// <summary>
        /// Chip data as TLV, whose 5A value the tests expect back as EMV5A; its 5F2403221231 part
        /// must never reach the log.
        /// </summary>
        private const string ChipData = "IcTracks=5A08" + Pan + "5F24032212319F34031E03009F360200019F370412345678";
        private const string LogFolder = "C:/NORNERIX/PDC/log/";
        /// <summary>
        /// The date is taken once, when the class loads, so every test reads the same file.
        /// </summary>
        private static readonly string LogFile = LogFolder + "HCCLIB." + DateTime.Now.ToString("yyyy-MM-dd") + ".log";

        // ZLogger looks for its folder once, at its first use: make it, with an empty log, before any test runs.
        static Cloud9ItronLibTests()
        {
            Directory.CreateDirectory(LogFolder);
            // Deleting the old log makes the DoesNotContain checks see only what this run wrote.
            File.Delete(LogFile);
        }

        private static string Terminal(string name, params string[] lines)
        {
            // Each call overwrites the file for that device name, which is only sound because
            // tests do not run in parallel.
            string path = Path.GetFullPath(name + ".txt");
            File.WriteAllLines(path, lines);
            return path;
        }

        private static Cloud9ItronLib Open(string deviceType, params string[] lines)
        {
            Cloud9ItronLib itron = new Cloud9ItronLib();
            // The second argument, the port, is the terminal file's full path.
            Assert.True(itron.openPort(deviceType, Terminal(deviceType, lines)));
            return itron;
        }

        private static (int status, string msg) Read(Cloud9ItronLib itron, int timeout = 5)
        {
            // A missing message becomes null instead of throwing.
            int status = itron.getReadMsg(out StringBuilder msg, timeout);
            return (status, msg?.ToString());
        }

        private static JObject ReadCard(Cloud9ItronLib itron, string amount, string tranType)
        {
            itron.processSwipeCard(amount, tranType);
            var (status, msg) = Read(itron);
            Assert.Equal(0, status);
            return JObject.Parse(msg);
        }

        [Fact]
        public void OpenPortPicksTheTerminalAndFailsOnAMissingPort()
        {
            Open("I9").close();
            Open("M6").close();
            // A path with no file must make openPort return false, not throw.
            Assert.False(new Cloud9ItronLib().openPort("I9", Path.GetFullPath("no-such-port")));
        }

        [Theory]
        [InlineData("I9", "18", "4939303031323334", "\tModel Name: i9\tFirmware Version: 1.0\tSN: I9001234")]
        [InlineData("M6", "20", "00880162035A1B2C", "\tterminalType: 20\tFirmware Version: 1.0\tSN: 00880162035a1b2c")]
        public void TerminalInfoNamesTheModelAndShowsTheSerialNumber(string deviceType, string type, string tsn, string expected)
        {
            // The I9 row expects a model name and the serial in another form than the given hex;
            // the M6 row expects the type number and the serial in lowercase.
            Cloud9ItronLib itron = Open(deviceType, "TerminalType=" + type, "FirmwareVer=1.0", "Tsn=" + tsn);
            itron.getTerminalInfo();
            Assert.Equal((0, "onGetTerminalInfo" + expected), Read(itron));
            itron.close();
        }

        [Theory]
        [InlineData(Track2, "Track1=B" + Pan + "^TEST/CARD^2212201", "Track2", Pan + "=22122011143804400000")]
        [InlineData("", "Track1=B" + Pan + "^TEST/CARD^2212201", "Track1", "B" + Pan + "^TEST/CARD^2212201")]
        public void SwipedCardOnAnI9GivesItsTrack(string track2, string track1, string key, string expected)
        {
            JObject card = ReadCard(Open("I9", "TerminalType=18", "CardType=0", track1, track2), "10.00", "Sale");
            Assert.Equal(expected, (string)card[key]);
            Assert.Equal("Swipe", (string)card["EntryModel"]);
        }

        [Fact]
        public void ChipCardRefundOnAnM6GivesTheEmvTags()
        {
            // The amount 12.34 comes back as EMV9F02 000000001234, its digits padded to twelve;
            // Refund gives EMV9C "20".
            JObject card = ReadCard(Open("M6", "CardType=1", Track2, ChipData), "12.34", "Refund");
            Assert.Equal(Pan + "=22122011143804400000", (string)card["Track2"]);
            Assert.Equal(Pan, (string)card["EMV5A"]);
            Assert.Equal("20", (string)card["EMV9C"]);
            Assert.Equal("000000001234", (string)card["EMV9F02"]);
            Assert.Equal("30", (string)card["EMV1001"]);
            Assert.Equal("31", (string)card["EMV1002"]);
            Assert.Equal("000000000000", (string)card["EMV9F03"]);
            Assert.Equal("43", (string)card["EMV9001"]);
            Assert.Equal("ChipContact", (string)card["EntryModel"]);
        }

        [Fact]
        public void KeyedCardGivesAccountNumberAndExpiryDate()
        {
            Cloud9ItronLib itron = Open("M6", "CardType=4", "CardNo=" + Pan, "CardexpiryDate=2212");
            itron.processSwipeCard("5", "Sale");
            // the terminal answers before the caller starts to wait: the answer is kept
            Thread.Sleep(1000);
            var (status, msg) = Read(itron, 2);
            Assert.Equal(0, status);
            JObject card = JObject.Parse(msg);
            Assert.Equal(Pan, (string)card["AccountNum"]);
            Assert.Equal("2212", (string)card["ExpDate"]);
            Assert.Equal("Manual", (string)card["EntryModel"]);
        }

        [Fact]
        public void ContactlessCardWithNoTracksAndNoCvmResultsIsRead()
        {
            // No track lines at all: the card must still parse with only the chip's 5A, and its
            // number must stay out of the log.
            JObject card = ReadCard(Open("M6", "CardType=3", "IcTracks=5A085413330089010012"), "5", "Sale");
            Assert.Equal("5413330089010012", (string)card["EMV5A"]);
            Assert.Null(card["EMV1001"]);
            Assert.Equal("ChipContactless", (string)card["EntryModel"]);
            Assert.DoesNotContain("5413330089010012", File.ReadAllText(LogFile));
        }

        [Fact]
        public void CardDataThatCannotBeUsedGivesAnError()
        {
            // 9F34 81 FF declares a 255-byte value with no bytes after it, which the library must
            // report as status -1.
            Cloud9ItronLib itron = Open("M6", "CardType=1", Track2, "IcTracks=9F3481FF");
            itron.processSwipeCard("5", "Sale");
            Assert.Equal(-1, Read(itron).status);
        }

        [Fact]
        public void NoCardTimesOutAndStopTradeEndsTheWait()
        {
            Cloud9ItronLib itron = Open("I9", "TerminalType=18");
            itron.processSwipeCard("5", "Sale");
            // With no CardType line the terminal keeps polling, so the one-second wait ends with
            // -3.
            Assert.Equal(-3, Read(itron, 1).status);
            // stopTrade ends the still-running card wait, and its own answer is the next message
            // read.
            itron.stopTrade();
            Assert.Equal((0, "onStopTradeSuccess"), Read(itron));
            itron.close();
        }

        [Fact]
        public void CommandAfterCloseGivesAnError()
        {
            Cloud9ItronLib itron = Open("M6", "TerminalType=20");
            itron.close();
            // After close the terminal has no port and answers with an error, which comes back as
            // JSON with ErrorText.
            itron.getTerminalInfo();
            var (status, msg) = Read(itron);
            Assert.Equal(-1, status);
            Assert.NotNull((string)JObject.Parse(msg)["ErrorText"]);
        }

        [Fact]
        public void LogHoldsTheCallsWithTheCardNumberMasked()
        {
            // One chip read on an M6 and one swipe on an I9 write both kinds of card line to the
            // log before it is checked.
            ReadCard(Open("M6", "CardType=1", Track2, ChipData), "1", "Sale");
            ReadCard(Open("I9", "CardType=0", "Track1=B" + Pan + "^TEST/CARD^2212201"), "1", "Sale");
            string log = File.ReadAllText(LogFile);
            Assert.Contains("processSwipeCard: amount=1, TransType=Sale", log);
            Assert.Contains("onReadCard\t Track2: ******0119\t", log);
            Assert.Contains("onReadCard\t Track1: ******0119\t", log);
            Assert.DoesNotContain("9001010", log);
            Assert.DoesNotContain("22122011143804400000", log);
            Assert.DoesNotContain("TEST/CARD", log);
            Assert.DoesNotContain("5F2403221231", log);
        }
    }
}
