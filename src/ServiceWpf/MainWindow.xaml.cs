/*
 * Drives a WPF window that connects to a USB device through Core, mirrors the device's settings
 * into widgets and runs a camera preview. Loading starts a thread that retries a connection every
 * second; once the device answers, it raises a hidden button click on the UI thread so that init
 * runs there. init starts two more background threads. One reads Core messages and turns them into
 * status text, mute colours and widget values. The other is a 500 ms state machine that creates,
 * starts, watches and stops the Camera. The threads share the volatile flags below, stop when
 * mStop is set, touch controls only by posting to a Dispatcher, and poll fields for the results of
 * posted camera calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Reflection;
using Service;
using PanelPasswordProtection;
using System.Windows.Controls.Primitives;





namespace ServiceWpf
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    //  mCameraCommandList.newCamera -- creates the camera
    //  mCameraCommandList.startCamera -- starts camera video
    //  mCameraCommandList.isCameraRunning -- queries whether the camera is running
    //  mCameraCommandList.stopCamera -- stops camera
    public partial class MainWindow : Window
    {        
        /// <summary>
        /// Widget-to-setting map built by setupProperties. sendPropertiesForScreen reads it to push
        /// widget values to Core, and setWidget reads it to apply incoming values. A new list is
        /// made on each load, so a reconnect starts from an empty map.
        /// </summary>
        private LinkedList<Property> mProps;
        /// <summary>
        /// Written by the connect thread on each retry and set to null on failure or close. The
        /// window stays disabled until a connection is found, so the mute handlers and receive loop
        /// that use it directly are reached only afterwards.
        /// </summary>
        private Core mCore;
        /// <summary>
        /// Created on the UI thread by the newCamera command and read by the camera thread and the
        /// slider handlers. The camera thread sets it to null before each creation so it can poll
        /// for the new instance.
        /// </summary>
        private Camera mCamera = null;

        /// <summary>
        /// Commands for mCameraCommands; each is posted to the UI thread rather than run on the
        /// caller's thread.
        /// </summary>
        public enum mCameraCommandList
        {
            startCamera = 1,
            stopCamera = 2,
            newCamera = 3,
            isCameraRunning = 4,
            isCameraStreaming = 5,
            isCameraAvailable = 6,
        }
        
        // Initialize all the hard coded state variables
        private void resetPrivateVars()
        {
            // Puts every flag below back to its starting value, so after a disconnect the state
            // machine begins again from setup. In particular mStop returns to false so that new
            // loops can run. mCore, mCamera and mProps are not touched here.
            mZoomRangeAdjusted = false;
            mStop = false;
            cameraStarted = false;
            cameraNotBeenSetup = true;
            cameraIsRunning = false;
            cameraIsStreaming = false;
            cameraIsAvailable = false;
            cameraPreview = false;
            cameraStopped = true;
            firstTimeToStartTheCamera = false;
            cameraInvisible = false;
            mouseOverCameraStart = false;
            videoDisplay = true;
            cameraFirstAlreadyStreaming = -1;
            cameraStartComplete = -1; 
            cameraAvailableComplete = -1;
            micMute = -1;
            speakerMute = -1;
            cameraMute = -1;

        }
        /// <summary>
        /// Shared between the UI thread and the connect, receive and camera threads, hence
        /// volatile. mZoomRangeAdjusted makes the zoom slider range be read once per camera start;
        /// mStop ends every background loop at its next check.
        /// </summary>
        private volatile bool mZoomRangeAdjusted = false;
        private volatile bool mStop = false;
        /// <summary>
        /// cameraStopped, cameraNotBeenSetup and cameraStarted pick which branch the camera thread
        /// runs on each pass; see the state machine in init.
        /// </summary>
        private volatile bool cameraStarted = false;
        private volatile bool cameraNotBeenSetup = true;
        private volatile bool cameraIsRunning;
        private volatile bool cameraIsStreaming;
        private volatile bool cameraIsAvailable;
        private volatile bool cameraPreview = false;
        private volatile bool cameraStopped = true;
        /// <summary>
        /// firstTimeToStartTheCamera stays false until mouseOverReadyCamera first runs, and until
        /// then the camera thread only sleeps. cameraInvisible together with mouseOverCameraStart
        /// means a reconnect disabled the camera tab, which the camera thread re-enables once the
        /// camera has stopped.
        /// </summary>
        private volatile bool firstTimeToStartTheCamera = false;
        private volatile bool cameraInvisible = false;
        private volatile bool mouseOverCameraStart = false;
        private volatile bool videoDisplay = true;
        /// <summary>
        /// These ints use -1 for not known yet. cameraFirstAlreadyStreaming becomes 1 on the first
        /// open-stream report after a reset and 0 on any closed report. cameraStartComplete and
        /// cameraAvailableComplete hold results posted back from the UI thread, and callers poll
        /// them until they leave -1.
        /// </summary>
        private volatile int cameraFirstAlreadyStreaming = -1;
        private volatile int cameraStartComplete = -1;
        private volatile int cameraAvailableComplete = -1;
        /// <summary>
        /// Mute states: 0 unmuted, 1 muted, -1 not yet reported by the device.
        /// </summary>
        private volatile int micMute = -1;
        private volatile int speakerMute = -1;
        private volatile int cameraMute = -1;

       
        public MainWindow()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Also called again with null arguments by the disconnect recovery in init, which is why
        /// it rebuilds mProps and starts a fresh connect thread.
        /// </summary>
        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            //UI keeps track of version numbers not engine, so get from where version is stored
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            string version = fvi.FileVersion;

            // prevent multiple instances of camera app
            if ( 1 < Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length)
            {
                // The process count includes this process, so more than one match means another
                // copy with the same process name is running.
                MessageBox.Show("Another instance of this app is already running.", "Launch Error", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Close();
                return;
            }

            mProps = new LinkedList<Property>();
            labelStatusVersion.Dispatcher.BeginInvoke(new Action(() => labelStatusVersion.Content = version));
            
            // The window stays disabled until buttonShowPasswordDialog_Click runs after a
            // connection is found.
            this.IsEnabled = false;
            // Retries once a second. Each pass creates a fresh Core and keeps it only if it
            // reports connected and answers the sys.md5-password query with a non-empty value;
            // otherwise that Core is shut down and mCore cleared.
            Thread connectThread = new Thread(() =>
            {
                while (!mStop)
                {
                    Core core = mCore = new Core();
                    if (!core.isNotConnected())
                    {
                        CoreMessage m = new CoreMessage("sys.md5-password", "");
                        CoreMessage cm = core.getBlocking(m);
                        // A null reply or an empty value counts as not connected, and the loop
                        // sleeps and tries again.
                        if (null != cm && !cm.getValue().Equals(""))
                        {
                            setStatus("CS-700 connected.");
                            // Raising the click through the button's Dispatcher makes init run on
                            // the UI thread, where setupProperties and sync read the widgets.
                            buttonShowPasswordDialog.Dispatcher.BeginInvoke(new Action(() => buttonShowPasswordDialog.RaiseEvent(new RoutedEventArgs(Button.ClickEvent))));
                            return;
                        }
                    }

                    core.shutdown();
                    mCore = null;
                    setStatus("Please connect CS-700 to USB");
                    Thread.Sleep(1000);
                }
            });
            connectThread.Start();
        }


        /// <summary>
        /// Raised from the connect thread once the device has answered; it enables the window and
        /// starts everything else through init.
        /// </summary>
        private void buttonShowPasswordDialog_Click(object sender, RoutedEventArgs e)
        {
            this.IsEnabled = true;
            init();
        }
        /// <summary>
        /// Also raised from the receive thread when an import reaches 100%, so the widgets are
        /// refreshed from the device.
        /// </summary>
        private void buttonSync_Click(object sender, RoutedEventArgs e)
        {
            sync();
        }

        /// <summary>
        /// Opening settings also arms the camera through mouseOverReadyCamera, so the camera thread
        /// begins setup or start on its next pass.
        /// </summary>
        private void buttonSettings_Click(object sender, RoutedEventArgs e)
        {
            tabControlHome.Visibility = Visibility.Hidden;
            tabControlSettings.Visibility = Visibility.Visible;
            mouseOverReadyCamera(sender, e);
            tabCamera.Focus();
        }

        
        private void sync()
        {
            //Sync does not set the values of those currently displayed.
            this.sendPropertiesForScreen("Status", false);
            this.sendPropertiesForScreen("Camera", false);
            setStatus("Syncing...");
            // The receive thread answers a ready message with the Ready status.
            CoreMessage m = new CoreMessage("ready", "");
            mCore.send(m, false);

        }

        /// <summary>
        /// Must run after mCore is connected and mProps exists, as it does when reached through the
        /// connect thread's button click. It fills mProps, requests the current values, then starts
        /// the receive and camera threads.
        /// </summary>
        public void init()
        {
            // Holds the last cam.camera-status value, captured by the receive loop and shown
            // whenever the camera upgrade status reads unknown.
            string cameraStatus = " ";
            setupProperties();
            sync();
            setCameraStatus("CS-700 camera is off...");
            setStatus("Camera off");
            // Blocks on mCore.receive and handles each message by its property name. UI changes
            // are posted through Dispatchers because this runs on a background thread.
            Thread receiveThread = new Thread(() =>
            {
                                
                while (!mStop)
                {
                    CoreMessage m = mCore.receive();
                    if (mStop)
                    {// this stop can happen if the camera is not being used, but someone exits the app.
                        return;
                    }
                    // ready and going-down are checked outside the else-if chain below, so a ready
                    // message still falls through to setWidget at the end.
                    if (m.getProperty().Equals("ready"))
                    {
                        setStatus("Ready");
                    }
                    if (m.getProperty().Equals("going-down"))
                    {
                        return;
                    }
                    if (m.getProperty().Equals("internal-logs"))
                    {
                        // An import reaching 100% triggers a sync, so the widgets are asked for
                        // the imported configuration.
                        if (m.getValue().Equals("Import configuration : 100%"))
                        {
                            buttonSync.Dispatcher.BeginInvoke(new Action(() => buttonSync.RaiseEvent(new RoutedEventArgs(Button.ClickEvent))));
                        }
                        setStatus(m.getValue());
                    }
                    else if (m.getProperty().Equals("cam.camera-status"))
                    {
                        // Only stored here; because this branch catches the message, it does not
                        // reach setWidget.
                        cameraStatus = m.getValue();
                    }
                    else if (m.getProperty().Equals("cam.camera-stream"))
                    {                      
                        // m is a new object on each loop pass, so the posted lambda reads this
                        // message's value.
                        labelCameraStream.Dispatcher.BeginInvoke(new Action(() => labelCameraStream.Content = m.getValue()));
                        if (m.getValue().Equals("open"))
                        {
                            setStatus("Camera is currently streaming");
                            cameraIsStreaming = true;
                            // The value is set to 1 only from -1, so after a reset the first open
                            // report counts, and any closed report drops it to 0. The camera
                            // thread's start step waits on this value.
                            if (-1 == cameraFirstAlreadyStreaming)
                            {
                                cameraFirstAlreadyStreaming = 1;
                            }

                        }
                        else
                        {

                            setStatus("Camera is not streaming");
                            cameraIsStreaming = false;
                            cameraFirstAlreadyStreaming = 0;
                        }
                    }
                    else if (m.getProperty().Equals("sys.upgrade-status"))
                    {
                        if (m.getValue().Equals("Rebooting"))
                        {
                            setStatus("Update completed when chime sounds after reboot. Do not unplug unit.");
                        }
                        else
                        {
                            setStatus("Firmware upgrade: " + m.getValue() + "%");
                        }

                    }
                    else if (m.getProperty().Equals("sys.camera-upgrade-status"))
                    {
                        // The label shows the camera upgrade status, except that unknown is
                        // replaced by the last cam.camera-status value.
                        if (m.getValue().Equals("unknown"))
                        {
                            // Because base keeps overriding it.
                            labelCameraStatus.Dispatcher.BeginInvoke(new Action(() => labelCameraStatus.Content = cameraStatus));
                        }
                        else
                        {
                            labelCameraStatus.Dispatcher.BeginInvoke(new Action(() => labelCameraStatus.Content = m.getValue()));
                        }
                    }
                    else if (m.getProperty().Equals("audio.mute"))
                    {
                        // Each mute message sets its field and posts one brush for 0 (unmuted) and
                        // another for any other value (muted). The click handlers below use the
                        // same two brushes.
                        if (m.getValue().Equals("0"))
                        {
                            micMute = 0; //zero out the cmmprocessor update
                            buttonMicMute.Dispatcher.BeginInvoke(new Action(() =>
                            {

                                BrushConverter bc = new BrushConverter();
                                Brush brush = (Brush)bc.ConvertFromString("#FF4B1E78");
                                buttonMicMute.Background = brush;
                            }));
                        }
                        else
                        {
                            micMute = 1;
                            buttonMicMute.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BrushConverter bc = new BrushConverter();
                                Brush brush = (Brush)bc.ConvertFromString("#F0A00000");
                                buttonMicMute.Background = brush;
                            }));
                        }
                    }
                    else if (m.getProperty().Equals("audio.speaker-mute"))
                    {
                        if (m.getValue().Equals("0"))
                        {
                            speakerMute = 0; //zero out the cmmprocessor update
                            buttonSpeakerMute.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BrushConverter bc = new BrushConverter();
                                Brush brush = (Brush)bc.ConvertFromString("#FF4B1E78");
                                buttonSpeakerMute.Background = brush;

                            }));
                        }
                        else
                        {
                            speakerMute = 1;
                            buttonSpeakerMute.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                  BrushConverter bc = new BrushConverter();
                                  Brush brush = (Brush)bc.ConvertFromString("#F0A00000");
                                  buttonSpeakerMute.Background = brush;
                            }));
                        }
                    }
                    else if (m.getProperty().Equals("cam.camera-mute"))
                    {
                        if (m.getValue().Equals("0"))
                        {
                            cameraMute = 0; //zero out the cmmprocessor update
                            buttonVideoMute.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BrushConverter bc = new BrushConverter();
                                Brush brush = (Brush)bc.ConvertFromString("#FF4B1E78");
                                buttonVideoMute.Background = brush;
                            }));
                        }
                        else
                        {
                            cameraMute = 1;
                            buttonVideoMute.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                BrushConverter bc = new BrushConverter();
                                Brush brush = (Brush)bc.ConvertFromString("#F0A00000");
                                buttonVideoMute.Background = brush;
                            }));
                        }
                    }
                    // This handles the queued event of a USB disconnect
                    else if (m.getProperty().Equals("internal-connection"))
                    {
                        // Recovery: a separate thread posts the whole sequence to the UI thread,
                        // and this receive loop returns. On the UI thread, the reconnect click
                        // marks the camera stopped, and Window_Closed sets mStop so the connect
                        // and camera loops end and Core shuts down. The one-second sleep gives
                        // those loops time to see mStop. Then resetPrivateVars clears mStop and
                        // the flags, MainWindow_OnLoaded starts a new connect loop, and
                        // mouseOverReadyCamera re-arms the camera start.
                        if (m.getValue().Equals("disconnect"))
                        {
                            Thread recoverThread = new Thread(() =>
                                {
                                    this.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        this.buttonCamReconnect_Click(null, null);
                                        Window_Closed(null, null);
                                        System.Threading.Thread.Sleep(1000);
                                        resetPrivateVars();
                                        MainWindow_OnLoaded(null, null);
                                        mouseOverReadyCamera(null, null);
                                    }));
                                });
                            recoverThread.Start();
                            return;
                        }
                    }
                    else
                    { //status like camera width height etc.
                        // Names with no matching Property are ignored by setWidget.
                        this.setWidget(m);
                    }

                }
            });

            receiveThread.Start();
            // This thread is the start camera/close camera state machine.
            //             mZoomRangeAdjusted, mStop, cameraStarted, cameraNotBeenSetup, cameraIsRunning
            //             cameraIsStreaming, cameraIsAvailable, cameraPreview, cameraStopped, firstTimeToStartTheCamera
            //             cameraInvisible, mouseOverCameraStart,
            Thread camThread = new Thread(() =>
            {
                // Every 500 ms one branch runs, chosen in this order: stopped, not yet set up, not
                // yet started, running. A normal first pass goes to setup, then start, which sets
                // cameraStarted once the camera runs, then the running branch on each later pass.
                // A reconnect sets cameraStopped; the stop branch handles it and then re-arms a
                // start.
                while (!mStop)
                {
                    Thread.Sleep(500);
                    if (firstTimeToStartTheCamera)
                    {
                        if(cameraStopped)
                        {
                            //  So that the camera thread can close dangling threads.
                            int loopCount = 0;
                            // loopCount = 100 below ends the loop early once the camera reports
                            // not running. Example: a camera that keeps running through three
                            // passes and reports stopped on the fourth leaves after about 2
                            // seconds (four sleeps of 500 ms).
                            while (40 > loopCount)
                            {
                                // this loop waits up to 20 seconds to determine if the camera is truly in a running state before
                                // closing cameras.
                                // also important to note is the fact that this needs to be LOOPED until the camera
                                // actually stops, because if you close while the camera is starting, you will explode
                                if (mStop)
                                {
                                    return;
                                }
                                cameraIsRunning = null != mCamera && mCamera.isCameraRunning();
                                if (cameraIsRunning)
                                {// loop until the camera stops running.
                                    setStatus("Camera stopping.....");
                                    // The stop is posted to the UI thread and checked again on the
                                    // next pass, so a camera that is still starting gets repeated
                                    // stop requests.
                                    this.mCameraCommands(mCameraCommandList.stopCamera );
                                }
                                else
                                {   // the camera has stopped running so we can kill the loop.
                                    setCameraStatus("Camera stopped or busy");
                                    loopCount = 100;
                                    setCameraSlidersEnabled(false);                     
                                    // Called from this thread with cameraIsRunning false and
                                    // cameraStopped true. It clears cameraStarted and
                                    // mZoomRangeAdjusted, then sets cameraStopped false and
                                    // mouseOverCameraStart true, so the next 500 ms pass goes to
                                    // the start branch.
                                    mouseOverReadyCamera(null, null);
                                }
                                loopCount++;
                                Thread.Sleep(500);
                            }
                            // When the stop completed, mouseOverCameraStart was just set by
                            // mouseOverReadyCamera. So after a reconnect that disabled the tab
                            // (cameraInvisible), the tab and sliders are re-enabled here.
                            if (cameraInvisible && mouseOverCameraStart)
                            {
                                setStatus("Camera is now available...");
                                cameraInvisible = false;
                                mouseOverCameraStart = false;
                                setCameraTab(true);
                                setCameraSlidersEnabled(true);
                            }
                        }// start camera stuff    
                        else if (cameraNotBeenSetup)
                        {
                            // Forcing camera reset
                            mCamera = null;
                            // The Camera is built on the UI thread from cameraControl. mCamera was
                            // cleared first so the poll below can tell when the new instance
                            // exists.
                            this.mCameraCommands(mCameraCommandList.newCamera);
                            setStatus("New Camera Found...");
                            cameraNotBeenSetup = false;
                            setCameraStatus("New Camera Found...");
                            // Polls every 20 ms until the dispatcher has created the camera, so
                            // setup never carries on with mCamera still null.
                            while (mCamera == null)
                            {
                                // wait for the new camera to populate
                                if (mStop)
                                {
                                    return;
                                }
                                System.Threading.Thread.Sleep(20);
                            }
                            setCameraSlidersEnabled(true);
                            setCameraStatus("CS-700 camera is being setup...");
                            setStatus("CS-700 camera is being setup......");
                        }// camera set up  
                        else if (!cameraStarted)
                        {
                            // since the user got here by taking the camera offline or pressing start camera,
                            // we want to be specific here and start the camera video feed.
                            // 
                            // this system only starts the camera from the camera tab.
                            cameraStopped = false;
                            setCameraSlidersEnabled(true);

                            // Waits up to 8 × 100 ms = 0.8 s for the receive thread to report the
                            // stream state. The value then tells StartCamera whether a stream was
                            // already open (1) or not.
                            int i = 0;
                            while (-1 == cameraFirstAlreadyStreaming && 8 > i)
                            {   //this helps start video.
                                if (mStop)
                                {
                                    return;
                                }
                                System.Threading.Thread.Sleep(100);
                                i++;
                            }
                            mCamera.disconnectCameraControl();
                            // Reset first so the poll below sees only the result of this start.
                            cameraStartComplete = -1;
                            this.mCameraCommands(mCameraCommandList.startCamera);
                            // Polls up to 30 × 20 ms = 0.6 s. If the UI thread has not posted a
                            // result by then, the value stays -1 and cameraPreview becomes false.
                            for (int j = 0; -1 == cameraStartComplete && 30 > j; j++)
                            {
                                if (mStop)
                                {
                                    return;
                                }
                                System.Threading.Thread.Sleep(20);
                            }
                            cameraPreview = (1 == cameraStartComplete);
                            // If the camera is not running, cameraStarted stays false and the next
                            // pass repeats the whole start step.
                            cameraIsRunning = mCamera.isCameraRunning();
                            if (cameraIsRunning)
                            { 

                                if (cameraPreview)
                                {   //this is to handle the case when the settings tab is visible and the user uses 
                                    //the mouse and momentarily goes on and off the camera tab.
                                    setCameraPreviewVisibility(true);
                                }
                                // This is to ensure that the start camera thread does not revert here.
                                cameraStarted = true;
                            }
                        }// camera start

                        else
                        {
                            // The camera is started.
                            cameraIsRunning = mCamera.isCameraRunning();
                            // Running branch: this sets status text only and does not restart the
                            // camera.
                            if (!cameraIsRunning)
                            {
                                if(null != mCore && mCore.isNotConnected())
                                {
                                    setCameraStatus("CS-700 core not connected");
                                }
                                else
                                {
                                    setCameraStatus("CS-700 camera is busy..");
                                    setStatus("Ready");
                                }
                            }
                            else
                            {
                                setCameraStatus("Camera ready");
                                setStatus("Ready");
                            }
                            // Runs once per start, since mouseOverReadyCamera clears
                            // mZoomRangeAdjusted on a restart. The five posts run on the UI thread
                            // in order, so the slider range is set before setZoom reads the slider
                            // value, which WPF keeps within Minimum and Maximum.
                            if (!this.mZoomRangeAdjusted && null != this.mCamera)
                            {
                                tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderZoom.Minimum = this.mCamera.getZoomMin()));
                                tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderZoom.Maximum = this.mCamera.getZoomMax()));
                                tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderZoom.TickFrequency = this.mCamera.getZoomSteppingDelta()));
                                tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderZoom.LargeChange = this.mCamera.getZoomSteppingDelta()));
                                tabCamera.Dispatcher.BeginInvoke(new Action(() => this.mCamera.setZoom((int)sliderZoom.Value)));
                                this.mZoomRangeAdjusted = true;
                            }

                            // Same reset-post-poll pattern as the start step: a result of 1 means
                            // available, while 0 or a 0.6 s timeout (-1) counts as unavailable.
                            cameraAvailableComplete = -1;
                            this.mCameraCommands(mCameraCommandList.isCameraAvailable);
                            
                            for (int j = 0; - 1 == cameraAvailableComplete && 30 > j; j++)
                            {
                                if (mStop)
                                {
                                    return;
                                }
                                System.Threading.Thread.Sleep(20);
                            }
                            cameraIsAvailable = (1 == cameraAvailableComplete);
                            if (!cameraIsAvailable)
                            {
                                // Raising the reconnect click sets cameraStopped, so the next pass
                                // runs the stop branch and then re-arms a start.
                                this.buttonCamReconnect.Dispatcher.BeginInvoke(new Action(() => buttonCamReconnect.RaiseEvent(new RoutedEventArgs(Button.ClickEvent))));
                            }
                            else
                            {
                                // An available camera that is not streaming is restarted on the
                                // next pass by clearing cameraStarted. One that streams without a
                                // preview from its start has its preview hidden.
                                if (!cameraIsStreaming)
                                {
                                    cameraStarted = false;
                                    this.setCameraPreviewVisibility(true);
                                }
                                else if(!cameraPreview)
                                {
                                    this.setCameraPreviewVisibility(false);
                                }
                            }
                        }
                    }
                }
            });
            camThread.Start();
        }

        /// <summary>
        /// Also called with null arguments by the disconnect recovery. Setting mStop ends the
        /// connect, receive and camera loops at their next check.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            //  closing down the app
            mStop = true;
            
            // Setting cameraStartComplete to 1 ends a start poll in progress. cameraPreview is
            // forced true for the visibility and StopCamera calls below.
            cameraStartComplete = 1;
            cameraPreview = true;
            this.setCameraPreviewVisibility(cameraPreview);
            if (null != mCamera)
            {
                mCamera.StopCamera( cameraPreview );                
            }
            if (null != mCore)
            {
                // Clearing mCore makes setCameraSlidersEnabled and the camera thread's null checks
                // treat the device as absent.
                mCore.shutdown();
                mCore = null;
            }
        }



        /// <summary>
        /// Toggles on the local field, and only 0 leads to muting. So from -1 (not yet reported) a
        /// click sends 0 and shows the unmuted brush. The colour changes right away on the UI
        /// thread instead of waiting for the device's audio.speaker-mute message.
        /// </summary>
        private void buttonSpeakerMute_Click(object sender, RoutedEventArgs e)
        {
            if (speakerMute == 0){
                mCore.setSpeakerMute("1");
                speakerMute = 1;
                BrushConverter bc = new BrushConverter();
                Brush brush = (Brush)bc.ConvertFromString("#F0A00000");
                buttonSpeakerMute.Background = brush;
            }else{
                mCore.setSpeakerMute("0");
                speakerMute = 0;
                BrushConverter bc = new BrushConverter();
                Brush brush = (Brush)bc.ConvertFromString("#FF4B1E78");
                buttonSpeakerMute.Background = brush;
            }
        }

        /// <summary>
        /// Same toggle as the speaker button, for the microphone: 0 sends 1, and any other value
        /// sends 0.
        /// </summary>
        private void buttonMicMute_Click(object sender, RoutedEventArgs e)
        {
            if (micMute == 0){
                mCore.setMicMute("1");
                micMute = 1;
                BrushConverter bc = new BrushConverter();
                Brush brush = (Brush)bc.ConvertFromString("#F0A00000");
                buttonMicMute.Background = brush;
            }else{
                mCore.setMicMute("0");
                micMute = 0;
                BrushConverter bc = new BrushConverter();
                Brush brush = (Brush)bc.ConvertFromString("#FF4B1E78");
                buttonMicMute.Background = brush;
            }
        }

        /// <summary>
        /// Same toggle for the camera mute: 0 sends 1, and any other value sends 0.
        /// </summary>
        private void buttonVideoMute_Click(object sender, RoutedEventArgs e)
        {
            if (cameraMute == 0){
                mCore.setCameraMute("1");
                cameraMute = 1;
                BrushConverter bc = new BrushConverter();
                Brush brush = (Brush)bc.ConvertFromString("#F0A00000");
                buttonVideoMute.Background = brush;
            }else{
                mCore.setCameraMute("0");
                cameraMute = 0;
                BrushConverter bc = new BrushConverter();
                Brush brush = (Brush)bc.ConvertFromString("#FF4B1E78");
                buttonVideoMute.Background = brush;
            }
        }


        /// <summary>
        /// Volume changes reach the device only while the camera is running. On drag completion the
        /// slider value is truncated and sent directly; for example, 37.6 is sent as 37.
        /// </summary>
        private void Slider_onDragCompleted_Volume(object sender, DragCompletedEventArgs e)
        {
            if (null != mCamera && mCamera.isCameraRunning())
            {
                int intValue = (int)sliderVolume.Value;
                string stringV = intValue.ToString();
                this.mCore.setSpeakerVolume(stringV);
            }
        }

        /// <summary>
        /// Mouse-down only queues the current value in Core; the send happens on mouse-up.
        /// </summary>
        private void Slider_OnMouseDown_Volume(object sender, MouseButtonEventArgs e)
        {
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int intValue = (int)sliderVolume.Value;
                string stringV = intValue.ToString();
                this.mCore.addSliderValueChangedToQ(stringV);
                this.mCore.getSliderValueChangedQCount();
            }
        }
       

        /// <summary>
        /// Queues the final value, then sends whatever takeSliderValueChangedFromQ returns rather
        /// than reading the slider again.
        /// </summary>
        private void Slider_OnMouseUp_Volume(object sender, MouseButtonEventArgs e)
        {
            if (mCamera != null && mCamera.isCameraRunning())
            {
                int intValue = (int)sliderVolume.Value;
                string stringV = intValue.ToString();
                this.mCore.addSliderValueChangedToQ(stringV);
                this.mCore.getSliderValueChangedQCount();
                stringV = this.mCore.takeSliderValueChangedFromQ();
                this.mCore.setSpeakerVolume(stringV);
            }
        }
        
        /// <summary>
        /// videoDisplay is passed to StartCamera. The reconnect click makes the camera thread stop
        /// and restart the camera so the new choice takes effect.
        /// </summary>
        private void videoPreviewCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            this.videoDisplay = true;

            this.buttonCamReconnect_Click(null, null);
        }

        /// <summary>
        /// Same restart path as the checked handler, with video display turned off.
        /// </summary>
        private void videoPreviewCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            this.videoDisplay = false;

            this.buttonCamReconnect_Click(null, null);
        }

        /// <summary>
        /// Shared by the button, the preview checkbox, the camera thread's availability check and
        /// the disconnect recovery. Resetting cameraFirstAlreadyStreaming to -1 makes the next
        /// start wait for a fresh stream report. The camera thread then sees cameraStopped and
        /// stops the camera.
        /// </summary>
        private void buttonCamReconnect_Click(object sender, RoutedEventArgs e)
        {
            cameraFirstAlreadyStreaming = -1;
            if (cameraPreview)
            {
                // The stream is closed only when the last start reported a preview.
                this.mCamera.CloseCameraStream();
            }
            cameraStopped = true;
            this.setCameraPreviewVisibility(true);
            if (firstTimeToStartTheCamera)
            {
                setCameraStatus("CS-700 camera is off");
                // If the camera was armed by mouseOverReadyCamera, the tab is disabled and
                // cameraInvisible is set, so the camera thread re-enables the tab after the stop.
                if ( mouseOverCameraStart)
                {
                    setCameraTab(false);
                    setStatus("Camera Shutting Down...");
                    cameraInvisible = true;
                                                           
                }
            }
            
        }

        /// <summary>
        /// Asks the device for a ready reply when connected; the receive thread turns that reply
        /// into the Ready status.
        /// </summary>
        private void mouseOverReady(object sender, RoutedEventArgs e)
        {
            if (null != mCore)
            {
                CoreMessage m = new CoreMessage("ready", "");
                mCore.send(m, false);
            }
        }

        /// <summary>
        /// Arms the camera thread and does nothing while the camera is running. After a stop
        /// (already armed and cameraStopped), it clears cameraStarted and the zoom flag so the
        /// start step and the zoom range run again. Then, if the camera is not started, it clears
        /// cameraStopped and sets the arm flags. Example: on the first call
        /// firstTimeToStartTheCamera is false, so only the second block runs, and the camera thread
        /// goes to setup next.
        /// </summary>
        private void mouseOverReadyCamera(object sender, RoutedEventArgs e)
        {
            if (!cameraIsRunning)
            {
                if (firstTimeToStartTheCamera && cameraStopped)
                {
                    cameraStarted = false;
                    mZoomRangeAdjusted = false;
                }
                if (!cameraStarted)
                {
                    setStatus("Camera is being started...");
                    cameraStopped = false;
                    firstTimeToStartTheCamera = true;
                    mouseOverCameraStart = true;
                }
            }
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the Camera tab header arms the camera. A header that is not a string gives null
            // and matches nothing.
            string h = (((sender as TabControl).SelectedItem as TabItem).Header) as string;
            if (h == "Camera")
            {
                mouseOverReadyCamera(sender, e);
                return;
            }
        }

        private void buttonGoToPtzHome_Click(object sender, RoutedEventArgs e)
        {
            // Posted to the UI thread; the ?. makes it do nothing before a Camera exists.
            tabCamera.Dispatcher.BeginInvoke(new Action(() => this.mCamera?.setPtzDefault()));
            setStatus("PTZ Home");
        }

        // Gives some feedback through the GUI as to what's going on
        public void setStatus(string val)
        {
            // These setters all post through tabCamera's Dispatcher, so any thread may call them.
            // Each change appears later, in the order posted.
            tabCamera.Dispatcher.BeginInvoke(new Action(() => labelStatus.Content = val));
        }

        public void setCameraStatus(string val)
        {
            tabCamera.Dispatcher.BeginInvoke(new Action(() => labelCameraHelp.Content = val));
        }

        public void setCameraTab(bool val)
        {
            tabCamera.Dispatcher.BeginInvoke(new Action(() => tabCamera.IsEnabled = val));
        }

        public void setCameraPreviewVisibility(bool bVisible)
        {   // So we can see the camera.        
            if (bVisible)
            {
                tabCamera.Dispatcher.BeginInvoke(new Action(() => cameraControl.Visibility = Visibility.Visible));
            }
            else
            {
                tabCamera.Dispatcher.BeginInvoke(new Action(() => cameraControl.Visibility = Visibility.Hidden));
                
            }
        }

        public void setCameraSlidersEnabled(bool val)
        {   // Enables or disables the camera controls.        
            if (val)
            {
                tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderPan.IsEnabled = true));
                tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderTilt.IsEnabled = true));
                tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderZoom.IsEnabled = true));
                // The PTZ home button is enabled only while Core is present and connected; pan,
                // tilt and zoom are enabled regardless.
                if (null != mCore && !mCore.isNotConnected()){
                    tabCamera.Dispatcher.BeginInvoke(new Action(() => buttonGoToPtzHome.IsEnabled = true));
                }
                else{
                    tabCamera.Dispatcher.BeginInvoke(new Action(() => buttonGoToPtzHome.IsEnabled = false));
                }
            }
            else
            {
                tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderPan.IsEnabled = false));
                tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderTilt.IsEnabled = false));
                tabCamera.Dispatcher.BeginInvoke(new Action(() => sliderZoom.IsEnabled = false));
                tabCamera.Dispatcher.BeginInvoke(new Action(() => buttonGoToPtzHome.IsEnabled = false));
                
            }
        }
        /// <summary>
        /// Posts the chosen camera call to the UI thread and returns false at once. Results appear
        /// later in fields that callers poll: cameraStartComplete, cameraAvailableComplete,
        /// cameraIsRunning and mCamera. Unlisted values do nothing.
        /// </summary>
        public bool mCameraCommands(mCameraCommandList val)
        {
            switch (val){
                case mCameraCommandList.startCamera:
                    // StartCamera is told whether a stream was already open
                    // (cameraFirstAlreadyStreaming == 1) and whether to show video. The camera
                    // thread polls its int result, with 1 meaning the preview started.
                    tabCamera.Dispatcher.BeginInvoke(new Action(() => cameraStartComplete = this.mCamera.StartCamera(1 ==  this.cameraFirstAlreadyStreaming, videoDisplay)));              
                    break;
                case mCameraCommandList.stopCamera:
                    tabCamera.Dispatcher.BeginInvoke(new Action(() => mCamera.StopCamera( this.cameraPreview )));
                    break;
                case mCameraCommandList.newCamera:
                    tabCamera.Dispatcher.BeginInvoke(new Action(() => this.mCamera = new Camera(this.cameraControl.CameraControl)));
                    break;
                case mCameraCommandList.isCameraRunning:
                    tabCamera.Dispatcher.BeginInvoke(new Action(() => this.cameraIsRunning = mCamera.isCameraRunning()));
                    break;
                case mCameraCommandList.isCameraStreaming:
                    // Only calls Core; this case stores no result.
                    tabCamera.Dispatcher.BeginInvoke(new Action(() => mCore.getCameraStreamViaCli()));
                    break;
                case mCameraCommandList.isCameraAvailable:
                    tabCamera.Dispatcher.BeginInvoke(new Action(() => cameraAvailableComplete = mCamera.IsCameraAvailable() ));
                    break;
                default:
                    break;
            }
            return false;
        }
        // Helpers
        private void setupProperties()
        {
            // Each Property pairs a screen, a subsystem, a setting name, a type code and a widget;
            // getSubAndName is what setWidget matches against message names. speaker-volume is
            // listed for both a label and the slider, so one incoming value updates both and a
            // Camera sync sends that name twice.
            Property p = null;
            // when new fields are added to screen, these must be updated else screen will erase on sync or export-configuration.
            p = new Property("Camera", "audio", "speaker-volume", "n", labelVolume, null);
            mProps.AddLast(p);
            p = new Property("Camera", "audio", "speaker-volume", "n", sliderVolume, null);
            mProps.AddLast(p);
            p = new Property("Camera", "audio", "speaker-mute", "n", labelSoftwareVersion, null);
            mProps.AddLast(p);
            p = new Property("Camera", "audio", "mute", "n", labelSoftwareVersion, null);
            mProps.AddLast(p);
            p = new Property("Camera", "cam", "camera-mute", "n", labelSoftwareVersion, null);
            mProps.AddLast(p);
            p = new Property("Status", "sys", "base-ver", "n", labelSoftwareVersion, null);
            mProps.AddLast(p);
            p = new Property("Status", "sys", "camera-upgrade-status", "n", labelCameraStatus, null);
            mProps.AddLast(p);
            p = new Property("Status", "cam", "camera-status", "n", labelCameraStatus2, null);
            mProps.AddLast(p);
            p = new Property("Status", "cam", "camera-stream", "n", labelCameraStream, null);
            mProps.AddLast(p);

            p = new Property("Camera", "cam", "camera-pan", "n", sliderPan, null);
            mProps.AddLast(p);
            p = new Property("Camera", "cam", "camera-tilt", "n", sliderTilt, null);
            mProps.AddLast(p);
            p = new Property("Camera", "cam", "camera-zoom", "n", sliderZoom, null);
            mProps.AddLast(p);
        }

        private bool isVersionPre1_4()
        {
            String version = labelSoftwareVersion?.ToString() ?? "";
            if (version.Contains("1.0.0.")
            || version.Contains("1.1.0.")
            || version.Contains("1.1.1.")
            || version.Contains("1.2.0.")
            || version.Contains("1.3.0."))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads each widget on the given screen and sends its value to Core under the property's
        /// name, passing set through (sync passes false). Widget types are matched exactly with
        /// GetType, so a subclass of these controls is skipped. For a ComboBox with type o the
        /// index is sent one-based; for example, SelectedIndex 2 is sent as 3.
        /// </summary>
        public void sendPropertiesForScreen(string screen, Boolean set)
        {
            foreach (Property p in mProps)
            {
                if (p.getScreen().Equals(screen))
                {
                    object o = p.getObject();
                    if (o.GetType() == typeof(TextBox))
                    {
                        CoreMessage m = new CoreMessage(p.getSubAndName(), ((TextBox)o).Text);
                        mCore.send(m, set);
                    }
                    else if (o.GetType() == typeof(Label))
                    {
                        CoreMessage m = new CoreMessage(p.getSubAndName(), (String)((Label)o).Content);
                        mCore.send(m, set);
                    }
                    else if (o.GetType() == typeof(CheckBox))
                    {
                        CheckBox cb = (CheckBox)o;
                        Boolean bC = (true == cb.IsChecked);
                        CoreMessage m = new CoreMessage(p.getSubAndName(), CoreMessage.getStringFromBoolean(bC));
                        mCore.send(m, set);
                    }
                    else if (o.GetType() == typeof(Slider))
                    {
                        Double dC = ((Slider)o).Value;
                        CoreMessage m = new CoreMessage(p.getSubAndName(), CoreMessage.getStringFromDouble(dC));
                        mCore.send(m, set);
                    }
                    else if (o.GetType() == typeof(ComboBox))
                    {
                        int iC = ((ComboBox)o).SelectedIndex;
                        if (p.getType().Equals("o"))
                        {
                            iC = iC + 1;
                        }
                        CoreMessage m = new CoreMessage(p.getSubAndName(), CoreMessage.getStringFromInt(iC));
                        mCore.send(m, set);
                    }
                }
            }
         }

        
        /// <summary>
        /// Called from the receive thread for messages the chain does not handle. Each Property
        /// whose name equals the message name is updated, with each write posted to that widget's
        /// Dispatcher. Setting the pan, tilt or zoom slider also fires its ValueChanged handler,
        /// which moves the camera.
        /// </summary>
        public void setWidget(CoreMessage m)
        {
            foreach (Property p in mProps)
            {
                object o = p.getObject();
                if ((p.getSubAndName()).Equals(m.getProperty()))
                {
                    if (o.GetType() == typeof(TextBox))
                    {
                        TextBox tb = (TextBox)o;
                        // The text is encoded with the system default code page and those bytes
                        // are decoded as UTF-8, so the value's characters are reinterpreted as
                        // UTF-8 bytes.
                        byte[] bytes = Encoding.Default.GetBytes(m.getValue());
                        tb.Dispatcher.BeginInvoke(new Action(() => tb.Text = Encoding.UTF8.GetString(bytes)));
                    }
                    else if (o.GetType() == typeof(Label))
                    {
                        Label tb = (Label)o;
                        byte[] bytes = Encoding.Default.GetBytes(m.getValue());
                        tb.Dispatcher.BeginInvoke(new Action(() => tb.Content = Encoding.UTF8.GetString(bytes)));
                    }
                    else if (o.GetType() == typeof(CheckBox))
                    {
                        CheckBox cb = (CheckBox)o;
                        cb.Dispatcher.BeginInvoke(new Action(() => cb.IsChecked = m.getValueBoolean()));
                    }
                    else if (o.GetType() == typeof(Slider))
                    {
                        Slider s = (Slider)o;
                        s.Dispatcher.BeginInvoke(new Action(() => s.Value = m.getValueDouble()));
                    }
                    else if (o.GetType() == typeof(ComboBox))
                    {
                        ComboBox cb = (ComboBox)o;
                        int i = m.getValueInt();
                        // Reverse of sendPropertiesForScreen: type o values are one-based, so a
                        // value of 3 selects index 2.
                        if (p.getType().Equals("o"))
                        {
                            i = i - 1;
                        }
                        cb.Dispatcher.BeginInvoke(new Action(() => cb.SelectedIndex = i));
                    }
                }
            }
        }
         
        /// <summary>
        /// Runs on every slider change, including changes posted by setWidget, and sends the value
        /// truncated to int. The tilt and zoom handlers below work the same way.
        /// </summary>
        private void Slider_ValueChanged_Pan(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mCamera != null)
            {
                mCamera.setPan((int)sliderPan.Value);
            }
        }

        private void Slider_ValueChanged_Tilt(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mCamera != null)
            {
                mCamera.setTilt((int)sliderTilt.Value);
            }
        }

        private void Slider_ValueChanged_Zoom(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mCamera != null)
            {
                mCamera.setZoom( (int) sliderZoom.Value );
            }
        }
        
        /// <summary>
        /// Uses the Windows Forms folder picker. On OK the chosen folder is handed to Core's
        /// exportConfiguration; Cancel does nothing.
        /// </summary>
        private void buttonExportConfiguration_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "Please select a folder where to store the configuration file config.xml...";
            dialog.ShowNewFolderButton = true;
            dialog.RootFolder = Environment.SpecialFolder.Desktop;
            if (System.Windows.Forms.DialogResult.OK == dialog.ShowDialog())
            {
                string selectedPath = dialog.SelectedPath;
                this.mCore.exportConfiguration( selectedPath );

            }
        }
    }
}
