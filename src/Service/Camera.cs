using Camera_NET;
using DirectShowLib;
using System;
using System.Linq;

namespace Service
{
    /// <summary>
    /// Wraps one camera: a CameraControl for the video picture and an IAMCameraControl for pan,
    /// tilt and zoom. mIcc being null means no control is connected, and every getter and setter
    /// then returns a fallback or does nothing.
    /// </summary>
    class Camera
    {
        CameraControl mCameraControl = null;
        DsDevice mCamDevice = null;
        IAMCameraControl mIcc;
        /// <summary>
        /// Last value set or read for each axis; the setters compare against these to skip repeated
        /// writes.
        /// </summary>
        int mZoom;
        int mPan;
        int mTilt;


        public Camera(CameraControl control)
        {
            mCameraControl = control;
        }

        public void setPan(int pan)
        {
            if (mIcc == null) return;
            // The cached value is updated even when Set fails, because its result is never checked,
            // so a failed write is not retried for the same value.
            if (mPan != pan)
            {
                mIcc.Set(CameraControlProperty.Pan, pan, CameraControlFlags.Manual);
                mPan = pan;
            }
        }

        public void setTilt(int tilt)
        {
            if (mIcc == null) return;
            if (mTilt != tilt)
            {
                mIcc.Set(CameraControlProperty.Tilt, tilt, CameraControlFlags.Manual);
                mTilt = tilt;
            }
        }

        public void setZoom(int zoom)
        {
            if (mIcc == null) return;
            if (mZoom != zoom)
            {
                mIcc.Set(CameraControlProperty.Zoom, zoom, CameraControlFlags.Manual);
                mZoom = zoom;
            }
        }

        public int getPan()
        {
            if (mIcc == null) return 0;
            int pan;
            CameraControlFlags currentFlags;
            // The current value is returned whatever Get returns; on a failed call it is whatever the
            // out parameter holds.
            mIcc.Get(CameraControlProperty.Pan, out pan, out currentFlags);
            return pan;
        }

        public int getTilt()
        {
            if (mIcc == null) return 0;
            int tilt;
            CameraControlFlags currentFlags;
            mIcc.Get(CameraControlProperty.Tilt, out tilt, out currentFlags);
            return tilt;
        }

        public int getZoom()
        {
            if (mIcc == null) return 0;
            int zoom;
            CameraControlFlags currentFlags;
            mIcc.Get(CameraControlProperty.Zoom, out zoom, out currentFlags);
            return zoom;
        }

        public int getZoomMin()
        {
            // With no control connected the zoom limits fall back to 1 and 400, with a step of 1.
            if (mIcc == null) return 1;
            int loZoom, hiZoom, delZoom, defZoom;
            CameraControlFlags currentFlags;
            mIcc.GetRange(CameraControlProperty.Zoom, out loZoom, out hiZoom, out delZoom, out defZoom, out currentFlags);
            return loZoom;
        }

        public int getZoomMax()
        {
            if (mIcc == null) return 400;
            int loZoom, hiZoom, delZoom, defZoom;
            CameraControlFlags currentFlags;
            mIcc.GetRange(CameraControlProperty.Zoom, out loZoom, out hiZoom, out delZoom, out defZoom, out currentFlags);
            return hiZoom;
        }

        public int getZoomSteppingDelta()
        {
            if (mIcc == null) return 1;
            int loZoom, hiZoom, delZoom, defZoom;
            CameraControlFlags currentFlags;
            mIcc.GetRange(CameraControlProperty.Zoom, out loZoom, out hiZoom, out delZoom, out defZoom, out currentFlags);
            return delZoom;
        }

        /// <summary>
        /// Reads each axis's range only to obtain its default, then writes pan, tilt and zoom in
        /// that order as manual values, and caches them in mPan, mTilt and mZoom.
        /// </summary>
        public void setPtzDefault()
        {
            if (mIcc == null) return;

            int loPan, hiPan, delPan, defPan;
            int loTilt, hiTilt, delTilt, defTilt;
            int loZoom, hiZoom, delZoom, defZoom;
            CameraControlFlags currentFlags;

            mIcc.GetRange(CameraControlProperty.Pan, out loPan, out hiPan, out delPan, out defPan, out currentFlags);
            mIcc.GetRange(CameraControlProperty.Tilt, out loTilt, out hiTilt, out delTilt, out defTilt, out currentFlags);
            mIcc.GetRange(CameraControlProperty.Zoom, out loZoom, out hiZoom, out delZoom, out defZoom, out currentFlags);
            mIcc.Set(CameraControlProperty.Pan, defPan, CameraControlFlags.Manual);
            mIcc.Set(CameraControlProperty.Tilt, defTilt, CameraControlFlags.Manual);
            mIcc.Set(CameraControlProperty.Zoom, defZoom, CameraControlFlags.Manual);
            mPan = defPan;
            mTilt = defTilt;
            mZoom = defZoom;
        }

        /**
         * StartCamera()
         * Args: 
         *      cameraIsStreaming :
         *          true if camera is being opened for streaming, otherwise false
         *      videoDisplay :
         *          true if camera is being opened for display purposes, otherwise false
         * Function:
         *      Starts the CS700 if it is available, without streaming.
         * Results:
         *      Returns 1 if the CS700 is now available, otherwise 0
         */
        public int StartCamera(bool cameraIsStreaming, bool videoDisplay)
        {
            // Video is requested at 640 by 360.
            Resolution videoRes = new Resolution(640, 360);
 

            int res = 0; // 0 = camera not available, 1 = camera available

            var cameraChoice = new CameraChoice();
            cameraChoice.UpdateDeviceList();
            for (int i = 0; i < cameraChoice.Devices.Count; i++)
            {
                String name = cameraChoice.Devices[i].Name;
                // Matches either device name exactly; the first match in enumeration order wins
                // because of the break below.
                if (name.Equals("CS-700") || name.Equals("CS-700 Video"))
                {
                    mCamDevice = cameraChoice.Devices[i];

                    if (mCamDevice != null)
                    {
                        res = 1;

                        try
                        {
                            // Dont do attempt to display video if cs700 in use for streaming.
                            if (!videoDisplay || (name.Equals("CS-700") && cameraIsStreaming))
                            {
                                res = 0;
                            }
                            else
                            {
                                mCameraControl.SetCamera(mCamDevice.Mon, videoRes);
                            }
                        }
                        catch
                        {
                            res = 0;
                        }

                        // A separate filter graph is built only to reach the source filter's
                        // camera control interface, independently of the display path above.
                        IFilterGraph2 gb = new FilterGraph() as IFilterGraph2;
                        IBaseFilter srcFilter = null;
                        gb.AddSourceFilterForMoniker(cameraChoice.Devices[i].Mon, null, cameraChoice.Devices[i].Name, out srcFilter);

                        // The cast yields null if the filter lacks the interface, and the Get
                        // calls then throw, which leaves mIcc null.
                        mIcc = srcFilter as IAMCameraControl;
                        try
                        {
                            CameraControlFlags flags;
                            // Seeds the cache from the device so the first setter call compares
                            // against real values.
                            mIcc.Get(CameraControlProperty.Zoom, out mZoom, out flags);
                            mIcc.Get(CameraControlProperty.Pan, out mPan, out flags);
                            mIcc.Get(CameraControlProperty.Tilt, out mTilt, out flags);
                        }
                        catch
                        {
                            mIcc = null;
                        }

                        break;
                    }
                }
            }

            return res;
        }

        /**
         * IsCameraAvailable()
         * Function:
         *      Checks if the CS700 is now available (to stream camera footage
         *      from phone). This works both when camera active or not active preview mode.
         * Results:
         *      Returns 1 if the CS700 is now available, otherwise 0
         */
        public int IsCameraAvailable()
        {
            int result = 0;
            // Enumerates devices afresh on each call, so the result does not depend on StartCamera
            // having run.
            var cameraChoice = new CameraChoice();
            cameraChoice.UpdateDeviceList();
            for (int i = 0; i < cameraChoice.Devices.Count; i++)
            {
                String name = cameraChoice.Devices[i].Name;
                if (name.Equals("CS-700") || name.Equals("CS-700 Video"))
                {
                    DsDevice camDevice = cameraChoice.Devices[i];

                    if (camDevice != null)
                    {
                        result = 1;
                        break;
                    }
                }
            }
            
            return result;
        }

        /**
         * disconnectCameraControl()
         * Function:
         *      Disconnects this application from controlling the camera,
         *      without closing access to the actual camera stream.
         */
        public void disconnectCameraControl()
        {
            // Only the control reference is dropped; mCamDevice and the video are left as they
            // are.
            mIcc = null;
        }

        /**
         * isCameraControlConnected()
         * Function:
         *      Checks if this application is connnected to the camera controls.
         *      This will return true if we are connected regardless of whether
         *      the camera is being streamed or not.
         * Results:
         *      Returns true if we are connected to the camera controls
         *      without closing access to the actual camera stream.
         */
        public Boolean isCameraControlConnected()
        {
            return mIcc != null;
        }

        /**
         * isCameraRunning()
         * Function:
         *      Checks if the camera is currently running (streaming),
         *      regardless of if camera preview is on or off.
         * Results:
         *      Returns true if the camera is running (streaming)
         */
        public Boolean isCameraRunning()
        {
            // True from a successful name match in StartCamera until StopCamera, even when
            // StartCamera returned 0.
            return mCamDevice != null;
        }

        /**
         * StopCamera()
         * Function:
         *      Stops the camera that is running (streaming).  Checks that
         *      streaming is currently occurring before attempting to stop.
         *      Only closes the camera control when cameraPreview is true.
         */
        public void StopCamera(Boolean cameraPreview)
        {
            if (mCamDevice != null)
            {
                if (cameraPreview)
                {
                    // The display is closed only when a preview is shown; mCamDevice is cleared
                    // either way.
                    mCameraControl.CloseCamera();
                }

                mCamDevice = null;
            }
        }

        /// <summary>
        /// Sets the camera again with no resolution; mCamDevice is cleared only if that call
        /// throws.
        /// </summary>
        public void CloseCameraStream()
        {
            if (mCamDevice != null)
            {
                try
                {
                    mCameraControl.SetCamera(mCamDevice.Mon, null);
                }
                catch 
                {
                    mCamDevice = null;
                }
            }
        }
    }
}
