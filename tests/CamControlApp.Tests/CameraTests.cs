/*
 * Checks that the CamControlApp assembly embeds its compiled main window, and that Camera finds,
 * starts, steers and stops a camera among the devices named in DIRECTSHOW_DEVICES. The device list
 * comes only from that process-wide variable, so each test sets it before it builds or starts a
 * Camera. The simulated camera gives pan and tilt -10 to 10, and zoom 100 to 400 in steps of 10
 * with a default of 100.
 */
using System;
using System.Collections;
using System.Linq;
using System.Resources;
using Camera_NET;
using Service;
using Xunit;

namespace CamControlApp.Tests
{
    /// <summary>
    /// The CamControlApp assembly: its start, and Camera over the simulated DirectShow devices
    /// named in DIRECTSHOW_DEVICES.
    /// </summary>
    public class CameraTests
    {
        [Fact]
        public void TheAssemblyCarriesMainWindowWhereStartupUriLooks()
        {
            using ResourceReader reader = new ResourceReader(typeof(Camera).Assembly.GetManifestResourceStream("CamControlApp.g.resources"));
            // WPF stores each compiled XAML page in "<assembly>.g.resources" under a lowercased
            // .baml key, so this is the entry a StartupUri of MainWindow.xaml loads.
            Assert.Contains("mainwindow.baml", reader.Cast<DictionaryEntry>().Select(e => (String)e.Key));
        }

        [Fact]
        public void StartCameraFindsTheCameraUnlessItStreams()
        {
            CameraControl control = new CameraControl();
            Camera camera = new Camera(control);
            // With two devices, the asserts expect the second, "CS-700 Video", to be chosen, and a
            // 640 by 360 resolution to be set on the control.
            Environment.SetEnvironmentVariable("DIRECTSHOW_DEVICES", "Webcam;CS-700 Video");
            Assert.Equal(1, camera.IsCameraAvailable());
            Assert.Equal(1, camera.StartCamera(false, true));
            Assert.True(camera.isCameraRunning());
            Assert.True(camera.isCameraControlConnected());
            Assert.Equal("CS-700 Video", control.Moniker);
            Assert.Equal(640, control.Resolution.Width);
            Assert.Equal(360, control.Resolution.Height);

            CameraControl streamed = new CameraControl();
            // With the first argument true and a device named only "CS-700", StartCamera is
            // expected to give 0 and leave the control without a moniker.
            Environment.SetEnvironmentVariable("DIRECTSHOW_DEVICES", "CS-700");
            Assert.Equal(0, new Camera(streamed).StartCamera(true, true));
            Assert.Null(streamed.Moniker);

            // A list holding only "Webcam" has no camera that Camera accepts, so both the check
            // and the start give 0.
            Environment.SetEnvironmentVariable("DIRECTSHOW_DEVICES", "Webcam");
            Camera none = new Camera(new CameraControl());
            Assert.Equal(0, none.IsCameraAvailable());
            Assert.Equal(0, none.StartCamera(false, true));
            Assert.False(none.isCameraRunning());
        }

        [Fact]
        public void PanTiltAndZoomReachTheCameraAndHomeResetsThem()
        {
            Environment.SetEnvironmentVariable("DIRECTSHOW_DEVICES", "CS-700 Video");
            Camera camera = new Camera(new CameraControl());
            camera.StartCamera(false, true);
            void MoveAndCheck()
            {
                // 250 lies inside the zoom range and is a whole number of 10-steps above 100.
                camera.setPan(5);
                camera.setTilt(-3);
                camera.setZoom(250);
                Assert.Equal(5, camera.getPan());
                Assert.Equal(-3, camera.getTilt());
                Assert.Equal(250, camera.getZoom());
            }
            MoveAndCheck();
            Assert.Equal(100, camera.getZoomMin());
            Assert.Equal(400, camera.getZoomMax());
            Assert.Equal(10, camera.getZoomSteppingDelta());

            // Home is expected to bring every axis back to the simulated defaults: 0, 0 and 100.
            camera.setPtzDefault();
            Assert.Equal(0, camera.getPan());
            Assert.Equal(0, camera.getTilt());
            Assert.Equal(100, camera.getZoom());

            // Moving back to the values from before Home must reach the camera again.
            MoveAndCheck();
        }

        [Fact]
        public void StopCameraClosesThePreview()
        {
            Environment.SetEnvironmentVariable("DIRECTSHOW_DEVICES", "CS-700 Video");
            CameraControl control = new CameraControl();
            Camera camera = new Camera(control);
            camera.StartCamera(false, true);
            // A null moniker afterwards shows that the control's CloseCamera was reached.
            camera.StopCamera(true);
            Assert.False(camera.isCameraRunning());
            Assert.Null(control.Moniker);
        }
    }
}
