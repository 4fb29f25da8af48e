/*
 * Implements an ASCOM ICameraV2 COM driver that forwards camera work to a CDriverCCDandETH object
 * obtained from CameraHandler. Every driver call is serialised by CameraDriverLock, and on connect
 * that lock is swapped for the one held by CameraHandler's entry for this camera. Connecting reads
 * the camera's capability flags and limits, then pushes the stored profile settings (cooler
 * target, window heating, fan, gain) to it; the setup dialog edits those settings and saves them
 * through the ASCOM Profile. An exposure runs from StartExposure, through CameraState or
 * ImageReady polling the driver for completion, to ImageArray, which downloads into ImageData once
 * per finished exposure (tracked by DownloadNewImage) and returns the rows in reverse order.
 * Static timer handlers route cooler, exposure and guide ticks back to the owning instance.
 * Pulse-guide requests on the two axes are held for a short window so that an RA and a Dec pulse
 * can go to the camera in a single move call.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;
using System.Windows.Forms;
using System.Reflection;

using System.Drawing;

namespace ASCOM.RenlaBex
{
	[Guid("A09FC5EC-A4BF-47d3-8F74-D8DAC2DB6B75")]
	[ServedClassNameAttribute("RenlaBex ETHCameraG164")]
	[ProgId("ASCOM.RenlaBex.ETHCameraG164")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class ETHCameraG1 : ICameraV2
	{
        /// <summary>
        /// This string serves both as the ProgId and as the ASCOM profile key under which
        /// LoadSettings and SaveSettings keep every setting. Changing it separates the driver from
        /// its stored settings and from its Chooser entry.
        /// </summary>
        private static string s_csDriverID = "ASCOM.RenlaBex.ETHCameraG164";
        /// <summary>
        /// This text is used for the Chooser registration, Name, DriverInfo and the setup dialog
        /// title.
        /// </summary>
        private static string s_csDriverDescription = "Northstar ETH Camera 2 (64 bit)";
        
        /// <summary>
        /// These are value names inside this driver's profile entry. Each is read by LoadSettings
        /// and written by SaveSettings, and each pairs with one field below.
        /// </summary>
        private const string csCameraId = "camera id";
        private const string csCoolerSpeed = "cooler speed";
        private const string csReadMode = "read mode";
        private const string csHeatingInt2 = "heating_int2";
        private const string csPreflash = "preflash";
        private const string csPreflashNumDelete = "preflash num delete";
        private const string csFanControl2 = "fan control int2";
        private const string csGain = "gain";
    
        /// <summary>
        /// A value of 0 means no camera has been chosen. ConnectToCamera then asks CameraHandler
        /// for the first camera and stores the id it returns, so SaveSettings persists that id.
        /// </summary>
        public UInt32 CameraId = 0;
        public bool CameraConnected = false;
        /// <summary>
        /// ulong.MaxValue is the no-handle sentinel. ConnectToCamera derives CameraConnected from
        /// it, and disconnecting puts it back.
        /// </summary>
        public UInt64 CameraHandle = ulong.MaxValue;
        /// <summary>
        /// Driver is null while disconnected and is set from CameraHandler on a successful connect.
        /// </summary>
        public CDriverCCDandETH Driver = null;
        /// <summary>
        /// This lock guards each call into Driver. OnCameraConnected replaces it with the lock of
        /// CameraHandler's entry for this camera id, so other code holding that entry's lock is
        /// serialised with this driver. OnCameraDisconnected swaps in a fresh private object.
        /// </summary>
        public object CameraDriverLock = new object();

        CameraTimer CoolerTimer;
        ExposureTimer ExpTimer;
        CleanTimer ClrTimer;
        /// <summary>
        /// ImageData is the raw frame buffer: ImageDataW × ImageDataD 16-bit samples stored row by
        /// row in the camera's row order. StartExposure reallocates it only when the sample count
        /// changes.
        /// </summary>
        UInt16[] ImageData;
        private Object[,] ImageDataVariant;
        GuideTimer GTimer;

        /// <summary>
        /// Shutter times are in milliseconds and are reset to 0 on connect. StartExposure adds them
        /// to dark exposures when the camera does not read before closing.
        /// </summary>
        int ShutterOpenTime = 0;
        int ShutterCloseTime = 0;
        bool ReadPowerUtilization = false;
        public string LastErrorString = "";
        /// <summary>
        /// ReadMode is an index into ReadModes. LoadSettings does not validate it;
        /// OnCameraConnected clamps it to the enumerated count.
        /// </summary>
        int ReadMode = 0;
        int ReadModesCount = 0;
        private ArrayList ReadModes = new ArrayList(1);
	    /// <summary>
	    /// TempRegPeriod is the number of seconds between cooler ramp steps, and it also scales the
	    /// step size. With TemperatureStep 5 (degrees per minute), each step moves the set point by
	    /// 5/60×10 ≈ 0.833 °C.
	    /// </summary>
	    const float TempRegPeriod	= 10.0f;
        float PowerUtilization = 0;
        UInt32 BinningX = 1;
        UInt32 BinningY = 1;
        int ImageX = 0;
        int ImageY = 0;
        int ImageW = 0;
        int ImageD = 0;
        /// <summary>
        /// CameraWishTemperature is the requested target. ActSetTemperature is the set point the
        /// cooler timer handler walks toward that target in steps.
        /// </summary>
        double CameraWishTemperature = 0;
        double ActSetTemperature = 0;
        /// <summary>
        /// TemperatureStep is the cooler speed in degrees per minute. It is sent to the camera as
        /// the ramp rate and is also used for the local ramp; LoadSettings forces it above zero.
        /// </summary>
        double TemperatureStep = 5;
        bool CoolerIsOn = false;
        int FanControl = Int32.MaxValue;
        /// <summary>
        /// FanControlMax starts at 1 and is replaced only when the camera reports a non-zero
        /// gipMaxFan.
        /// </summary>
        int FanControlMax = 1;
        /// <summary>
        /// The cooler timer handler acts only once SignalTime passes this value, which limits
        /// set-point changes to one per TempRegPeriod even though the timer ticks more often.
        /// </summary>
        DateTime CoolerNextControlTime = System.DateTime.Now;
        object CoolerLock = new object();

        int Heating = Int32.MaxValue;

        object ClrTimerLock = new object();
        /// <summary>
        /// ClrTimerCounter is a re-entry counter for the clean timer handler. A tick that finds it
        /// above zero returns at once instead of overlapping a running tick.
        /// </summary>
        int ClrTimerCounter = 0;

        /// <summary>
        /// ExpInProgress stays true from StartExposure until the driver reports completion or the
        /// exposure is stopped or aborted. DownloadNewImage marks a finished frame that has not yet
        /// been read into ImageData.
        /// </summary>
        bool ExpInProgress = false;
        bool DownloadNewImage = false;
        bool ShortExpInProgress = false;
        bool DownloadInProgress = false;
        /// <summary>
        /// ExpStartInProgress is true only while the driver's _StartExposure call is running, so
        /// that CameraState reports exposing during that call.
        /// </summary>
        bool ExpStartInProgress = false;
        bool ExpUseShutter = false;
        byte LastExpUseShutter = 0;
        /// <summary>
        /// ExpLock guards the exposure flags. Where it is taken together with CameraDriverLock,
        /// ExpLock is taken first.
        /// </summary>
        object ExpLock = new object();
        /// <summary>
        /// ExpStartTime stays empty until the first StartExposure. LastExposureDuration and
        /// LastExposureStartTime throw while it is empty.
        /// </summary>
        string ExpStartTime = "";
        double ExpDuration = 0;

        /// <summary>
        /// These fields hold the subframe captured at StartExposure, so later changes to NumX,
        /// NumY, StartX or StartY do not alter how the running exposure is read and unpacked.
        /// ImageDataY holds the row offset in the camera's own orientation.
        /// </summary>
        uint ImageDataSize = 0;
        int ImageDataX = 0;
        int ImageDataY = 0;
        int ImageDataW = 0;
        int ImageDataD = 0;

        /// <summary>
        /// ReadBeforeClose comes from gbpReadBeforeClose on connect. When it is false, dark frames
        /// are lengthened by the shutter times.
        /// </summary>
        bool ReadBeforeClose = false;

        /// <summary>
        /// The capability flags are filled in by OnCameraConnected from the camera's parameters.
        /// They gate the driver calls in StartExposure, in the cooler and guide code, and in the
        /// setup dialog controls.
        /// </summary>
        bool AbleToPreflash = false;
        bool AbleToHeating = false;
        int MaxHeatingValue = 100;
        bool AbleToCool = false;
        bool AbleToFan = false;
        bool AbleToGuide = false;
        bool AbleToGain = false;
        UInt32 CameraGainMax = 0;
        UInt32 CameraActGain = 0;

        /// <summary>
        /// Preflash and PreflashNumDelete are sent to the camera at each StartExposure when
        /// AbleToPreflash is set. The setup dialog clamps them to its own control ranges.
        /// </summary>
        double Preflash = 0;
        int PreflashNumDelete = 1;
        
        /// <summary>
        /// DownloadProgress is set to 0 when a read starts and to 100 when it ends;
        /// PercentCompleted returns it.
        /// </summary>
        short DownloadProgress = 0;

        /// <summary>
        /// A waiting flag marks a guide pulse on one axis that is held for up to one GTimer
        /// interval, in case a pulse on the other axis arrives to join it. The durations are signed
        /// milliseconds.
        /// </summary>
        bool RAWaiting = false;
        bool DecWaiting = false;
        int RADurationMs = 0;
        int DecDurationMs = 0;

        /// <summary>
        /// Constructor 
        /// </summary>
        public ETHCameraG1()
        {
           // Settings are loaded before the timers are built, so the stored cooler speed and other
           // values are in place before any timer tick can read them.
           LoadSettings();

           lock(CoolerLock)
            {
                CoolerTimer = new CameraTimer();
                CoolerTimer.OwningCamera = this;
                // The cooler timer ticks every 500 ms, but CoolerNextControlTime lets it change
                // the set point only once per TempRegPeriod.
                CoolerTimer.Interval = 500.0/*ms*/;
                CoolerTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnCoolerTimer);

                ExpTimer = new ExposureTimer();
                ExpTimer.OwningCamera = this;
                // The handlers are static, and each one reaches its camera through the timer's
                // OwningCamera field.
                ExpTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnExpTimer);
                ExpTimer.AutoReset = true;

                GTimer = new GuideTimer();
                GTimer.OwningCamera = this;
                // The 50 ms interval is the window in which a pulse on the second axis can be
                // combined with a waiting pulse on the first.
                GTimer.Interval = 50.0;
                GTimer.AutoReset = true;
                GTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnGuideTimer);
            }
        }

        #region Profile
        /// <summary>
        /// Load settings from profile
        /// </summary>
        public void LoadSettings()
        {
            // Each value is parsed separately. A missing entry comes back as the empty default,
            // which Parse rejects, so the catch supplies the default and one bad value does not
            // stop the rest from loading. Parse and SaveSettings' ToString both use the current
            // culture, so values round-trip on the same machine.
            using (Profile profile = new Profile())
            {
                profile.DeviceType = "Camera";

                try
                {
                    CameraId = UInt32.Parse(profile.GetValue(s_csDriverID, csCameraId, ""));
                }
                catch
                {
                    CameraId = 0;
                }

                try
                {
                    TemperatureStep = double.Parse(profile.GetValue(s_csDriverID, csCoolerSpeed, ""));
                }
                catch
                {
                    TemperatureStep = 5;
                }
                // A zero or negative speed would leave the local ramp unable to reach its target,
                // so such values fall back to 5 degrees per minute.
                if (TemperatureStep <= 0)
                    TemperatureStep = 5;

                try
                {
                    // The read mode index is loaded unchecked; OnCameraConnected clamps it once
                    // the camera's mode list is known.
                    ReadMode = int.Parse(profile.GetValue(s_csDriverID, csReadMode, ""));
                }
                catch
                {
                    ReadMode = 0;
                }

                try
                {
                    // Int32.MaxValue for heating and fan means "no stored value". Connecting and the
                    // setup dialog clamp it to the camera maximum.
                    Heating = int.Parse(profile.GetValue(s_csDriverID, csHeatingInt2, ""));
                }
                catch
                {
                    Heating = Int32.MaxValue;
                }

                try
                {
                    // Preflash is stored as a double and PreflashNumDelete as an integer count;
                    // both are passed to _SetPreflash at exposure start.
                    Preflash = double.Parse(profile.GetValue(s_csDriverID, csPreflash, ""));
                }
                catch
                {
                    Preflash = 0;
                }

                try
                {
                    PreflashNumDelete = int.Parse(profile.GetValue(s_csDriverID, csPreflashNumDelete, ""));
                }
                catch
                {
                    PreflashNumDelete = 1;
                }

                try
                {
                    // The stored gain is clamped to CameraGainMax on connect and in the setup
                    // dialog.
                    CameraActGain = UInt32.Parse(profile.GetValue(s_csDriverID, csGain, ""));
                }
                catch
                {
                    CameraActGain = 0;
                }

                try
                {
                    FanControl = int.Parse(profile.GetValue(s_csDriverID, csFanControl2, ""));
                }
                catch
                {
                    FanControl = Int32.MaxValue;
                }
            }
        }

        /// <summary>
        /// Save settings to profile
        /// </summary>
        public void SaveSettings()
        {
            // All eight settings are written on each save. Heating and FanControl can still hold
            // Int32.MaxValue if no camera has clamped them yet, which keeps the "no stored value"
            // meaning on the next load.
            using (Profile profile = new Profile())
            {
                profile.DeviceType = "Camera";

                profile.WriteValue(s_csDriverID, csCameraId, CameraId.ToString(), "");
                profile.WriteValue(s_csDriverID, csCoolerSpeed, TemperatureStep.ToString(), "");
                profile.WriteValue(s_csDriverID, csReadMode, ReadMode.ToString(), "");
                profile.WriteValue(s_csDriverID, csHeatingInt2, Heating.ToString(), "");
                profile.WriteValue(s_csDriverID, csPreflash, Preflash.ToString(), "");
                profile.WriteValue(s_csDriverID, csPreflashNumDelete, PreflashNumDelete.ToString(), "");
                profile.WriteValue(s_csDriverID, csGain, CameraActGain.ToString(), ""); 
                profile.WriteValue(s_csDriverID, csFanControl2, FanControl.ToString(), ""); 
            }
        }

        /// <summary>
        /// Register or unregister the driver with ASCOM
        /// </summary>
        /// <param name="bRegister">true to register, false to unregister</param>
        public static void RegUnregASCOM(bool bRegister)
        {
            // Register and unregister work under the Camera device type, keyed by s_csDriverID.
            // Register also stores the description that the Chooser shows.
            using (Profile profile = new Profile())
            {
                profile.DeviceType = "Camera";
                if (bRegister)
                    profile.Register(s_csDriverID, s_csDriverDescription);
                else
                    profile.Unregister(s_csDriverID);
            }
        }
        #endregion

        /// <summary>
        /// This function registers the driver with the ASCOM Chooser and
        /// is called automatically whenever this class is registered for COM Interop.
        /// </summary>
        /// <param name="t">Type of the class being registered, not used.</param>
        /// <remarks>
        /// This method typically runs in two distinct situations:
        /// <list type="numbered">
        /// <item><description>
        /// In Visual Studio, when the project is successfully built.
        /// For this to work correctly, the option <c>Register for COM Interop</c>
        /// must be enabled in the project settings.
        /// </description></item>
        /// <item><description>During setup, when the installer registers the assembly for COM Interop.</description></item>
        /// </list>
        /// This technique should mean that it is never necessary to manually register a driver with ASCOM.
        /// </remarks>
        [ComRegisterFunction]
        public static void RegisterASCOM(Type t)
        {
			RegUnregASCOM(true);
            // The filter wheel is registered together with the camera, so one COM registration
            // creates both ASCOM entries.
            ETHG1FilterWheel.RegUnregASCOM(true);
          
        }

        /// <summary>
        /// This function unregisters the driver from the ASCOM Chooser and
        /// is called automatically whenever this class is unregistered from COM Interop.
        /// </summary>
        /// <param name="t">Type of the class being registered, not used.</param>
        /// <remarks>
        /// This method typically runs in two distinct situations:
        /// <list type="numbered">
        /// <item><description>
        /// In Visual Studio, when the project is cleaned or prior to rebuilding.
        /// For this to work correctly, the option <c>Register for COM Interop</c>
        /// must be enabled in the project settings.
        /// </description></item>
        /// <item><description>During uninstall, when the installer unregisters the assembly from COM Interop.</description></item>
        /// </list>
        /// This technique should mean that it is never necessary to manually unregister a driver from ASCOM.
        /// </remarks>
        [ComUnregisterFunction]
        public static void UnregisterASCOM(Type t)
        {
			RegUnregASCOM(false);
            // The filter wheel entry is removed together with the camera entry.
            ETHG1FilterWheel.RegUnregASCOM(false);
        }

        /// <summary>
        /// Each of the four wrappers holds CameraDriverLock around a single Driver call and returns
        /// the driver's status byte. Callers read a non-zero status as success and zero as failure
        /// or unsupported, and use the out value only after checking that status.
        /// </summary>
        public byte GetBooleanParameter(UInt64 Handle, UInt32 Index, out byte Value)
        {
            byte ret;
            lock (CameraDriverLock)
            {
                ret = Driver._GetBooleanParameter(Handle, Index, out Value);
            }
            return ret;
        }

        public byte GetStringParameter(UInt64 Handle, UInt32 Index, Int32 String_HIGH, StringBuilder String)
        {
            byte ret;
            lock (CameraDriverLock)
            {
                ret = Driver._GetStringParameter(Handle, Index, String_HIGH, String);
            }
            return ret;
        }

        public byte GetIntegerParameter(UInt64 Handle, UInt32 Index, out UInt32 Value)
        {
            byte ret;
            lock (CameraDriverLock)
            {
                ret = Driver._GetIntegerParameter(Handle, Index, out Value);
            }
            return ret;
        }

        public byte GetValue(ulong Handle, uint Index, out float Value)
        {
            byte ret;
            lock (CameraDriverLock)
            {
                ret = Driver._GetValue(Handle, Index, out Value);
            }
            return ret;
        }
        #region Cooler Timer

        /// <summary>
        /// The event sender is the CameraTimer itself; the handler casts it and forwards to the
        /// camera stored in OwningCamera.
        /// </summary>
        private static void OnCoolerTimer(Object source, System.Timers.ElapsedEventArgs e)
        {
            CameraTimer SourceCameraTimer = ((CameraTimer)source);
            SourceCameraTimer.OwningCamera.OnCoolerTimerInternal(e);
        }

        private void OnCoolerTimerInternal(System.Timers.ElapsedEventArgs e)
        {
            // timer event when target cooler temperature is not reached yet
            lock (CoolerLock)
            {
                // The set point changes only while connected, and only after the previous step's
                // TempRegPeriod has elapsed.
                if (CameraConnected && DateTime.Compare(CoolerNextControlTime, e.SignalTime) < 0)
                {
                    // The set point rises toward a warmer target by one step. If it overshoots, it
                    // is clamped to the target and the timer stops. For example, going from −10 to
                    // 0 °C at 5 degrees per minute takes 12 steps of 0.833 °C, about 120 s.
                    if (ActSetTemperature < CameraWishTemperature)
                    {
                        ActSetTemperature += TemperatureStep / 60 * TempRegPeriod;
                        if (ActSetTemperature > CameraWishTemperature)
                        {
                            ActSetTemperature = CameraWishTemperature;
                            CoolerTimer.Stop();
                        }
                        // The set point is sent only when the camera has a cooler; without one the
                        // local ramp still advances but reaches no hardware.
                        if (AbleToCool)
                        {
                            lock (CameraDriverLock)
                            {
                                Driver._SetTemperature(CameraHandle, (float)ActSetTemperature);
                            }
                        }
                    }
                    else if (ActSetTemperature > CameraWishTemperature)
                    {
                        ActSetTemperature -= TemperatureStep / 60 * TempRegPeriod;
                        if (ActSetTemperature < CameraWishTemperature)
                        {
                            ActSetTemperature = CameraWishTemperature;
                            CoolerTimer.Stop();
                        }
                        if (AbleToCool)
                        {
                            lock (CameraDriverLock)
                            {
                                Driver._SetTemperature(CameraHandle, (float)ActSetTemperature);
                            }
                        }
                    }
                    // The next step is scheduled relative to the tick's SignalTime rather than the
                    // current clock time.
                    CoolerNextControlTime = e.SignalTime.AddSeconds(TempRegPeriod);
                }
            }
        }
        #endregion

        #region ICamera Members

        // Interface ICamera

        /// <summary>
        /// A description of the camera hardware
        /// </summary>
        public string Description
        {
            get 
            {
                string Desc;
                // One 256-character buffer is reused for both string reads. Each read passes 255
                // as the limit and overwrites the buffer, so the manufacturer text is copied out
                // before the second read.
                StringBuilder data = new StringBuilder(256);

                // The description joins gspManufacturer and gspCameraDescription, separated by a comma.
                // The second part is omitted when it is empty after trimming.
                if(!(CameraConnected && GetStringParameter(CameraHandle, Drivers.gspManufacturer, 255, data) > 0))
                {
                    // A failed manufacturer read raises NotConnectedException even when
                    // CameraConnected is true.
                    LastErrorString = "Camera not connect.";
                    throw new NotConnectedException();
                }

                Desc = data.ToString().Trim();

                if(!(CameraConnected && GetStringParameter(CameraHandle, Drivers.gspCameraDescription, 255, data) > 0))
                {
                    LastErrorString = "Camera not connect.";
                    throw new NotConnectedException();
                }
                string s = data.ToString().Trim();

                if(s.Length > 0)
                    Desc = Desc + ", " + s;
                return Desc;
            }
        }

        /// <summary>
        /// Returns the state of the camera for example: idle, waiting for exposure to complete, etc. Please see the CameraStates enum help for details.
        /// </summary>
        public CameraStates CameraState
        {
            // States are checked in this order: not connected gives cameraError; a start in
            // progress gives cameraExposing; then the driver is polled for completion; then
            // download and exposure states follow; and an idle camera gets a link check.
            get 
            {
                if (!CameraConnected)
                    return CameraStates.cameraError;
                else if(ExpStartInProgress)
                {
                    return CameraStates.cameraExposing;
                }
                else
                {
                    // The driver is polled only while an exposure is running and no download is
                    // under way. Completion clears ExpInProgress and sets DownloadNewImage, so the
                    // next ImageArray read fetches the frame.
                    if( !DownloadInProgress && ExpInProgress )
                    {
                        lock( CameraDriverLock )
                        {
                            byte complete = 0;
                            if((Driver._ImageReady(CameraHandle, out complete) > 0) && (complete!=0))
                            {
                                ExpInProgress = false;
                                DownloadNewImage = true;
                            }
                        }
                    }
                    
                    if(DownloadInProgress)
                    {
                        return CameraStates.cameraDownload;
                    }
                    else if(ShortExpInProgress)
                    {
                        return CameraStates.cameraDownload;
                    }
                    else if(ExpInProgress)
                    {
                        // The ImageReady result itself is discarded. The getter can clear
                        // ExpInProgress, though, so the state can switch from exposing to idle
                        // within this same call.
                        bool complete = ImageReady;
                        if(ExpInProgress)
                            return CameraStates.cameraExposing;
                        else
                            return CameraStates.cameraIdle;
                    }
                    else
                    {
                        byte OnLine;
                        // An idle camera is checked through gbpConnected. A lost link disconnects
                        // the driver here, so reading CameraState can change Connected.
                        if(GetBooleanParameter(CameraHandle, Drivers.gbpConnected, out OnLine)==0 || OnLine==0)
                        {
                            SetCameraConnect(false);
                            LastErrorString = "Connection to camera failed.";
                            return CameraStates.cameraError;
                        }
                        else return CameraStates.cameraIdle;
                    }
                }
            }
        }

        /// <summary>
        /// Set True to connect to the device hardware. Set False to disconnect from the device hardware.
        /// You can also read the property to check whether it is connected. This reports the current hardware state.
        /// </summary>
        /// <exception cref="ASCOM.NotConnectedException">If the device is not connected and fails to reconnect.</exception>
        /// <exception cref="ASCOM.DriverException">If the driver discovers an error in the connection process.
        /// The error message will contain additional information.</exception> 
        public bool Connected
        {
            get
            {
                // Reading Connected also checks the link. When the check fails, the getter
                // disconnects, records the error and returns false.
                if (CameraConnected)
                {
                    byte OnLine;
                    if(GetBooleanParameter(CameraHandle, Drivers.gbpConnected, out OnLine)==0 || OnLine==0)
                    {
                        SetCameraConnect(false);
                        LastErrorString = "Connection to camera failed.";
                    }
                }
                return CameraConnected;
            }
            set
            {
                SetCameraConnect(value);
            }
        }

        /// <summary>
        /// Connect to camera
        /// </summary>
        /// <param name="value">yes/no</param>
        public void SetCameraConnect(bool value)
        {
            // Only transitions do anything. Connecting while connected, or disconnecting while
            // disconnected, returns without touching the camera.
            if (!CameraConnected && value)
            {
                if (!ConnectToCamera())
                {
                    LastErrorString = "Camera not ready.";
                    // A failed connect throws DriverException and leaves CameraConnected false.
                    throw new DriverException("Camera not ready.");
                }
            }
            else if(CameraConnected && !value)
            {
                // The handle and Driver are cleared under the lock, so any call waiting on that
                // lock runs only after the disconnect has finished.
                lock( CameraDriverLock )
                {
                    CameraHandler.DisconnectCamera(CameraId, true, false);
                    CameraHandle = ulong.MaxValue;
                    Driver = null;
                }
                CameraConnected = false;
                // OnCameraDisconnected runs after the flag is cleared; it detaches from the shared
                // lock and stops the cooler timer.
                OnCameraDisconnected();
            }
        }

        /// <summary>
        /// Returns the width of the CCD chip in unbinned pixels.
        /// </summary>
        public int CameraXSize
        {
            get 
            {
                UInt32 Width;
                // The width comes from gipChipW in unbinned pixels. A failed read is reported as
                // not connected.
                if(CameraConnected && GetIntegerParameter(CameraHandle, Drivers.gipChipW, out Width)>0)
                {
                    return (int)Width;
                }
                else
                    throw new NotConnectedException();
            }
        }

        public int CameraYSize
        {
            get 
            {
                UInt32 Height;
                // The height comes from gipChipD in unbinned pixels; failures are handled as for
                // the width.
                if(CameraConnected && GetIntegerParameter(CameraHandle, Drivers.gipChipD, out Height)>0)
                {
                    return (int)Height;
                }
                else
                    throw new NotConnectedException();
            }
        }

        /// <summary>
        /// Returns how many electrons each ADU unit of the camera represents
        /// </summary>
        public double ElectronsPerADU
        {
            get 
            {
                float fELADU;
                if(!CameraConnected)
                {
                    LastErrorString = "Camera not connect.";
                    throw new NotConnectedException();
                }
                else
                {
                    // gvADCGain is returned directly as electrons per ADU. A failed read throws a
                    // plain Exception whose message is also kept in LastErrorString.
                    if(GetValue(CameraHandle, Drivers.gvADCGain, out fELADU)==0)
                    {
                        LastErrorString = "ElectronsPerADU is not available.";
                        throw new Exception(LastErrorString);
                    }
                    return fELADU;
                }
            }
        }

        /// <summary>
        /// Returns the full well capacity of a saturated pixel in electrons.
        /// </summary>
        public double FullWellCapacity
        {
            get 
            {
                // Full well capacity is not reported by this driver.
                throw new MethodNotImplementedException("FullWellCapacity");
            }
        }

        /// <summary>
        /// Returns true if there if a mechanical shutter on the camera.
        /// </summary>
        /// <returns>yes/no</returns>
        public bool HasShutter
        {
            get 
            {
                byte Value;
                // gbpShutter reports whether a mechanical shutter is fitted; a failed read throws
                // NotConnectedException.
                if (CameraConnected && GetBooleanParameter(CameraHandle, Drivers.gbpShutter, out Value) > 0)
                {
                    return Value != 0;
                }
                else
                    throw new NotConnectedException();
            }
        }

        /// <summary>
        /// Returns a description of the error that occured
        /// </summary>
        public string LastError
        {
            get
            {
                // With no recorded error, the getter throws rather than returning empty text.
                // StartExposure clears the error once its checks pass.
                if (LastErrorString == "")
                    throw new Exception("No error.");
                return LastErrorString;
            }
        }

        /// <summary>
        /// Returns the size of the maximum value that this camera returns in the ImageArray method.
        /// </summary>
        public int MaxADU
        {
            // The fixed 16-bit maximum matches the UInt16 samples held in ImageData.
            get { return 65535; }
        }

        /// <summary>
        /// Returns true if the camera can abort exposures; false if not.
        /// </summary>
        public bool CanAbortExposure
        {
            get { return true; }
        }

        /// <summary>
        /// Stops a running exposure without downloading the image, if an exposure is in progress.
        /// Does nothing otherwise.
        /// </summary>
        public void AbortExposure()
        {
            // Aborting with no exposure running is a no-op. The checks and the flag change happen
            // under ExpLock so they cannot interleave with the exposure timer handler or with
            // StopExposure.
            lock( ExpLock )
            {
                if(!ExpInProgress)
                {
                    return;
                }
                if(ShortExpInProgress)
                {
                    LastErrorString = "Unable to abort exposure. Image download is in progress.";
                    throw new Exception("Unable to abort exposure. Image download is in progress.");
                }
                // CMOS drivers are aborted through _AbortExposure with argument 0. StopExposure
                // passes 1 and then marks an image as ready, so 0 here goes with discarding the
                // frame.
                if( Driver is CDriverCMOS )
                {
                    lock( CameraDriverLock )
                    {
                        Driver._AbortExposure(CameraHandle, 0);
                    }
                }
                ExpInProgress = false;
            }
            // For other drivers the exposure timer is stopped and _EndExposure is called with a
            // final argument of 1, after ExpLock has been released. No image is read, and
            // DownloadNewImage is left unchanged.
            if(!(Driver is CDriverCMOS))
            {
                ExpTimer.Stop();
                lock( CameraDriverLock )
                {
                    Driver._EndExposure(CameraHandle, LastExpUseShutter, 1);
                }
            }
        }

        /// <summary>
        /// Returns true if the camera supports stopping exposures.
        /// </summary>
        public bool CanStopExposure
        {
            get { return true; }
        }

        /// <summary>
        /// Stops a running exposure and makes the partial image available, if an exposure is in progress.
        /// Does nothing if no exposure is running or the image is already being read out.
        /// </summary>
        public void StopExposure()
        {
            if(!CameraConnected)
            {
			    LastErrorString = "Camera not connected.";
                throw new NotConnectedException();
            }
            // Stopping is a no-op when nothing is exposing. Unlike AbortExposure, the
            // ShortExpInProgress case returns quietly instead of throwing.
            lock (ExpLock)
            {
                if (!ExpInProgress)
                {
                    return;
                }
                if (ShortExpInProgress)
                {
                    return;
                }
                // A CMOS exposure is ended through _AbortExposure with argument 1, and the frame
                // is left pending. The next ImageArray read downloads it.
                if ( Driver is CDriverCMOS )
                {
                    lock (CameraDriverLock)
                    {
                        Driver._AbortExposure(CameraHandle, 1);
                    }
                    DownloadNewImage = true;
                }
                else
                {
                    // For other drivers the exposure is ended with a final argument of 0 and the
                    // image is read at once, still under ExpLock, so ImageArray finds
                    // DownloadNewImage already cleared.
                    ExpTimer.Stop();
                    lock (CameraDriverLock)
                    {
                        Driver._EndExposure(CameraHandle, LastExpUseShutter, 0);
                    }
                    LoadImageFromaCamera();
                }
                ExpInProgress = false;
            }
        }

        /// <summary>
        /// Duration of last exposure
        /// </summary>
        public double LastExposureDuration
        {
            get 
            { 
                // The returned duration includes any shutter time StartExposure added for dark
                // frames, not just the requested value.
                if(ExpStartTime == "")
                    throw new Exception("Exposure not started.");
                return ExpDuration;
            }
        }

        /// <summary>
        /// Start time of last exposure
        /// </summary>
        public string LastExposureStartTime
        {
            get 
            { 
                if(ExpStartTime == "")
                    throw new InvalidOperationException("Exposure not started.");
                return ExpStartTime;
            }
        }

        /// <summary>
        /// Starts an exposure in the current mode.
        /// </summary>
        /// <param name="Duration">Duration of exposure in seconds.</param>
        /// <param name="Light">A boolean parameter indicating whether exposure is made in dark or with light.</param>
        public void StartExposure(double Duration, bool Light)
        {
		    // Zero duration passes this check, so zero-length frames reach the camera.
		    if(Duration < 0)
            {
				LastErrorString = "Invalid exposure duration.";
				throw new Exception("Invalid exposure duration.");
			}

            if (!CameraConnected)
            {
                LastErrorString = "Camera not connect.";
                throw new NotConnectedException();
            }

            byte OnLine;
            // gbpConnected is the link check throughout the driver. A failed read
            // or a zero value is taken as a lost connection, and the camera is disconnected.
            if (GetBooleanParameter(CameraHandle, Drivers.gbpConnected, out OnLine) == 0 || OnLine == 0)
            {
                SetCameraConnect(false);
                LastErrorString = "Connection to camera failed.";
                throw new Exception("Connection to camera failed.");
            }

            UInt32 width;
            UInt32 height;
            UInt32 BinMax;
            // The binning limits are read from the camera at each start, so a value accepted by
            // BinX or BinY while disconnected is checked again here.
            GetIntegerParameter(CameraHandle, Drivers.gipMaxBinningX, out BinMax);
			if (BinningX > BinMax) 
            {
				LastErrorString = "Invalid horizontal binning (XBin).";
				throw new Exception("Invalid horizontal binning (XBin).");
			}
            GetIntegerParameter(CameraHandle, Drivers.gipMaxBinningY, out BinMax);
			if (BinningY > BinMax) 
            {
				LastErrorString = "Invalid vertical binning (YBin).";
				throw new Exception("Invalid vertical binning (YBin).");
			}
            GetIntegerParameter(CameraHandle, Drivers.gipChipW, out width); 
            GetIntegerParameter(CameraHandle, Drivers.gipChipD, out height);
            // A subframe size of 0 is replaced with the full unbinned chip size. For example, NumX
            // 0 on a chip 3000 pixels wide becomes 3000.
            if(ImageW==0)
                ImageW=(int)width;
            if(ImageD==0)
                ImageD=(int)height;
            // Subframe values are in binned pixels and are scaled by the binning before being
            // compared with the unbinned chip. For example, with width 3000 and BinX 2, StartX 100
            // with NumX 1400 gives (100+1400)×2 = 3000, which is accepted; NumX 1401 is rejected.
            if (ImageX < 0 || ImageX * BinningX >= width)
            {
				LastErrorString = "Invalid subframe horizontal position (StartX).";
				throw new Exception("Invalid subframe horizontal position (StartX).");
			}
            if(ImageY < 0 || ImageY * BinningY >= height)
            {
				LastErrorString = "Invalid subframe vertiical position (StartY).";
				throw new Exception("Invalid subframe vertiical position (StartY).");
			}
			if((ImageX + ImageW) * BinningX > width)
            {
				LastErrorString = "Invalid subframe horizontal size (NumX).";
				throw new Exception("Invalid subframe horizontal size (NumX).");
			}
			if((ImageY + ImageD) * BinningY > height)
            {
				LastErrorString = "Invalid subframe vertical size (NumY).";
				throw new Exception("Invalid subframe vertical size (NumY).");
			}
			
			// The last error is cleared only after every check has passed, so a rejected start
			// leaves its own message in LastError.
			LastErrorString = "";

			// The validated subframe is copied into the ImageData fields, which
			// LoadImageFromaCamera and ImageArray use from this point on.
			ImageDataX = ImageX;
            ImageDataY = ImageY;
            ImageDataW = ImageW;
            ImageDataD = ImageD;
            // The Y offset is converted to the camera's row origin at the opposite edge. For
            // example, with height 2000, BinY 1, StartY 100 and NumY 500, the camera offset is
            // 2000 − 100 − 500 = 1400.
            ImageDataY = (int)(height / BinningY) - ImageDataY - ImageDataD;

			// The buffer is reallocated only when the sample count changes, so repeating the same
			// subframe reuses the existing array. A 500×400 subframe needs 200000 samples.
			UInt32 newsize = (uint)(ImageDataW * ImageDataD);
			if(ImageDataSize != newsize)
				ImageData = new UInt16[newsize];
			ImageDataSize = newsize;
			
			////////////////////
			// Start Exposure //
			////////////////////
			
			ExpDuration = Duration;
            ExpUseShutter = Light;
			
            lock( CameraDriverLock )
            {
                // Gain, filter, preflash, binning and read mode are all sent in one locked block
                // before the exposure starts, so no other driver call can slip between them.
                if (AbleToGain)
                {
                    Driver._SetGain(CameraHandle, CameraActGain);
                }
                
                if(Light)
                {
                    short Ifw;
                    // A filter position is applied only to light frames, and only when
                    // CameraHandler reports a filter wheel for this camera id.
                    if(CameraHandler.GetFilterWheel(CameraId, out Ifw))
                    {
                        Driver._SetFilter(CameraHandle, (UInt32) Ifw);
                    }
                }
                if(AbleToPreflash)
                {
                    Driver._SetPreflash(CameraHandle, Preflash, (UInt32) PreflashNumDelete);
                }
                Driver._SetBinning (CameraHandle, BinningX, BinningY);
                Driver._SetReadMode(CameraHandle, ReadMode);
            }

            // The start time is host UTC to whole seconds in invariant culture.
            // LoadImageFromaCamera can later replace it with the camera's GPS timestamp.
            ExpStartTime = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            // For dark frames on cameras that do not read before closing, the shutter open and
            // close times are added to the duration sent to the camera.
            if(!ExpUseShutter && !ReadBeforeClose)
                ExpDuration+=((ShutterCloseTime + ShutterOpenTime) / 1000);
            // Both flags are raised under ExpLock before the driver call, so CameraState reports
            // exposing while _StartExposure is still running.
            lock( ExpLock )
            {
                ExpStartInProgress = true;
                ExpInProgress = true;
            }
            lock (CameraDriverLock)
            {
                Driver._StartExposure(CameraHandle, ExpDuration, (Byte)(ExpUseShutter?1:0), ImageDataX, ImageDataY, ImageDataW, ImageDataD);
                // The start flag is cleared inside the driver lock once _StartExposure returns;
                // from then on, exposure state comes from ExpInProgress and driver polling.
                ExpStartInProgress = false;
            }
        }

        /// <summary>
        /// This static handler casts the sender to CleanTimer and forwards to its owning camera,
        /// following the same pattern as the other timers.
        /// </summary>
        private static void OnCleanTimer(Object source, System.Timers.ElapsedEventArgs e)
        {
            CleanTimer SourceCleanTimer = ((CleanTimer)source);
            SourceCleanTimer.OwningCamera.OnCleanTimerInternal(e);
        }

        private void OnCleanTimerInternal(System.Timers.ElapsedEventArgs e)
        {
            // The counter lets only one tick run at a time; a tick arriving while another is
            // active returns immediately.
            lock (ClrTimerLock)
		    {
                if (ClrTimerCounter > 0)
                {
				    return;
                }
			    ClrTimerCounter++;
            }
			
            // The locks are taken in the order ExpLock then CameraDriverLock, the same order
            // AbortExposure and StopExposure use.
            lock( ExpLock )
            {
                lock (CameraDriverLock)
                {
			        if (ExpInProgress)
			        {
                        lock (ClrTimerLock)
                        {
				            ClrTimerCounter--;
                        }
				        return;
                    }
                }
            }
            // Each path that got past the entry guard decrements the counter exactly once, so the
            // next tick can run.
            lock (ClrTimerLock)
            {
			    ClrTimerCounter--;
            }
        }

        #region ExpTimer

        /// <summary>
        /// This static handler casts the sender to ExposureTimer and forwards to the owning camera.
        /// </summary>
        private static void OnExpTimer(Object source, System.Timers.ElapsedEventArgs e)
        {
            ExposureTimer SourceExposureTimer = ((ExposureTimer)source);
            SourceExposureTimer.OwningCamera.OnExpTimerInternal(e);
        }

        private void OnExpTimerInternal(System.Timers.ElapsedEventArgs e)
        {
            // A tick after the exposure has already ended does nothing. Otherwise the timer is
            // stopped and the exposure marked finished, both under ExpLock.
            lock( ExpLock )
            {
                if(!ExpInProgress)
                    return;
            
                ExpTimer.Stop();
                ExpInProgress = false;
            }
        }
        #endregion

        /// <summary>
        /// Loads image from a camera
        /// </summary>
        private void LoadImageFromaCamera()
        {
            // The whole read runs under the driver lock. DownloadNewImage is cleared before
            // _ReadImage, so a later ImageArray read does not fetch the same frame twice.
            lock( CameraDriverLock )
            {
                DownloadInProgress = true;
			    DownloadProgress = 0;

                DownloadNewImage = false;
                // The byte count is twice the sample count because samples are 16-bit; a 500×400
                // frame needs 400000 bytes.
                Driver._ReadImage(CameraHandle, ImageDataSize * 2, ImageData);

                Byte HasGPS = 0;
                // The start time is replaced by the camera's own image timestamp only when gbpGPS
                // reads non-zero. Otherwise the host UTC time taken at start is kept.
                if (GetBooleanParameter(CameraHandle, Drivers.gbpGPS, out HasGPS)>0 && HasGPS != 0)
                {
                    int year, month, day, hour, minute;
                    Double second;
                    if (Driver._GetImageTimeStamp(CameraHandle, out year, out month, out day, out hour, out minute, out second) > 0)
                    {
                        // The GPS time keeps fractional seconds in invariant culture; for example,
                        // second 7.25 is written as "07.2500".
                        ExpStartTime = year.ToString("0000") + "-" + month.ToString("00") + "-" + day.ToString("00") + "T" +
                                        hour.ToString("00") + ":" + minute.ToString("00") + ":" + second.ToString("00.0000", CultureInfo.InvariantCulture);
                    }
                }    

                // The download flags are reset inside the lock, right after the read and the
                // timestamp lookup.
                DownloadInProgress = false;
                DownloadProgress=100;
            }
        }

        /// <summary>
        /// Returns a flag showing whether the image is ready to be downloaded from the camera.
        /// </summary>
        public bool ImageReady
        {
            get
            {
                // With no exposure running, the answer comes from local state. A pending new frame
                // gives true. ImageDataW of 0 means no exposure has ever been set up, which gives
                // false. Otherwise the previous frame is still in ImageData and can be returned
                // again.
                if (!ExpInProgress)
                {
                    if(DownloadNewImage)
                    {
                        return true;
                    }
                    else if(ImageDataW==0)
                    {
                        return false;
                    }
			        else
                    {
			            return true;
                    }
                }
                lock( CameraDriverLock )
                {
                    byte complete=0;
                    // While exposing, the driver is asked whether the frame is complete. On
                    // completion the exposure is closed and a download is queued for the next
                    // ImageArray read.
                    if((Driver._ImageReady(CameraHandle, out complete) > 0) && (complete!=0))
                    {
                        ExpInProgress = false;
                        DownloadNewImage = true;
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the last image as int[NumX, NumY], downloading a new one from the camera first.
        /// </summary>
        public object ImageArray
        {
            get
            {
                if (!ImageReady)
                    throw new InvalidOperationException("Image not ready.");
                // A frame is downloaded only when one is pending, so repeated reads of ImageArray
                // reuse the buffer without touching the camera.
                if (DownloadNewImage)
                    LoadImageFromaCamera();
                // The camera counts rows from the opposite edge, so the buffer's last row is the
                // image's first.
                int[,] Image = new int[ImageDataW, ImageDataD];
                for (int y = 0; y < ImageDataD; y++)
                    for (int x = 0; x < ImageDataW; x++)
                        Image[x, y] = ImageData[(ImageDataD - 1 - y) * ImageDataW + x];
                return Image;
            }
        }

        /// <summary>
        /// Returns the same image as ImageArray, as object[NumX, NumY].
        /// </summary>
        public object ImageArrayVariant
        {
            get
            {
                // The variant form goes through ImageArray, so it triggers the same download and
                // row reversal, then boxes each value into an object array.
                int[,] Image = (int[,])ImageArray;
                // A new object array is allocated on each call and stored in ImageDataVariant,
                // replacing the previous one.
                ImageDataVariant = new Object[Image.GetLength(0), Image.GetLength(1)];
                for (int y = 0; y < Image.GetLength(1); y++)
                    for (int x = 0; x < Image.GetLength(0); x++)
                        ImageDataVariant[x, y] = Image[x, y];
                return ImageDataVariant;
            }
        }

        /// <summary>
        /// Gets or sets the current horizontal binning factor.
        /// </summary>
        public short BinX
        {
            get 
            {
                return (short)BinningX;
            }
            set 
            {
                // Values below 1 are rejected in all cases. The maximum is checked only while
                // connected, and StartExposure checks it again before exposing.
                if (value < 1)
                    throw new System.Exception("Invalid BinX value");
                if(CameraConnected)
                {
                    UInt32 MaxBinning;
                    GetIntegerParameter(CameraHandle, Drivers.gipMaxBinningX, out MaxBinning);
                    if (value > ((int)MaxBinning))
                        throw new System.Exception("Invalid BinX value");
                }
                // The binning is only stored here; it reaches the camera through _SetBinning at
                // the next StartExposure.
                BinningX = (UInt32)(value);
		    }
        }

        /// <summary>
        /// Gets or sets the vertical binning factor.
        /// </summary>
        public short BinY
        {
            get 
            {
                return (short)BinningY;
            }
            set 
            {
                // Vertical binning follows the same rules as BinX, with the limit taken from
                // gipMaxBinningY.
                if (value < 1)
                    throw new System.Exception("Invalid BinY value");
                if(CameraConnected)
                {
                    UInt32 MaxBinning;
                    GetIntegerParameter(CameraHandle, Drivers.gipMaxBinningY, out MaxBinning);
                    if (value > ((int)MaxBinning))
                        throw new System.Exception("Invalid BinY value");
                }
                BinningY = (UInt32)(value);
            }
        }
        /// <summary>
        /// Returns true is the camera supports asymmetric binning
        /// </summary>
        public bool CanAsymmetricBin
        {
            // Asymmetric binning is reported as supported, since BinX and BinY are checked and
            // sent to the camera independently.
            get { return true; }
        }

        /// <summary>
        /// Returns the maximum allowed binning for the X camera axis.
        /// </summary>
        public short MaxBinX
        {
            get 
            {
                UInt32 MaxBinning;
                // The limit comes from the camera at each call. A failed read throws a plain
                // Exception rather than NotConnectedException.
                if(CameraConnected && GetIntegerParameter(CameraHandle, Drivers.gipMaxBinningX, out MaxBinning)>0)
                {
                    return (short)MaxBinning;
                }
                else
                    throw new System.Exception("Camera not connect.");
            }
        }

        /// <summary>
        /// Returns the maximum allowed binning for the Y camera axis.
        /// </summary>
        public short MaxBinY
        {
            get 
            {
                UInt32 MaxBinning;
                if(CameraConnected && GetIntegerParameter(CameraHandle, Drivers.gipMaxBinningY, out MaxBinning)>0)
                {
                    return (short)MaxBinning;
                }
                else
                    throw new System.Exception("Camera not connect.");
            }
        }
        
        /// <summary>
        /// Sets or Gets the sub frame width if supported.
        /// </summary>
        public int NumX
        {
            get 
            {
                return ImageW;
            }
            set 
            {
                // NumX is stored without checks, in binned pixels. StartExposure validates it, and
                // treats 0 as the full chip width.
                ImageW = value;
            }
        }

        /// <summary>
        /// Sets or Gets the sub frame height if supported.
        /// </summary>
        public int NumY
        {
            get 
            {
                return ImageD;
            }
            set
            {
                // NumY is stored unchecked in the same way; 0 becomes the full chip height at
                // StartExposure.
                ImageD = value;
            }
        }

        /// <summary>
        /// Returns the width of the CCD chip pixels in microns.
        /// </summary>
        public double PixelSizeX
        {
            get
            {
                UInt32 W;
                if(CameraConnected && GetIntegerParameter(CameraHandle, Drivers.gipPixelW, out W)>0)
                {
                    // The camera reports pixel width in thousandths of a micron; for example, 3760
                    // becomes 3.76 µm.
                    return (double)W / 1000;
                }
                else
                    throw new System.Exception("Camera not connect.");
            }
        }

        /// <summary>
        /// Returns the height of the CCD chip pixels in microns.
        /// </summary>
        public double PixelSizeY
        {
            get
            {
                UInt32 H;
                if(CameraConnected && GetIntegerParameter(CameraHandle, Drivers.gipPixelD, out H)>0)
                {
                    // Pixel height uses the same units; for example, 5400 becomes 5.4 µm.
                    return (double)H / 1000;
                }
                else
                    throw new System.Exception("Camera not connect.");
            }
        }

        /// <summary>
        /// Sets or Gets the subframe offset of the X axis (the left position) in pixels.
        /// </summary>
        public int StartX
        {
            get 
            {
                return ImageX;
            }
            set
            {
                // StartX is stored unchecked in binned pixels and validated at StartExposure.
                ImageX = value;
            }
        }

        /// <summary>
        /// Sets or Gets the subframe offset of the Y axis (the top position) in pixels.
        /// </summary>
        public int StartY
        {
            get 
            {
                return ImageY;
            }
            set
            {
                // StartY counts from the top of the image as returned. StartExposure converts it
                // to the camera's opposite-edge row origin.
                ImageY = value;
            }
        }

        /// <summary>
        /// Returns the current CCD temperature in degrees Celsius.
        /// </summary>
        public double CCDTemperature
        {
            get
            {
                float Temperature;
                // The sensor temperature is read live from gvChipTemperature; any failure is
                // reported as not connected.
                if(CameraConnected && GetValue(CameraHandle, Drivers.gvChipTemperature, out Temperature)>0)
                {
                    return Temperature;
                }
                else
                    throw new System.Exception("Camera not connect.");
            }
        }

        /// <summary>
        /// Returns true if the camera cooler power level can be read.
        /// </summary>
        public bool CanGetCoolerPower
        {
            get
            {
                // This flag is the cooler capability read at connect time, not a fresh camera
                // query.
                return AbleToCool;
            }
        }

        /// <summary>
        /// Returns the CCD cooler power level as a percentage. 0.0 = cooler off.
        /// </summary>
        public double CoolerPower
        {
            get 
            {
                if(AbleToCool)
                {
                    float CoolerPower;
                    if(CameraConnected && GetValue(CameraHandle, Drivers.gvPowerUtilization, out CoolerPower)>0)
                    {
                        // gvPowerUtilization is a fraction scaled to a percentage; for example,
                        // 0.42 becomes 42.
                        return (double)CoolerPower * 100;
                    }
                    else
                    {
                            throw new System.Exception("Camera not connect.");
                    }
                }
                else
                    throw new System.Exception("The method or operation is not implemented.");
            }
        }
        
        /// <summary>
        /// Returns true if the camera can regulate the CCD temperature.
        /// </summary>
        public bool CanSetCCDTemperature
        {
            get
            {
                byte RegulationEnabled;
                // This reads gbpCooler live, the same parameter that set AbleToCool at connect
                // time.
                if(CameraConnected && GetBooleanParameter(CameraHandle, Drivers.gbpCooler, out RegulationEnabled)>0)
                {
                    return RegulationEnabled != 0;
                }
                else
                    throw new System.Exception("Camera not connect.");
            }
        }

        /// <summary>
        /// Sets or Gets the target camera cooling temperature in degrees Celsius
        /// </summary>
        public double SetCCDTemperature
        {
            get 
            {
                return CameraWishTemperature;
            }
            set
            {
                // Without a cooler the target is stored but not range-checked and not sent to the
                // camera.
                if(!AbleToCool)
                {
                    CameraWishTemperature = value;
                }
                else
                {
                    // Targets outside −200 to 80 °C are rejected before anything is stored.
                    if(value < -200 || value > 80)
                        throw new System.Exception("Invalid value.");

                    CameraWishTemperature = value;
                    lock( CameraDriverLock )
                    {
                        // The ramp rate is sent before the target, so the camera approaches the
                        // new value at TemperatureStep degrees per minute.
                        Driver._SetTemperatureRamp(CameraHandle, (float)TemperatureStep);
                        Driver._SetTemperature(CameraHandle, (float)CameraWishTemperature);
                    }
                    // Setting a target turns the cooler on if it is off. The CoolerOn setter then
                    // sends the same ramp and target again.
                    if(!CoolerIsOn)
                        CoolerOn = true;
                }
            }
        }

        /// <summary>
        /// Returns the current heat sink temperature (called "ambient temperature" by some manufacturers) in degrees Celsius.
        /// </summary>
        public double HeatSinkTemperature
        {
            get
            {
                float Temperature;
		        if(!CameraConnected)
                {
			        LastErrorString = "Camera not connect.";
			        throw new System.Exception(LastErrorString);
		        }
                else if(GetValue(CameraHandle, Drivers.gvHotTemperature, out Temperature)==0)
                {
                    LastErrorString = "HeatSinkTemperature is not available.";
                    throw new System.Exception(LastErrorString);
                }
                return Temperature;
            }
        }

        /// <summary>
        /// Returns the current state of the camera cooler, True if on, False if off.
        /// </summary>
        public bool CoolerOn
        {
            get 
            {
                return CoolerIsOn;
            }
            set
            {
                // Without a cooler the assignment is ignored, so CoolerOn stays false.
                if(!AbleToCool)
                {
                }
                else
                {
                    CoolerIsOn = value;
                    float Temperature;
                    // Switching off sets the target to gvCameraTemperature, or 20 °C if it
                    // cannot be read. The camera then ramps toward that value instead of stopping
                    // abruptly.
                    if(!value)
                    {
                        Temperature = 0;
                        
                        if(GetValue(CameraHandle, Drivers.gvCameraTemperature, out Temperature)>0)
                            CameraWishTemperature = Temperature;
                        else
                            CameraWishTemperature = 20;
                    }
                    // Both switching on and switching off send the ramp and the target. Switching
                    // on reuses the last CameraWishTemperature as the target.
                    lock( CameraDriverLock )
                    {
                            Driver._SetTemperatureRamp(CameraHandle, (float)TemperatureStep);
                            Driver._SetTemperature(CameraHandle, (float)CameraWishTemperature);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if the camera can pulse guide.
        /// </summary>
        public bool CanPulseGuide
        {
            get 
            {
                return AbleToGuide;
            }
        }

        /// <summary>
        /// Returns a flag indicating whether the camera is currently in a PulseGuide operation.
        /// </summary>
        public bool IsPulseGuiding
	    {
            get 
            {
                // Without guiding support the answer is false and the driver is not queried.
                if(!AbleToGuide)
                    return false;

                lock( CameraDriverLock )
                {
                    // A pulse still waiting to be paired counts as guiding, even though the camera
                    // has not been told to move yet.
                    if(RAWaiting || DecWaiting)
                    {
                        return true;
                    }

                    byte InMotion;
                    // Otherwise the camera's own move status decides; a failed query reports not
                    // guiding.
                    if(Driver._MoveInProgress(CameraHandle, out InMotion)>0)
                    {
                        return InMotion!=0;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Pulse-guide the telescope.
        /// </summary>
        public void PulseGuide(GuideDirections Direction, int Duration)
        {
            if (!AbleToGuide)
                throw new System.Exception("Not available.");

            lock( CameraDriverLock )
            {
                // North and East durations are positive; South and West are negated. If a pulse on
                // the other axis is waiting, both go out in one _MoveTelescope call; otherwise
                // this pulse waits for GTimer. For example, East 200 ms followed by North 150 ms
                // within the window sends (200, 150).
                if(Direction == GuideDirections.guideNorth || Direction == GuideDirections.guideSouth)
                {
                    if(RAWaiting)
                    {
                        GTimer.Stop();
                        // The waiting RA duration is combined with this Dec pulse, and the RA slot
                        // is cleared so the guide timer has nothing left to send.
                        Driver._MoveTelescope(CameraHandle, (short)RADurationMs, (short)(Direction == GuideDirections.guideNorth ? Duration : -Duration));
                        RAWaiting = false;
                        RADurationMs = 0;
                    }
                    else
                    {
                        // This Dec pulse waits. If another Dec pulse arrives before a pulse on the
                        // RA axis, it replaces the waiting duration.
                        DecWaiting = true;
                        if(Direction == GuideDirections.guideNorth)
                            DecDurationMs = Duration;
                        else
                            DecDurationMs = -1 * Duration;
                        GTimer.Start();
                    }
                }
                else
                {
                    if(DecWaiting)
                    {
                        GTimer.Stop();
                        // The waiting Dec duration is combined with this RA pulse, and the Dec
                        // slot is cleared.
                        Driver._MoveTelescope(CameraHandle, (short)(Direction == GuideDirections.guideEast ? Duration : -Duration), (short)DecDurationMs);
                        DecWaiting = false;
                        DecDurationMs = 0;
                    }
                    else
                    {
                        // This RA pulse waits, with the same rules as the Dec branch.
                        RAWaiting = true;
                        if(Direction == GuideDirections.guideEast)
                            RADurationMs = Duration;
                        else
                            RADurationMs = -1 * Duration;
                        GTimer.Start();
                    }
                }
            }
        }

        #region GuideTimer

        /// <summary>
        /// This static handler casts the sender to GuideTimer and forwards to the owning camera.
        /// </summary>
        private static void OnGuideTimer(Object source, System.Timers.ElapsedEventArgs e)
        {
            GuideTimer SourceGuideTimer = ((GuideTimer)source);
            SourceGuideTimer.OwningCamera.OnGuideTimerInternal(e);
        }

        private void OnGuideTimerInternal(System.Timers.ElapsedEventArgs e)
        {
		    lock( CameraDriverLock )
            {
			    // When the window closes, whatever is waiting is sent alone, with 0 on the other
			    // axis. The timer keeps auto-resetting, and later ticks find nothing waiting and
			    // do nothing.
			    if(RAWaiting || DecWaiting)
                {
				    RAWaiting = false;
				    DecWaiting = false;
    				
                    Driver._MoveTelescope(CameraHandle, (short)RADurationMs, (short)DecDurationMs);
				    RADurationMs = 0;
				    DecDurationMs = 0;
			    }
            }
        }
        #endregion

        /// <summary>
        /// Displays the Setup Dialog form.
        /// </summary>
        public void SetupDialog()
        {
            DoSetupDialog();
        }

        /// <summary>
        /// The dialog holds this delegate so it can call back into the driver and probe a newly
        /// entered camera id.
        /// </summary>
        public delegate void UpdateReadModesDelegate(SetupDialogForm F);
        public void UpdateReadModes(SetupDialogForm F)
        {
            // Camera id text that is empty or unparsable leaves the previous id in place.
            uint OldCameraId = CameraId;
            try
            {
                if (F.CameraIdText != "")
                    CameraId = UInt32.Parse(F.CameraIdText);
            }
            catch
            {
                CameraId=OldCameraId;
            }

            try
            {
                // Any existing connection is dropped first, so the probe uses the id just entered.
                // As a result, a camera the client had connected ends up disconnected after the
                // probe.
                if(CameraConnected)
                    SetCameraConnect(false);
                SetCameraConnect(true);

                // The camera is connected only long enough to read its capabilities and read
                // modes; it is disconnected before the dialog controls are updated.
                if (CameraConnected)
                {
                    SetCameraConnect(false);
                    SetReadModesToDialog(F);

                    F.numericUpDownPreflash.Enabled = AbleToPreflash;
                    F.numericUpDownPreflashNumDelete.Enabled = AbleToPreflash;
                    F.trackBarHeating.Enabled = AbleToHeating;
                    
                    F.trackBarHeating.Minimum = 0;
                    F.trackBarHeating.Maximum = MaxHeatingValue;
                    // The tick spacing is a quarter of the heating range; for example, a maximum
                    // of 100 gives ticks every 25.
                    F.trackBarHeating.TickFrequency = MaxHeatingValue / 4;
                    F.labelHeating2.Text = MaxHeatingValue.ToString();
                    // This clamps Int32.MaxValue, or any stored value above the camera's limit, so
                    // the track bar accepts it.
                    if (Heating > MaxHeatingValue)
                        Heating = MaxHeatingValue;
                    F.trackBarHeating.Value = Heating;
                    F.Heating = Heating;

                    F.numericUpDownCoolerSpeed.Enabled = AbleToCool;
                    F.numericUpDownGain.Enabled = AbleToGain;
                    F.numericUpDownGain.Maximum = CameraGainMax;
                    F.numericUpDownFan.Enabled = AbleToFan;
                }
                else
                {
                    SetCameraConnect(false);
                }
            }
            catch
            {
                // Any failure during the probe leaves the driver disconnected, and the dialog
                // controls keep their earlier state.
                SetCameraConnect(false);
            }
        }

        public void SetReadModesToDialog(SetupDialogForm F)
        {
            F.comboReadMode.Items.Clear();
		    // With no enumerated modes the combo box is disabled and empty. Otherwise ReadMode
		    // selects the entry, and it relies on OnCameraConnected having clamped it below
		    // ReadModesCount.
		    if(ReadModesCount>0)
            {
			    F.comboReadMode.Enabled = true;
                for (int i = 0; i < ReadModesCount; i++)
				    F.comboReadMode.Items.Add(ReadModes[i]);
			    F.comboReadMode.SelectedIndex = ReadMode;
            }
		    else
                F.comboReadMode.Enabled = false;
        }

        public void DoSetupDialog()
        {
            UpdateReadModesDelegate UpdateReadModesD = new UpdateReadModesDelegate(UpdateReadModes);
            SetupDialogForm F = new SetupDialogForm();
            F.UpdateReadModes = UpdateReadModesD;
            F.Text = s_csDriverDescription + " Setup";
            // The camera id and browse controls are locked while connected, since changing the id
            // would not affect the camera in use.
            F.textBoxCameraID.Enabled =  !CameraConnected;

            F.buttonCameraBrowse.Enabled = !CameraConnected;

            if (CameraId != 0)
            {
                F.textBoxCameraID.Text = CameraId.ToString();
                if (!CameraConnected)
                {
                    // When disconnected, a short connect learns the capability flags for the
                    // stored id. A failure is swallowed, and the controls keep their designer
                    // defaults.
                    try { SetCameraConnect(true); }
                    catch { }
                    if(CameraConnected)
                    {
                        SetCameraConnect(false);
                        F.numericUpDownPreflash.Enabled = AbleToPreflash;
                        F.numericUpDownPreflashNumDelete.Enabled = AbleToPreflash;
                        F.trackBarHeating.Enabled = AbleToHeating;
                        F.numericUpDownCoolerSpeed.Enabled = AbleToCool;
                        F.numericUpDownGain.Enabled = AbleToGain;
                        F.numericUpDownFan.Enabled = AbleToFan;
                    }
                }
                else
                {
                    F.numericUpDownPreflash.Enabled = AbleToPreflash;
                    F.numericUpDownPreflashNumDelete.Enabled = AbleToPreflash;
                    F.trackBarHeating.Enabled = AbleToHeating;
                    F.numericUpDownCoolerSpeed.Enabled = AbleToCool;
                    F.numericUpDownGain.Enabled = AbleToGain;
                    F.numericUpDownFan.Enabled = AbleToFan;
                }
            }
            else
            {
                F.textBoxCameraID.Text = "";
            }

            // Each stored value is clamped to its control's Minimum and Maximum before being
            // assigned, because NumericUpDown.Value throws ArgumentOutOfRangeException outside
            // that range.
            if (AbleToCool)
            {
                if ((Decimal)TemperatureStep < F.numericUpDownCoolerSpeed.Minimum)
                    TemperatureStep = (double)F.numericUpDownCoolerSpeed.Minimum;
                if ((Decimal)TemperatureStep > F.numericUpDownCoolerSpeed.Maximum)
                    TemperatureStep = (double)F.numericUpDownCoolerSpeed.Maximum;
                
                F.numericUpDownCoolerSpeed.Value = (Decimal)TemperatureStep;
            }
            if (AbleToGain)
            {
                // The gain is clamped to the camera maximum, and the control's Maximum is set
                // before Value so the assignment stays in range.
                if (CameraActGain > CameraGainMax)
                    CameraActGain = CameraGainMax;
                F.numericUpDownGain.Maximum = CameraGainMax;
                F.numericUpDownGain.Value = (decimal) CameraActGain;
            }
            if (AbleToHeating)
            {
                F.trackBarHeating.Minimum = 0;
                F.trackBarHeating.Maximum = MaxHeatingValue;
                F.trackBarHeating.TickFrequency = MaxHeatingValue / 4;
                F.labelHeating2.Text = MaxHeatingValue.ToString();
                if (Heating > MaxHeatingValue)
                    Heating = MaxHeatingValue;
                F.trackBarHeating.Value = Heating;
                F.Heating = Heating;
            }
            if (AbleToPreflash)
            {
                if ((Decimal)Preflash < F.numericUpDownPreflash.Minimum)
                    Preflash = (int)F.numericUpDownPreflash.Minimum;
                if ((Decimal)Preflash > F.numericUpDownPreflash.Maximum)
                    Preflash = (int)F.numericUpDownPreflash.Maximum;
                F.numericUpDownPreflash.Value = (Decimal)Preflash;

                if ((Decimal)PreflashNumDelete < F.numericUpDownPreflashNumDelete.Minimum)
                    PreflashNumDelete = (int)F.numericUpDownPreflashNumDelete.Minimum;
                if ((Decimal)PreflashNumDelete > F.numericUpDownPreflashNumDelete.Maximum)
                    PreflashNumDelete = (int)F.numericUpDownPreflashNumDelete.Maximum;
                F.numericUpDownPreflashNumDelete.Value = (Decimal)PreflashNumDelete;
            }
            else
            {
                F.numericUpDownPreflash.Enabled = false;
                F.numericUpDownPreflashNumDelete.Enabled = false;
            }
            if (AbleToFan)
            {
                F.numericUpDownFan.Minimum = 0;
                F.numericUpDownFan.Maximum = FanControlMax;
                // A FanControl of Int32.MaxValue, meaning no stored value, is clamped to the
                // camera maximum here.
                if (FanControl > FanControlMax)
                    FanControl = FanControlMax;
                F.numericUpDownFan.Value = FanControl;
            }

            SetReadModesToDialog(F);
            
            F.ShowDialog();

            // Settings change only when the dialog returns true; closing it any other way leaves
            // every field as it was.
            if (F.DialogResult)
            {
			    if(F.comboReadMode.Enabled)
                    ReadMode = F.ReadMode;
                if(AbleToPreflash)
                {
                    Preflash = (double)F.Preflash;
                    PreflashNumDelete = F.PreflashNumDelete;
                }
                if (AbleToHeating)
                {
                    // Heating, fan and gain take effect on a connected camera at once. Cooler
                    // speed is only stored and is used by later cooler commands.
                    Heating = F.Heating;
                    if (CameraConnected)
                    {
                        lock (CameraDriverLock)
                        {
                            Driver._SetWindowHeating(CameraHandle, (byte) Heating);
                        }
                    }
                }
                if (AbleToCool)
                {
                    TemperatureStep = (double)F.CoolerSpeed;
                }
                if (AbleToFan)
                {
                    FanControl = F.Fan;
                    if (CameraConnected)
                    {
                        lock (CameraDriverLock)
                        {
                            Driver._SetFan(CameraHandle, (byte)FanControl);
                        }
                    }
                }
                if (AbleToGain)
                {
                    CameraActGain = F.Gain;
                    if (CameraConnected)
                    {
                        lock (CameraDriverLock)
                        {
                            Driver._SetGain(CameraHandle, CameraActGain);
                        }
                    }
                }

                // The camera id is parsed again from the dialog text; empty or invalid text keeps
                // the current id.
                UInt32 OldCameraId = CameraId;
                try
                {
                    if (F.CameraIdText != "")
                        CameraId = UInt32.Parse(F.CameraIdText);
                    else
                        CameraId = OldCameraId;
                }
                catch
                {
                    CameraId=OldCameraId;
                }

                // Saving happens only on the accept path, after every field has been updated.
                SaveSettings();
            }
            F.Dispose();
        }
        #endregion

        #region Connection and device commands
        private bool ConnectToCamera()
        {
            // A leftover handle is released before a new connection is made.
            if(CameraHandle != ulong.MaxValue)
            {
                lock( CameraDriverLock )
                {
                    CameraHandler.DisconnectCamera(CameraId, true, false);
                    CameraHandle = ulong.MaxValue;
                }
            }

            lock( CameraDriverLock )
            {
                // An id of 0 is replaced by the first camera CameraHandler reports. The
                // replacement is kept in CameraId, so later saves store it.
                if(CameraId == 0)
                {
                    CameraId = CameraHandler.GetFirstCamera(true, false);
                }

                // On success the handle and driver both come from CameraHandler for this id. If
                // ConnectCamera fails, the handle stays at ulong.MaxValue.
                if(CameraHandler.ConnectCamera(CameraId, true, false))
                {
                    CameraHandle = CameraHandler.GetCameraHandle(CameraId);
                    Driver = CameraHandler.GetCameraDriver(CameraId);
                    byte Value;
                    // gbpReadPowerUtilization decides whether power utilisation is read at all.
                    ReadPowerUtilization = GetBooleanParameter(CameraHandle, Drivers.gbpReadPowerUtilization, out Value) > 0 && Value != 0;
                }
            }
            // OnCameraConnected runs while CameraConnected is still false, so its calls go
            // straight to the wrappers instead of through the public properties.
            if(CameraHandle != ulong.MaxValue)
            {
                OnCameraConnected();
            }

            CameraConnected = (CameraHandle != ulong.MaxValue);
            return CameraConnected;
        }

        private void OnCameraConnected()
        {
            int ResidentIndex;
            // The lock is swapped for the one in CameraHandler's entry for this id before any
            // further driver call, so all later calls share that entry's serialisation.
            CameraDriverLock = CameraHandler.FindId(CameraId, out ResidentIndex).CameraDriverLock;

            lock (CameraDriverLock)
            {
                ShutterOpenTime = 0;
                ShutterCloseTime = 0;

                UInt32 width;
                UInt32 height;
                GetIntegerParameter(CameraHandle, Drivers.gipChipW, out width);
                GetIntegerParameter(CameraHandle, Drivers.gipChipD, out height);
                // Subframe sizes still at 0 become the full chip size here, so NumX and NumY
                // report real values after connecting.
                if (ImageW == 0)
                    ImageW = (int)width;
                if (ImageD == 0)
                    ImageD = (int)height;
            }

            // The capability flags are reset before they are read again, so a camera without a
            // feature does not inherit the previous camera's flag.
            AbleToPreflash = false;
            AbleToHeating = false;

            AbleToCool = false;

            lock( CameraDriverLock )
            {
                byte Value=0;
                UInt32 ValueI=0;
                ReadBeforeClose = GetBooleanParameter(CameraHandle, Drivers.gbpReadBeforeClose, out Value)>0 && Value != 0;
                // Window heating counts as supported only when gipMaxWindowHeating reads non-zero,
                // and that value becomes the heating maximum.
                AbleToHeating = GetIntegerParameter(CameraHandle, Drivers.gipMaxWindowHeating, out ValueI)>0 && ValueI != 0;
                if(AbleToHeating)
                    MaxHeatingValue = (int)ValueI;
                AbleToPreflash = GetBooleanParameter(CameraHandle, Drivers.gbpPreflash, out Value)>0 && Value != 0;

                AbleToCool = GetBooleanParameter(CameraHandle, Drivers.gbpCooler, out Value)>0 && Value != 0;
                AbleToFan = GetBooleanParameter(CameraHandle, Drivers.gbpFan, out Value)>0 && Value != 0;
                AbleToGuide = GetBooleanParameter(CameraHandle, Drivers.gbpGuide, out Value)>0 && Value != 0;
                AbleToGain = GetBooleanParameter(CameraHandle, Drivers.gbpGain, out Value)>0 && Value != 0;
                if (AbleToFan)
                {
                    // A zero or unreadable fan maximum leaves FanControlMax at its previous value.
                    if (GetIntegerParameter(CameraHandle, Drivers.gipMaxFan, out ValueI) > 0 && ValueI != 0)
                    {
                        FanControlMax = (int)ValueI;
                    }
                }
                if (AbleToGain)
                {
                    if (GetIntegerParameter(CameraHandle, Drivers.gipMaxGain, out ValueI) > 0 && ValueI != 0)
                    {
                        CameraGainMax = ValueI;
                        // The stored gain is clamped only when the camera reports a non-zero
                        // maximum gain.
                        if (CameraActGain > CameraGainMax)
                            CameraActGain = CameraGainMax;
                    }
                }
            }
            StringBuilder data = new StringBuilder(256);
            ReadModesCount = 0;
            ReadModes.Clear();
            lock (CameraDriverLock)
            {
                // Read modes are enumerated from index 0 until the driver returns 0, and their
                // names are collected into ReadModes in index order.
                while (Driver._EnumerateReadModes(CameraHandle, ReadModesCount, 255, data)>0)
                {
                    ReadModes.Add(data.ToString());
                    ReadModesCount++;
                }
            }

            // With no modes, ReadMode becomes 0; a stored index past the end is clamped. For
            // example, a stored 3 with two modes becomes 1.
            if( ReadModesCount == 0)
                ReadMode = 0;
            else if(ReadMode >= ReadModesCount)
                ReadMode = ReadModesCount - 1;

            if(AbleToCool)
            {
                float Temperature = 0;
                // On reconnect, a cooler that was on gets its ramp and target sent again, unless
                // the chip already reads exactly the target.
                if(CoolerIsOn && GetValue(CameraHandle, Drivers.gvChipTemperature, out Temperature)>0 && CameraWishTemperature != Temperature)
                {
                    lock( CameraDriverLock )
                    {
                        Driver._SetTemperatureRamp(CameraHandle, (float)TemperatureStep);
                        Driver._SetTemperature(CameraHandle, (float)CameraWishTemperature);
                    }
                }
            }
            if( AbleToHeating )
            {
                // Heating is clamped to the camera maximum, which turns the Int32.MaxValue default
                // into full heating, and is then narrowed to a byte for the driver.
                if (Heating > MaxHeatingValue)
                    Heating = MaxHeatingValue;
                lock( CameraDriverLock )
                {
                    Driver._SetWindowHeating(CameraHandle, (byte) Heating);
                }
            }
            if(AbleToFan)
            {
                if (FanControl > FanControlMax)
                    FanControl = FanControlMax;
                lock (CameraDriverLock)
                {
                    // Fan failures are swallowed, so a fan error does not stop the connection from
                    // completing.
                    try
                    {
                        Driver._SetFan(CameraHandle, (byte)FanControl);
                    }
                    catch { }
                }
            }
        }

        private void OnCameraDisconnected()
        {
            // A fresh private lock detaches this instance from the shared per-camera lock.
            // Stopping the cooler timer ends any local ramp.
            CameraDriverLock = new object();
            CoolerTimer.Stop();
        }

        public string Action(string actionName, string actionParameters)
        {
            // "LineTime" is the only action handled. It returns gipLineTime as text.
            if(actionName == "LineTime")
            {
                UInt32 Time;
                // The line time is returned as decimal text. A failed read is reported as not
                // connected; other action names get MethodNotImplementedException.
                if(CameraConnected && GetIntegerParameter(CameraHandle, Drivers.gipLineTime, out Time)>0)
                {
                    return Time.ToString();
                }
                else
                    throw new NotConnectedException();
            }
            else
                throw new MethodNotImplementedException("Action");
        }



        public void CommandBlind(string command, bool raw)
        {
            // Raw command pass-through is not supported; all three Command methods throw.
            throw new MethodNotImplementedException("CommandBlind");
        }

        public bool CommandBool(string command, bool raw)
        {
            throw new MethodNotImplementedException("CommandBool");
        }

        public string CommandString(string command, bool raw)
        {
            throw new MethodNotImplementedException("CommandString");
        }

        public void Dispose()
        {
            // Disposing disconnects the camera, which also releases the shared lock and stops the
            // cooler timer.
            SetCameraConnect(false);
        }

       #endregion

        #region ICommonProperties Members

        public string DriverInfo
        {
            get 
            {
                // The description is followed by fixed text lines separated by newlines.
                return s_csDriverDescription + "\nCopyright © Northstar Optics\nhttp://www.northstar-optics.example\ninfo@northstar-optics.example";
            }
        }

        public string DriverVersion
        {
            get 
            {
                Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return String.Format(CultureInfo.InvariantCulture, "{0}.{1}", v.Major, v.Minor);
            }
        }

        public short InterfaceVersion
        {
            // Version 2 matches the ICameraV2 interface this class implements.
            get { return 2; }
        }

        public string Name
        {
            get { return s_csDriverDescription; }
        }

        public ArrayList SupportedActions
        {
            get 
            {
                // A new empty list is returned on each call.
                ArrayList SupportedActionsArray = new ArrayList();
                return SupportedActionsArray;
            }
        }

        #endregion

        #region ICameraV2 Members

        public short BayerOffsetX
        {
            get 
            {
                if (CameraConnected)
                {
                    byte ColorCCD;
                    // A monochrome sensor throws PropertyNotImplementedException, which is how
                    // ASCOM marks a Bayer offset as not applicable.
                    if (GetBooleanParameter(CameraHandle, Drivers.gbpRGB, out ColorCCD) > 0 && ColorCCD != 0)
                    {
                        byte HalfStep;
                        GetBooleanParameter(CameraHandle, Drivers.gbpDebayerXOdd, out HalfStep);
                        // For a colour sensor, a non-zero gbpDebayerXOdd (gbpDebayerYOdd for Y) shifts
                        // the Bayer pattern start by one pixel.
                        return HalfStep != 0 ? (short)1 : (short)0;
                    }
                    else
                        throw new PropertyNotImplementedException("BayerOffsetX");
                }
                else
                {
                    LastErrorString = "Camera not connect.";
                    throw new NotConnectedException();
                }
            }
        }

        public short BayerOffsetY
        {
            get 
            {
                if (CameraConnected)
                {
                    byte ColorCCD;
                    if (GetBooleanParameter(CameraHandle, Drivers.gbpRGB, out ColorCCD) > 0 && ColorCCD != 0)
                    {
                        byte HalfStep;
                        // The Y offset follows the same rule as X, using gbpDebayerYOdd.
                        GetBooleanParameter(CameraHandle, Drivers.gbpDebayerYOdd, out HalfStep);
                        return HalfStep != 0 ? (short)1 : (short)0;
                    }
                    else
                        throw new PropertyNotImplementedException("BayerOffsetY");
                }
                else
                {
                    LastErrorString = "Camera not connect.";
                    throw new NotConnectedException();
                }
            }
        }

        public bool CanFastReadout
        {
            get
            {
                if (CameraConnected)
                {
                    // Fast readout is reported as unavailable while connected; FastReadout still
                    // maps to read modes when the camera provides them.
                    return false;
                }
                else
                {
                    LastErrorString = "Camera not connect.";
                    throw new NotConnectedException();
                }

            }
        }

        public double ExposureMax
        {
            get
            {
                if (CameraConnected)
                {
                    UInt32 ExpMax;
                    // The maximum is reported in milliseconds and converted to seconds; for
                    // example, 3600000 becomes 3600 s. Without a value, Int32.MaxValue
                    // milliseconds is returned.
                    if (GetIntegerParameter(CameraHandle, Drivers.gipMaximalExposure, out ExpMax) > 0)
                        return ExpMax / 1000.0;
                    else
                        return 2147483.647; //Int32.Max / 1000 * 1sec
                }
                else
                {
                    LastErrorString = "Camera not connect.";
                    throw new NotConnectedException();
                }
            }
        }

        public double ExposureMin
        {
            get 
            {
                if (CameraConnected)
                {
                    UInt32 ExpMin;
                    // The minimum is reported in microseconds, a different unit from the maximum;
                    // for example, 100 becomes 0.0001 s.
                    if (GetIntegerParameter(CameraHandle, Drivers.gipMinimalExposure, out ExpMin) > 0)
                        return ExpMin / 1000000.0;
                    else
                        throw new MethodNotImplementedException("CommandString");
                }
                else
                {
                    LastErrorString = "Camera not connect.";
                    throw new NotConnectedException();
                }
            }
        }

        public double ExposureResolution
        {
            get 
            {
                // A resolution of 0 tells ASCOM clients that any duration may be requested.
                return 0.0;
            }
        }

        public bool FastReadout
        {
            get
            {
                if (CameraConnected)
                {
                    // The current fast readout state is not reported; only the setter is
                    // supported.
                    throw new PropertyNotImplementedException();
                }
                else
                {
                    LastErrorString = "Camera not connect.";
                    throw new NotConnectedException();
                }
            }
            set
            {
                if (CameraConnected)
                {
                    UInt32 FastRead;
                    // gipPreviewReadMode and gipDefaultReadMode hold the read mode index to use for
                    // fast and normal readout. Setting FastReadout only changes ReadMode, and the
                    // new mode is applied at the next StartExposure.
                    if (GetIntegerParameter(CameraHandle, Drivers.gipPreviewReadMode, out FastRead) == 0)
                        throw new PropertyNotImplementedException();
                    UInt32 NormRead;
                    if (GetIntegerParameter(CameraHandle, Drivers.gipDefaultReadMode, out NormRead) == 0)
                        throw new PropertyNotImplementedException();
                    if (value)
                        ReadMode = (int)FastRead;
                    else
                        ReadMode = (int)NormRead;
                }
                else
                {
                    LastErrorString = "Camera not connect.";
                    throw new NotConnectedException();
                }
            }
        }

        public short Gain
        {
            get 
            {
                // The getter returns the stored gain even while disconnected; the setter requires
                // a connection.
                if (!AbleToGain)
                    throw new PropertyNotImplementedException("Gain", false);
                return (short)CameraActGain;
            }
            set
            {
                if (!AbleToGain)
                    throw new PropertyNotImplementedException("Gain", true);
                if(CameraConnected)
                {
                    // The gain is stored and sent immediately, and it is also re-sent at each
                    // StartExposure.
                    CameraActGain = (UInt32) value;
                    lock( CameraDriverLock )
                    {
                        Driver._SetGain(CameraHandle, CameraActGain);
                    }
                }
                else
                    throw new NotConnectedException();
            }
        }

        public System.Collections.ArrayList Gains
        {
            get 
            {
                // Only the numeric gain range is supported; a list of named gains is not provided.
                throw new PropertyNotImplementedException("Gains");
            }
        }

        public short GainMax
        {
            get 
            {
                // The maximum is the gipMaxGain value read at connect time, and the minimum is
                // fixed at 0.
                if (AbleToGain)
                    return (short) CameraGainMax;
                else
                    throw new PropertyNotImplementedException("GainMax", false);
            }
        }

        public short GainMin
        {
            get 
            {
                if (AbleToGain)
                    return 0;
                else
                    throw new PropertyNotImplementedException("GainMin", false);
            }
        }

        public short PercentCompleted
        {
            get
            {
                // There are no intermediate values; progress reads 0 during a download and 100
                // when it is done.
                return DownloadProgress;
            }
        }

        public short ReadoutMode
        {
            get 
            {
                return (short)ReadMode;
            }
            set
            {
                // Indexes below ReadModesCount are accepted. When no modes exist, 0 is still
                // accepted so that clients setting the default do not fail; other values throw
                // InvalidValueException.
                if(value < ReadModesCount)
                    ReadMode = value;
                else if (value != 0)
                    throw new InvalidValueException();
            }
        }

        public ArrayList ReadoutModes
        {
            get
            {
                if (CameraConnected)
                {
                    if (ReadModesCount == 0)
                    {
                        // A camera without enumerated modes throws NotImplementedException;
                        // otherwise the internal list itself is returned.
                        throw new NotImplementedException();
                    }
                    return ReadModes;
                }
                else
                {
                    LastErrorString = "Camera not connect.";
                    throw new NotConnectedException();
                }
            }
        }

        public string SensorName
        {
            get
            {
                StringBuilder data = new StringBuilder(256);
                // The sensor name comes from gspChipDescription, trimmed. A failed read is
                // reported as not connected.
                if(CameraConnected && GetStringParameter(CameraHandle, Drivers.gspChipDescription, 255, data)>0)
                {
                    return data.ToString().Trim();
                }
                else
                {
                    LastErrorString = "Camera not connect.";
                    throw new NotConnectedException();
                }
            }
        }

        public SensorType SensorType
        {
            get
            {
                if (CameraConnected)
                {
                    byte ColorCCD;
                    // A colour sensor is reported as RGGB; any other result, including a failed
                    // read, is reported as monochrome.
                    if(GetBooleanParameter(CameraHandle, Drivers.gbpRGB, out ColorCCD)>0 && ColorCCD != 0)
                        return SensorType.RGGB;
                    else
                        return SensorType.Monochrome;
                }
                else
                {
                    LastErrorString = "Camera not connect.";
                    throw new NotConnectedException();
                }
            }
        }

        #endregion
    }
}
