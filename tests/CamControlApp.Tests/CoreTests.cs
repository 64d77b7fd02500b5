/*
 * Runs the real Core against a UnitServer on a free loopback port, with CORE_ADDRESS pointed at
 * it. xUnit builds the class anew for each test and calls Dispose after it, so each test has its
 * own server and settings table, and Dispose drops whatever links are left. The tests cover
 * blocking queries, ordered answers through receive, values kept across links, the slider queue,
 * export, loss of the link, shutdown, and CoreMessage's culture rules.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using PanelPasswordProtection;
using Unit;
using Xunit;

namespace CamControlApp.Tests
{
    /// <summary>
    /// The real Core against the unit's stand-in on a loopback port, as MainWindow uses it.
    /// </summary>
    public class CoreTests : IDisposable
    {
        private readonly UnitServer mUnit;

        public CoreTests()
        {
            // Binding port 0 lets the system choose a free port; the listener is stopped again so
            // that UnitServer can bind that port.
            int port = freePort();
            // Core reads CORE_ADDRESS only in its constructor, so the variable must be set before
            // any Core in the test is built.
            Environment.SetEnvironmentVariable("CORE_ADDRESS", "127.0.0.1:" + port);
            mUnit = new UnitServer(port);
            mUnit.Start();
        }

        public void Dispose()
        {
            mUnit.Stop();
        }

        private static int freePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void ConnectsAndGetsThePasswordAndValuesWithSpaces()
        {
            Core core = new Core();
            Assert.False(core.isNotConnected());
            // The answer is handed to the waiting getBlocking and is not queued, so receive would
            // not see it.
            CoreMessage cm = core.getBlocking(new CoreMessage("sys.md5-password", ""));
            Assert.Equal("sys.md5-password", cm.getProperty());
            Assert.Matches("^[0-9a-f]{32}$", cm.getValue());
            // "Camera connected" holds a space; Core splits only at the first space after the
            // property, so the whole value survives.
            Assert.Equal("Camera connected", core.getBlocking(new CoreMessage("cam.camera-status", "")).getValue());
            core.shutdown();
        }

        [Fact]
        public void QueriesAreAnsweredThroughReceiveInOrder()
        {
            Core core = new Core();
            core.getCameraStreamViaCli();
            // The server has no "ready" key and answers "val ready " with a trailing space, which
            // Core reads as property "ready" with an empty value.
            core.send(new CoreMessage("ready", ""), false);
            // One connection is served line by line and the queue is first in, first out, so the
            // answers come back in the order they were sent.
            CoreMessage stream = core.receive();
            Assert.Equal("cam.camera-stream", stream.getProperty());
            Assert.Equal("closed", stream.getValue());
            CoreMessage ready = core.receive();
            Assert.Equal("ready", ready.getProperty());
            Assert.Equal("", ready.getValue());
            core.shutdown();
        }

        [Fact]
        public void MuteAndVolumeSetsAreKeptByTheUnit()
        {
            Core core = new Core();
            core.setMicMute("1");
            core.setSpeakerVolume("8");
            Assert.Equal("audio.mute", core.receive().getProperty());
            Assert.Equal("audio.speaker-volume", core.receive().getProperty());
            core.shutdown();

            // The new link reaches the same server, whose settings table is shared by all its
            // connections, so the values set above are still there.
            Core again = new Core();
            Assert.True(again.getBlocking(new CoreMessage("audio.mute", "")).getValueBoolean());
            Assert.Equal(8, again.getBlocking(new CoreMessage("audio.speaker-volume", "")).getValueInt());
            again.shutdown();
        }

        [Fact]
        public void VolumeQueueGivesTheNewestValueAndEmpties()
        {
            Core core = new Core();
            // Only the newest value counts: taking gives "7" and empties the list, and an empty
            // list gives null.
            core.addSliderValueChangedToQ("3");
            core.addSliderValueChangedToQ("7");
            Assert.Equal(2, core.getSliderValueChangedQCount());
            Assert.Equal("7", core.takeSliderValueChangedFromQ());
            Assert.Equal(0, core.getSliderValueChangedQCount());
            Assert.Null(core.takeSliderValueChangedFromQ());
            core.shutdown();
        }

        [Fact]
        public void ExportWritesTheUnitsValuesAndQueuesItsLog()
        {
            Core core = new Core();
            core.send(new CoreMessage("audio.speaker-volume", ""), false);
            core.setCameraMute("1");
            // Both answers must be received first, so that Core has recorded their values before
            // the export reads them.
            core.receive();
            core.receive();
            String folder = Directory.CreateTempSubdirectory().FullName;
            core.exportConfiguration(folder);
            CoreMessage log = core.receive();
            Assert.Equal("internal-logs", log.getProperty());
            Assert.Equal("Export configuration : 100%", log.getValue());
            XElement config = XElement.Load(Path.Combine(folder, "config.xml"));
            // Only the properties answered on this link appear, sorted by key: the queried volume
            // 5 and the camera mute that was just set.
            Assert.Equal(new[] { "audio.speaker-volume=5", "cam.camera-mute=1" },
                config.Elements().Select(e => e.Attribute("name").Value + "=" + e.Attribute("value").Value));
            core.shutdown();
        }

        [Fact]
        public void StoppingTheUnitQueuesOneDisconnect()
        {
            Core core = new Core();
            Assert.NotNull(core.getBlocking(new CoreMessage("sys.base-ver", "")));
            // Closing the server's side ends Core's reader, which marks the link lost and, as
            // shutdown was not called, queues one disconnect.
            mUnit.Stop();
            CoreMessage m = core.receive();
            Assert.Equal("internal-connection", m.getProperty());
            Assert.Equal("disconnect", m.getValue());
            Assert.True(core.isNotConnected());
            // With the link lost, getBlocking sends nothing and returns null at once, without
            // waiting.
            Assert.Null(core.getBlocking(new CoreMessage("sys.base-ver", "")));
        }

        [Fact]
        public async Task ShutdownEndsReceiveWithoutADisconnect()
        {
            Core core = new Core();
            Task<CoreMessage> first = Task.Run(() => core.receive());
            core.shutdown();
            // The second call returns early, so only one "going-down" is queued, and the reader,
            // ended by the close, queues no disconnect.
            core.shutdown();
            Assert.Equal("going-down", (await first).getProperty());
            Assert.True(core.isNotConnected());
            Task<CoreMessage> next = Task.Run(() => core.receive());
            // A receive still pending after 500 ms shows that nothing else was queued.
            Assert.NotSame(next, await Task.WhenAny(next, Task.Delay(500)));
        }

        [Fact]
        public void WithNothingListeningTheCoreIsNotConnected()
        {
            // With nothing listening, the connect fails or times out after one second; the
            // constructor swallows that and stays unconnected.
            mUnit.Stop();
            Core core = new Core();
            Assert.True(core.isNotConnected());
            Assert.Null(core.getBlocking(new CoreMessage("sys.md5-password", "")));
            core.shutdown();
        }

        [Fact]
        public void MessagesReadAndWriteNumbersInTheInvariantCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // In de-DE the decimal separator is a comma, so reading "2.5" in the current culture
            // would not give 2.5.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(2.5, new CoreMessage("p", "2.5").getValueDouble());
                Assert.Equal(42, new CoreMessage("p", "42").getValueInt());
                Assert.Equal("2.5", CoreMessage.getStringFromDouble(2.5));
                Assert.Equal("-3", CoreMessage.getStringFromInt(-3));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.True(new CoreMessage("p", "1").getValueBoolean());
            Assert.False(new CoreMessage("p", "0").getValueBoolean());
            Assert.Equal("1", CoreMessage.getStringFromBoolean(true));
            // A value that is not a number, "2.5" read as an int, and a null value each read as 0
            // and throw nothing.
            Assert.Equal(0, new CoreMessage("p", "loud").getValueDouble());
            Assert.Equal(0, new CoreMessage("p", "2.5").getValueInt());
            Assert.Equal(0, new CoreMessage("p", null).getValueInt());
        }
    }
}
