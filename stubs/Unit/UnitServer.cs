// Stand-in for the unit (the device), which is not rebuilt: it plays the unit's side of the line
// protocol that PanelPasswordProtection.Core speaks, on 127.0.0.1, so that the program can be
// started and tried without the device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Unit
{
    /// <summary>
    /// Serves one connection after another. "get p" is answered with "val p value" from the
    /// settings table (empty for a key it does not hold); "set p v" is kept and answered with
    /// "val p v". Stop() drops every link, as unplugging the unit does.
    /// </summary>
    public class UnitServer
    {
        private readonly TcpListener mListener;
        private readonly List<TcpClient> mClients = new List<TcpClient>();
        private readonly Dictionary<String, String> mSettings = new Dictionary<String, String>
        {
            { "sys.md5-password", Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("password"))).ToLowerInvariant() },
            { "sys.base-ver", "1.4.0.0" },
            { "sys.camera-upgrade-status", "unknown" },
            { "cam.camera-status", "Camera connected" },
            { "cam.camera-stream", "closed" },
            { "audio.speaker-volume", "5" },
            { "audio.speaker-mute", "0" },
            { "audio.mute", "0" },
            { "cam.camera-mute", "0" },
            { "cam.camera-pan", "0" },
            { "cam.camera-tilt", "0" },
            { "cam.camera-zoom", "100" },
        };

        public UnitServer(int port)
        {
            mListener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            mListener.Start();
            Thread t = new Thread(accept);
            t.IsBackground = true;
            t.Start();
        }

        public void Stop()
        {
            mListener.Stop();
            lock (mClients)
            {
                foreach (TcpClient c in mClients) c.Close();
                mClients.Clear();
            }
        }

        private void accept()
        {
            try
            {
                while (true)
                {
                    TcpClient c = mListener.AcceptTcpClient();
                    lock (mClients) mClients.Add(c);
                    Thread t = new Thread(() => serve(c));
                    t.IsBackground = true;
                    t.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is InvalidOperationException)
            {
                // the listener was stopped, during or before the accept
            }
        }

        private void serve(TcpClient c)
        {
            try
            {
                NetworkStream stream = c.GetStream();
                StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));
                StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
                String line;
                while ((line = reader.ReadLine()) != null)
                {
                    String[] parts = line.Split(' ', 3);
                    if (parts.Length < 2) continue;
                    String value;
                    lock (mSettings)
                    {
                        if (parts[0] == "set") mSettings[parts[1]] = parts.Length > 2 ? parts[2] : "";
                        else if (parts[0] != "get") continue;
                        value = mSettings.GetValueOrDefault(parts[1], "");
                    }
                    writer.WriteLine("val " + parts[1] + " " + value);
                }
            }
            catch
            {
                // the link was dropped, or closed by Stop before it was served
            }
            lock (mClients) mClients.Remove(c);
            c.Close();
        }
    }
}
