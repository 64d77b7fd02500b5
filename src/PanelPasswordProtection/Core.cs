using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace PanelPasswordProtection
{
    /// <summary>
    /// The program's link to the unit: one UTF-8 line per message over TCP. The program sends
    /// "get property" and "set property value"; the unit answers, and may report by itself, with
    /// "val property value". The address is the setting CORE_ADDRESS, "host:port".
    /// </summary>
    public class Core
    {
        private const int ConnectTimeoutMs = 1000;
        private const int BlockingTimeoutMs = 3000;

        private TcpClient mClient;
        private StreamWriter mWriter;
        private volatile Boolean mConnected = false;
        private volatile Boolean mShutdown = false;
        private readonly BlockingCollection<CoreMessage> mQueue = new BlockingCollection<CoreMessage>();
        private readonly List<String> mSliderValueChangedQ = new List<String>();

        /// <summary>
        /// Guards the latest values and the one getBlocking wait; the reader pulses it.
        /// </summary>
        private readonly Object mLock = new Object();
        private readonly SortedDictionary<String, String> mValues = new SortedDictionary<String, String>();
        private String mBlockingProperty;
        private CoreMessage mBlockingAnswer;

        /// <summary>
        /// Connects at once and never throws; isNotConnected() tells whether it worked.
        /// </summary>
        public Core()
        {
            String address = Environment.GetEnvironmentVariable("CORE_ADDRESS") ?? "localhost:9700";
            int colon = address.LastIndexOf(':');
            try
            {
                mClient = new TcpClient();
                if (!mClient.ConnectAsync(address.Substring(0, colon), int.Parse(address.Substring(colon + 1))).Wait(ConnectTimeoutMs))
                {
                    mClient.Close();
                    return;
                }
                NetworkStream stream = mClient.GetStream();
                mWriter = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
                StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));
                mConnected = true;
                Thread t = new Thread(() => read(reader));
                t.IsBackground = true;
                t.Start();
            }
            catch
            {
                mClient?.Close();
            }
        }

        /// <summary>
        /// Turns each "val" line into a message, keeps its value, and hands it to a waiting
        /// getBlocking or queues it. A link that drops by itself queues one "disconnect".
        /// </summary>
        private void read(StreamReader reader)
        {
            try
            {
                String line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (!line.StartsWith("val ")) continue;
                    String rest = line.Substring(4);
                    int space = rest.IndexOf(' ');
                    CoreMessage m = space < 0 ? new CoreMessage(rest, "") : new CoreMessage(rest.Substring(0, space), rest.Substring(space + 1));
                    lock (mLock)
                    {
                        mValues[m.getProperty()] = m.getValue();
                        if (m.getProperty().Equals(mBlockingProperty) && mBlockingAnswer == null)
                        {
                            mBlockingAnswer = m;
                            Monitor.PulseAll(mLock);
                            continue;
                        }
                    }
                    mQueue.Add(m);
                }
            }
            catch
            {
                // a closed or broken link ends the reader like the end of the stream
            }
            lock (mLock)
            {
                mConnected = false;
                Monitor.PulseAll(mLock);
            }
            if (!mShutdown)
            {
                mQueue.Add(new CoreMessage("internal-connection", "disconnect"));
            }
        }

        public Boolean isNotConnected()
        {
            return !mConnected;
        }

        /// <summary>
        /// Blocks until the next message from the unit or from this link.
        /// </summary>
        public CoreMessage receive()
        {
            return mQueue.Take();
        }

        /// <summary>
        /// Sends a set of m's value when set is true, otherwise a query of m's property. Does
        /// nothing on a lost link.
        /// </summary>
        public void send(CoreMessage m, Boolean set)
        {
            if (!mConnected) return;
            String line = set ? "set " + m.getProperty() + " " + m.getValue() : "get " + m.getProperty();
            try
            {
                lock (mWriter)
                {
                    mWriter.WriteLine(line);
                }
            }
            catch
            {
                // the reader reports the loss
            }
        }

        /// <summary>
        /// Queries m's property and waits a few seconds at most for the unit's answer, which is
        /// returned instead of queued; null when none comes or there is no link.
        /// </summary>
        public CoreMessage getBlocking(CoreMessage m)
        {
            lock (mLock)
            {
                mBlockingProperty = m.getProperty();
                mBlockingAnswer = null;
                send(m, false);
                DateTime end = DateTime.Now.AddMilliseconds(BlockingTimeoutMs);
                while (mBlockingAnswer == null && mConnected)
                {
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(mLock, left)) break;
                }
                mBlockingProperty = null;
                return mBlockingAnswer;
            }
        }

        /// <summary>
        /// Closes the link and queues "going-down" so that a blocked receive() returns.
        /// </summary>
        public void shutdown()
        {
            if (mShutdown) return;
            mShutdown = true;
            mConnected = false;
            mClient?.Close();
            mQueue.Add(new CoreMessage("going-down", ""));
        }

        public void setSpeakerMute(String v)
        {
            send(new CoreMessage("audio.speaker-mute", v), true);
        }

        public void setMicMute(String v)
        {
            send(new CoreMessage("audio.mute", v), true);
        }

        public void setCameraMute(String v)
        {
            send(new CoreMessage("cam.camera-mute", v), true);
        }

        public void setSpeakerVolume(String v)
        {
            send(new CoreMessage("audio.speaker-volume", v), true);
        }

        public void getCameraStreamViaCli()
        {
            send(new CoreMessage("cam.camera-stream", ""), false);
        }

        public void addSliderValueChangedToQ(String v)
        {
            lock (mSliderValueChangedQ)
            {
                mSliderValueChangedQ.Add(v);
            }
        }

        public int getSliderValueChangedQCount()
        {
            lock (mSliderValueChangedQ)
            {
                return mSliderValueChangedQ.Count;
            }
        }

        /// <summary>
        /// Gives the newest queued value and empties the queue, as the older values are
        /// superseded; null when it is empty.
        /// </summary>
        public String takeSliderValueChangedFromQ()
        {
            lock (mSliderValueChangedQ)
            {
                String v = mSliderValueChangedQ.LastOrDefault();
                mSliderValueChangedQ.Clear();
                return v;
            }
        }

        /// <summary>
        /// Writes folder/config.xml with each property's latest value from the unit on this link,
        /// then queues the log line that the window shows as the status.
        /// </summary>
        public void exportConfiguration(String folder)
        {
            XElement configuration = new XElement("configuration");
            lock (mLock)
            {
                foreach (KeyValuePair<String, String> p in mValues)
                {
                    configuration.Add(new XElement("property", new XAttribute("name", p.Key), new XAttribute("value", p.Value)));
                }
            }
            configuration.Save(Path.Combine(folder, "config.xml"));
            mQueue.Add(new CoreMessage("internal-logs", "Export configuration : 100%"));
        }
    }
}
