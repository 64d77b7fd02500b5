// Stand-in for DirectShowLib, with only what Service.Camera uses. The camera is a device and is
// simulated: a filter added for a device's moniker is a simulated camera with fixed pan, tilt and
// zoom ranges.
using System;
using System.Collections.Generic;

namespace DirectShowLib
{
    public enum CameraControlProperty
    {
        Pan,
        Tilt,
        Zoom,
    }

    public enum CameraControlFlags
    {
        Manual = 2,
    }

    /// <summary>
    /// A video device; its moniker is its name.
    /// </summary>
    public class DsDevice
    {
        public DsDevice(String name)
        {
            Name = name;
            Mon = name;
        }

        public String Name { get; }

        public String Mon { get; }
    }

    public interface IBaseFilter
    {
    }

    public interface IAMCameraControl
    {
        int GetRange(CameraControlProperty property, out int min, out int max, out int steppingDelta, out int defaultValue, out CameraControlFlags flags);

        int Set(CameraControlProperty property, int value, CameraControlFlags flags);

        int Get(CameraControlProperty property, out int value, out CameraControlFlags flags);
    }

    public interface IFilterGraph2
    {
        int AddSourceFilterForMoniker(String moniker, Object bindContext, String name, out IBaseFilter filter);
    }

    public class FilterGraph : IFilterGraph2
    {
        public int AddSourceFilterForMoniker(String moniker, Object bindContext, String name, out IBaseFilter filter)
        {
            filter = new SimulatedCamera();
            return 0;
        }
    }

    /// <summary>
    /// Each axis has a fixed range, step and default, and starts at its default; Set keeps a
    /// value and Get gives it back. Every call succeeds (HRESULT 0).
    /// </summary>
    class SimulatedCamera : IBaseFilter, IAMCameraControl
    {
        private static readonly Dictionary<CameraControlProperty, int[]> Ranges = new Dictionary<CameraControlProperty, int[]>
        {
            // min, max, step, default
            { CameraControlProperty.Pan, new[] { -10, 10, 1, 0 } },
            { CameraControlProperty.Tilt, new[] { -10, 10, 1, 0 } },
            { CameraControlProperty.Zoom, new[] { 100, 400, 10, 100 } },
        };

        private readonly Dictionary<CameraControlProperty, int> mValues = new Dictionary<CameraControlProperty, int>();

        public SimulatedCamera()
        {
            foreach (KeyValuePair<CameraControlProperty, int[]> r in Ranges)
            {
                mValues[r.Key] = r.Value[3];
            }
        }

        public int GetRange(CameraControlProperty property, out int min, out int max, out int steppingDelta, out int defaultValue, out CameraControlFlags flags)
        {
            int[] r = Ranges[property];
            min = r[0];
            max = r[1];
            steppingDelta = r[2];
            defaultValue = r[3];
            flags = CameraControlFlags.Manual;
            return 0;
        }

        public int Set(CameraControlProperty property, int value, CameraControlFlags flags)
        {
            mValues[property] = value;
            return 0;
        }

        public int Get(CameraControlProperty property, out int value, out CameraControlFlags flags)
        {
            value = mValues[property];
            flags = CameraControlFlags.Manual;
            return 0;
        }
    }
}
