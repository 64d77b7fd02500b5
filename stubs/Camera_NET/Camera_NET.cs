// Stand-in for Camera_NET, with only what Service.Camera and MainWindow use. The video devices are
// simulated: they are the names in the environment variable DIRECTSHOW_DEVICES, separated by ';'.
using System;
using System.Collections.Generic;
using DirectShowLib;

namespace Camera_NET
{
    public class CameraChoice
    {
        public List<DsDevice> Devices { get; } = new List<DsDevice>();

        public void UpdateDeviceList()
        {
            Devices.Clear();
            String names = Environment.GetEnvironmentVariable("DIRECTSHOW_DEVICES") ?? "";
            foreach (String name in names.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                Devices.Add(new DsDevice(name));
            }
        }
    }

    public class Resolution
    {
        public Resolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }
    }

    /// <summary>
    /// Keeps the device and resolution that it was set to until CloseCamera. The picture is a
    /// renderer and is not rebuilt.
    /// </summary>
    public class CameraControl
    {
        public String Moniker { get; private set; }

        public Resolution Resolution { get; private set; }

        public void SetCamera(String moniker, Resolution resolution)
        {
            Moniker = moniker;
            Resolution = resolution;
        }

        public void CloseCamera()
        {
            Moniker = null;
            Resolution = null;
        }
    }
}
