/*
 * Tests Mrx7Client by playing both its host and its device: device lines go into parseData, and
 * the commands from OnTx and the reports from the other delegates are recorded and checked. The
 * harness keeps three lists under locks, since timers can report on other threads. read takes and
 * empties a list, so each assertion sees only what happened since the previous read. connect()
 * plays the whole handshake and empties the lists, leaving a connected client with a clean slate,
 * and timed behaviour such as the end of a poll or a keepalive is awaited with waitFor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Yamaha_Mrx7_V._1._2._0;

namespace Tests
{
    /// <summary>
    /// Drives the client as its host does: device lines into parseData, commands read back from
    /// OnTx. Timers are the real ones, so some tests wait, without holding a thread the timers need.
    /// </summary>
    public abstract class Mrx7ClientHarness
    {
        /// <summary>
        /// What going offline reports: disconnected, then each identity label followed by an empty
        /// value (hence the trailing spaces), then preset 0.
        /// </summary>
        protected static readonly string[] INFO_CLEARED = { "disconnected", "protocolver ", "paramsetver ", "serialno ", "deviceid ", "preset 0" };
        /// <summary>
        /// The getn commands expected for the constructor's poll flags {0, 1, 0, 1}: index 0 is
        /// skipped, and indexes 1 and 3 are enabled.
        /// </summary>
        protected static readonly string[] POLL_1_AND_3 = { "getn MTX:Index_1 0 0\n", "getn MTX:Index_3 0 0\n" };

        protected readonly Mrx7Client client = new Mrx7Client();
        protected readonly List<string> sent = new List<string>();
        protected readonly List<string> events = new List<string>();
        /// <summary>
        /// Busy and idle reports are kept apart from events, so their timing cannot shift the order
        /// that events assertions check.
        /// </summary>
        protected readonly List<string> busy = new List<string>();

        protected Mrx7ClientHarness()
        {
            client.OnTx = s => record(sent, s.ToString());
            client.OnError = s => record(events, "error " + s);
            client.OnMessage = s => record(events, "message " + s);
            client.OnConnect = () => record(events, "connected");
            client.OnDisconnect = () => record(events, "disconnected");
            client.OnValueChange = (index, value) => record(events, "value " + index + " " + value);
            client.OnPreset = preset => record(events, "preset " + preset);
            client.OnProtVersion = s => record(events, "protocolver " + s);
            client.OnParamVersion = s => record(events, "paramsetver " + s);
            client.OnSerialNmbr = s => record(events, "serialno " + s);
            client.OnDeviceId = s => record(events, "deviceid " + s);
            client.OnBusy = () => record(busy, "busy");
            client.OnIdle = () => record(busy, "idle");
            client.setPollArray(new ushort[] { 0, 1, 0, 1 });
        }

        static void record(List<string> list, string entry)
        {
            // Locked because timer callbacks can record while the test thread reads.
            lock (list)
                list.Add(entry);
        }

        /// <summary>
        /// Copying and clearing under one lock means an entry added in between can be neither lost
        /// nor read twice.
        /// </summary>
        protected static string[] read(List<string> list)
        {
            lock (list)
            {
                string[] entries = list.ToArray();
                list.Clear();
                return entries;
            }
        }

        /// <summary>
        /// Waits until the list holds count entries or the time runs out, then reads it.
        /// </summary>
        protected static async Task<string[]> waitFor(List<string> list, int count, int timeout)
        {
            // Checks every 50 ms, so a 1500 ms timeout allows at most 30 checks. On timeout it
            // still reads, so the assertion shows what did arrive. It takes the whole list, which
            // can hold more than count entries.
            for (int waited = 0; waited < timeout; waited += 50)
            {
                lock (list)
                    if (list.Count >= count)
                        break;
                await Task.Delay(50);
            }
            return read(list);
        }

        protected void connect()
        {
            client.doConnect();
            client.parseData("OK devstatus runmode \"normal\"");
            client.parseData("OK scpmode valuetype normalized");
            client.parseData("OK scpmode resolution 65535");
            // The keepalive reply ends the handshake; the first test shows that connected is
            // reported only then.
            client.parseData("OK scpmode keepalive 10000");
            // Drops the handshake and info queries and the connected report, so each test starts
            // from empty lists.
            read(sent);
            read(events);
            read(busy);
        }
    }

    public class Mrx7ClientTests : Mrx7ClientHarness
    {
        [Fact]
        public void ConnectRunsHandshakeAndReportsInfo()
        {
            client.doConnect();
            Assert.Equal(new[] { "devstatus runmode\n" }, read(sent));
            client.parseData("OK devstatus runmode \"normal\"");
            // Each reply releases exactly one next command, so the handshake runs strictly in
            // order.
            Assert.Equal(new[] { "scpmode valuetype normalized\n" }, read(sent));
            client.parseData("OK scpmode valuetype normalized");
            Assert.Equal(new[] { "scpmode resolution 65535\n" }, read(sent));
            client.parseData("OK scpmode resolution 65535");
            Assert.Equal(new[] { "scpmode keepalive 10000\n" }, read(sent));
            Assert.DoesNotContain("connected", read(events));
            client.parseData("OK scpmode keepalive 10000");
            // Once keepalive is acknowledged, the four devinfo queries and the preset query go out
            // together.
            Assert.Equal(new[] { "devinfo protocolver\n", "devinfo paramsetver\n", "devinfo serialno\n", "devinfo deviceid\n", "sscurrent\n" }, read(sent));
            Assert.Equal(new[] { "connected" }, read(events));

            client.parseData("OK devinfo protocolver \"3.0.0\"");
            client.parseData("OK devinfo paramsetver \"1.0.0\"");
            client.parseData("OK devinfo serialno \"SN1\"");
            client.parseData("OK devinfo deviceid \"dev\"");
            // Quoted values are reported without their quotes.
            Assert.Equal(new[] { "protocolver 3.0.0", "paramsetver 1.0.0", "serialno SN1", "deviceid dev" }, read(events));
        }

        [Theory]
        [InlineData("update", "error Mrx is in Update Mode !!!")]
        [InlineData("emergency", "error Mrx is in Emergency Mode !!!")]
        public void RunModeOtherThanNormalStopsHandshake(string mode, string error)
        {
            client.doConnect();
            read(sent);
            read(events);
            // Any run mode other than normal reports an error and halts the handshake, with
            // nothing more sent.
            client.parseData("OK devstatus runmode \"" + mode + "\"");
            Assert.Equal(new[] { error }, read(events));
            Assert.Empty(read(sent));
        }

        [Fact]
        public void DisconnectClearsInfoAndStopsSending()
        {
            connect();
            client.doDisconnect();
            Assert.Equal(new[] { "message Stop Connection..." }.Concat(INFO_CLEARED), read(events));
            // While offline, neither call produces a command.
            client.setValue(3, 1);
            client.recallPreset();
            Assert.Empty(read(sent));
        }

        [Fact]
        public void InitializeReportsOfflineWithInfoCleared()
        {
            client.initialize();
            Assert.Equal(INFO_CLEARED, read(events));
        }

        [Fact]
        public void SetValueSendsOnlyWhenConnected()
        {
            client.setValue(3, 40000);
            Assert.Empty(read(sent));
            connect();
            client.setValue(3, 40000);
            Assert.Equal(new[] { "setn MTX:Index_3 0 0 40000\n" }, read(sent));
        }

        [Fact]
        public void ValueFeedbackReachesOnValueChangeClamped()
        {
            // Feedback that arrives before connecting is ignored.
            client.parseData("OK getn MTX:Index_12 0 0 30000");
            Assert.Empty(read(events));
            connect();
            client.parseData("OK getn MTX:Index_12 0 0 30000");
            // Both NOTIFY and OK lines carry values; -5 is clamped to 0 and 70000 to 65535.
            client.parseData("NOTIFY setn MTX:Index_2 0 0 -5");
            client.parseData("OK setn MTX:Index_4 0 0 70000");
            Assert.Equal(new[] { "value 12 30000", "value 2 0", "value 4 65535" }, read(events));

            // A get reply, the unnormalized form, is expected to be dropped and to make the client
            // re-send the normalized valuetype setting.
            client.parseData("OK get MTX:Index_1 0 0 -10.0");
            Assert.Empty(read(events));
            Assert.Equal(new[] { "scpmode valuetype normalized\n" }, read(sent));
        }

        [Fact]
        public async Task PollAsksEnabledChannelsWhileBusy()
        {
            connect();
            client.doPoll();
            Assert.Equal(POLL_1_AND_3, read(sent));
            Assert.Equal(new[] { "busy" }, read(busy));
            // Idle is expected within 1.5 s of the poll with no further input, so the end of busy
            // is timed.
            Assert.Equal(new[] { "idle" }, await waitFor(busy, 1, 1500));
        }

        [Fact]
        public void PresetRecallAndReportWithAutoPoll()
        {
            connect();
            client.setNewPreset(5);
            client.recallPreset();
            Assert.Equal(new[] { "ssrecall 5\n" }, read(sent));

            client.parseData("NOTIFY sscurrent 5");
            Assert.Equal(new[] { "preset 5" }, read(events));
            Assert.Empty(read(sent));
            // With autopoll on, an OK sscurrent report also polls channels 1 and 3.
            client.setAutoPoll(1);
            client.parseData("OK sscurrent 5");
            Assert.Equal(new[] { "preset 5" }, read(events));
            Assert.Equal(POLL_1_AND_3, read(sent));
            client.setAutoPoll(0);
            client.parseData("NOTIFY sscurrent 5");
            Assert.Empty(read(sent));
        }

        [Fact]
        public void SynchronisationRaisesBusyUntilInactive()
        {
            // Synchronisation events drive busy and idle even without a connection.
            client.parseData("NOTIFY event MTX:SynchronizationSetStatus \"active\"");
            Assert.Equal(new[] { "busy" }, read(busy));
            client.parseData("NOTIFY event MTX:SynchronizationSetStatus \"inactive\"");
            Assert.Equal(new[] { "idle" }, read(busy));
        }
    }

    /// <summary>
    /// Waits through two keepalive rounds, so it stands in a class of its own and runs beside the rest.
    /// </summary>
    public class LinkSupervisionTests : Mrx7ClientHarness
    {
        [Fact]
        public async Task UnansweredKeepaliveDropsLinkAndReconnects()
        {
            connect();
            // With keepalive set to 10000, the first keepalive, a bare newline, is expected within
            // 9 s.
            Assert.Equal(new[] { "\n" }, await waitFor(sent, 1, 9000));
            // The test expects an ERROR line to count as an answer, leaving the link up 2.5 s
            // later.
            client.parseData("ERROR unknown command");
            await Task.Delay(2500);
            Assert.Empty(read(events));

            // The second keepalive goes unanswered, so the offline reports are expected within 3
            // s, followed by a fresh handshake that starts with devstatus runmode.
            Assert.Equal(new[] { "\n" }, await waitFor(sent, 1, 7000));
            Assert.Equal(INFO_CLEARED, await waitFor(events, INFO_CLEARED.Length, 3000));
            Assert.Equal(new[] { "devstatus runmode\n" }, await waitFor(sent, 1, 1000));
        }
    }
}
