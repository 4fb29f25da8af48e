//tabs=4

using System;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows.Forms;
using ASCOM;
using ASCOM.Utilities;
using ASCOM.DeviceInterface;

namespace ASCOM.RenlaBex
{
    /// <summary>
    /// Serves a camera's filter wheel through the ASCOM IFilterWheelV2 COM interface. It does not
    /// initialize the camera itself; it takes the handle, driver object and lock that CameraHandler
    /// holds for the stored camera id.
    /// </summary>
    [Guid("88465168-BDA6-48B3-82A8-C008E616E759")]
    [ServedClassName("RenlaBex ETHG1FilterWheel64")]
    [ProgId("ASCOM.RenlaBex.ETHG1FilterWheel64")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class ETHG1FilterWheel : IFilterWheelV2
    {

        /// <summary>
        /// FilterOffsets and FilterNames are filled by OnCameraConnected, one slot per filter. They
        /// stay null until a camera that reports filters connects, and they are not cleared on
        /// disconnect.
        /// </summary>
        int[] FilterOffsets;
        string[] FilterNames;

        /// <summary>
        /// Serves both as the ASCOM registration id and as the profile key under which the camera
        /// id is stored.
        /// </summary>
        private static string s_csWheelDriverID = "ASCOM.RenlaBex.ETHG1FilterWheel64";
        private static string s_csWheelDriverDescription = "Northfield ETH Filter Wheel 2 (64 bit)";

        private const string csCameraId = "camera id";

        //
        // variables for connected camera
        //
        private uint CameraId = 0;
        private bool CameraConnected = false;
        private short FilterPosition = 0;
        /// <summary>
        /// FilterCount bounds the Position setter, so it limits which positions are accepted.
        /// </summary>
        private UInt32 FilterCount = 0;

        /// <summary>
        /// On connect this is replaced by the camera's shared lock object, and on disconnect by a
        /// fresh object. Driver calls here are therefore serialized with other users of the same
        /// camera only while connected.
        /// </summary>
        public Object CameraDriverLock = new Object();

        /// <summary>
        /// UInt64.MaxValue means no handle, and every connect and disconnect path compares against
        /// it.
        /// </summary>
        private UInt64 CameraHandle = UInt64.MaxValue;
        private CDriverCCDandETH Driver = null;

        private string LastErrorString = "";

        public ETHG1FilterWheel()
        {
            // read values from profile
            Profile profile = new ASCOM.Utilities.Profile();
            // DeviceType selects the profile branch, so it is set before any read, write or
            // registration.
            profile.DeviceType = "FilterWheel";
            using (profile)
            {
                // A missing or non-numeric value makes uint.Parse throw, which leaves CameraId at
                // 0. ConnectToCamera then asks CameraHandler for the first camera.
                try { CameraId = uint.Parse(profile.GetValue(ETHG1FilterWheel.s_csWheelDriverID, csCameraId, "")); }
                catch (Exception) { CameraId = 0; };
            }
        }

        public void SaveSettings()
        {
            Profile profile = new ASCOM.Utilities.Profile();
            profile.DeviceType = "FilterWheel";
            using (profile)
            {
                profile.WriteValue(ETHG1FilterWheel.s_csWheelDriverID, csCameraId, CameraId.ToString(), "");
            }
        }

        //
        // Register or unregister driver for ASCOM
        //
        public static void RegUnregASCOM(bool bRegister)
        {
            Profile profile = new ASCOM.Utilities.Profile();
            profile.DeviceType = "FilterWheel";
            using (profile)
            {
                if (bRegister)
                {
                    profile.Register(ETHG1FilterWheel.s_csWheelDriverID, ETHG1FilterWheel.s_csWheelDriverDescription);
                }
                else
                {
                    profile.Unregister(ETHG1FilterWheel.s_csWheelDriverID);
                }
            }
        }

        #region IFilterWheelV2 Members

        /// <summary>
        /// The driver is queried only when the wheel believes it is connected. A status of 0 or a
        /// false flag disconnects through SetCameraConnect(false) and records the error, so reading
        /// this property can change state.
        /// </summary>
        public bool Connected
        {
            get
            {
                if (CameraConnected)
                {
                    byte on, ok;
                    lock (CameraDriverLock)
                    {
                        ok = Driver._GetBooleanParameter(CameraHandle, Drivers.gbpConnected, out on);
                    }
                    if ((ok == 0) || (on == 0))
                    {
                        SetCameraConnect(false); LastErrorString = "Connection to camera failed."; return false;
                    }
                }
                return CameraConnected;
            }
            set { SetCameraConnect(value); }
        }

        public void SetCameraConnect(bool value)
        {
            // Only an actual change has an effect; connecting while connected or disconnecting
            // while disconnected does nothing.
            if (!CameraConnected & value)
            {
                if (!ConnectToCamera())
                {
                    LastErrorString = "Camera not ready.";
                    throw new ASCOM.DriverException("Camera not ready.");
                }
            }
            else
              if (CameraConnected && !value)
            {
                if (CameraHandle != UInt64.MaxValue)
                {
                    // CameraHandler is given the camera id rather than the handle, and the handle
                    // is then reset to the no-handle value.
                    CameraHandler.DisconnectCamera(CameraId, false, true);
                    CameraHandle = UInt64.MaxValue;
                }
                CameraConnected = false;
                OnCameraDisconnected();
            }
        }

        /// <summary>
        /// Drops any stale handle, turns id 0 into the first camera CameraHandler reports, and then
        /// asks CameraHandler to connect. Success is judged by whether a real handle was obtained.
        /// For example, if ConnectCamera returns false the handle stays MaxValue, CameraConnected
        /// becomes false, and SetCameraConnect throws.
        /// </summary>
        private bool ConnectToCamera()
        {
            if (CameraHandle != UInt64.MaxValue)
            {
                CameraHandler.DisconnectCamera(CameraId, false, true);
                CameraHandle = UInt64.MaxValue;
            };
            if (CameraId == 0)
            {
                // The found id is stored, so later connects reuse it instead of searching again,
                // unless the search returned 0.
                CameraId = CameraHandler.GetFirstCamera(false, true);
            };
            if (CameraHandler.ConnectCamera(CameraId, false, true))
            {
                CameraHandle = CameraHandler.GetCameraHandle(CameraId);
                Driver = CameraHandler.GetCameraDriver(CameraId);
            }
            if (CameraHandle != UInt64.MaxValue)
            {
                OnCameraConnected();
            }
            CameraConnected = (CameraHandle != UInt64.MaxValue);
            return CameraConnected;
        }

        /// <summary>
        /// OnCameraConnected must run after CameraHandle and Driver are set. It takes the camera's
        /// lock before any query. If the count query fails or returns 0, arrays from an earlier
        /// connection are left in place. A slot whose EnumerateFilters2 call fails keeps a null
        /// name and offset 0.
        /// </summary>
        private void OnCameraConnected()
        {
            FilterCount = 0;
            // The capacity of 256 matches the 255 passed as String_HIGH below.
            StringBuilder name = new StringBuilder(256);
            UInt32 color;
            Int32 offset;

            CCamera CameraObject = CameraHandler.FindId(CameraId, out int ret);
            CameraDriverLock = CameraObject.CameraDriverLock;

            lock (CameraDriverLock)
            {
                UInt32 par = 0;
                FilterCount = 0;
                if (Driver._GetIntegerParameter(CameraHandle, Drivers.gipFilters, out par) != 0)
                {
                    FilterCount = par;
                }

                if (FilterCount != 0)
                {
                    FilterOffsets = new int[FilterCount];
                    FilterNames = new string[FilterCount];
                    for (uint i = 0; i < FilterCount; i++)
                        if (Driver._EnumerateFilters2(CameraHandle, i, 255, name, out color, out offset) != 0)
                        {
                            // The same builder is reused for every filter, and each successful
                            // call overwrites it before it is copied into a new string.
                            FilterNames[i] = Convert.ToString(name);
                            FilterOffsets[i] = offset;
                        }
                }
            }
        }

        private void OnCameraDisconnected()
        {
            CameraDriverLock = new object();
        }

        public short Position
        {
            get
            {
                // Returns the last accepted value without asking the hardware.
                return FilterPosition;
            }
            
            set
            {
                // Values outside 0 to FilterCount minus one are ignored without an error. With 5
                // filters, 5 or -1 leaves the position unchanged, and with no filters every value
                // is ignored. An accepted value is stored and reported to CameraHandler before the
                // driver call moves the wheel.
                if (!CameraConnected) throw new Exception("Camera not connect.");
                if (value < 0) return;
                if (value >= FilterCount) return;
                FilterPosition = value;
                CameraHandler.SetFilterWheel(CameraId, FilterPosition);
                if (CameraConnected)
                {
                    lock (CameraDriverLock)
                    {
                        Driver._SetFilter(CameraHandle, (uint)FilterPosition);
                    }
                }
            }
        }

        public int[] FocusOffsets
        {
            // The stored array itself is returned, not a copy, so a caller writing to it changes
            // the offsets held here.
            get { if (FilterOffsets == null) { return new int[] { 0 }; } else { return FilterOffsets; }; }
        }

        public string[] Names
        {
            get { if (FilterNames == null) { return new string[] { "<no filters>" }; } else { return FilterNames; }; }
        }

        public void SetupDialog()
        {
            DoSetupDialog();
        }

        /// <summary>
        /// DoSetupDialog pre-fills the stored id and shows the form modally, then parses
        /// CameraIdText. An empty or unparsable entry keeps the previous id. The id is saved in
        /// every case, even when unchanged.
        /// </summary>
        public void DoSetupDialog()
        {
            WheelSetupDialogForm F = new WheelSetupDialogForm();

            F.Text = ETHG1FilterWheel.s_csWheelDriverDescription + " Setup";

            if (CameraId != 0) F.textBoxCameraID.Text = CameraId.ToString(); else F.textBoxCameraID.Text = "";

            F.ShowDialog();

            uint old_cameraid = CameraId;

            try { if (F.CameraIdText != "") CameraId = uint.Parse(F.CameraIdText); else CameraId = old_cameraid; }
            catch (Exception) { CameraId = old_cameraid; };
            F.Dispose();

            SaveSettings();
        }


        #endregion

        #region IDisposable Members

        /// <summary>
        /// Action and the three Command methods all throw MethodNotImplementedException.
        /// </summary>
        public string Action(string actionName, string actionParameters)
        {
            throw new ASCOM.MethodNotImplementedException("Action");
        }
        public void CommandBlind(string command, bool raw)
        {
            throw new ASCOM.MethodNotImplementedException("CommandBlind");
        }

        public bool CommandBool(string command, bool raw)
        {
            throw new ASCOM.MethodNotImplementedException("CommandBool");
        }

        public string CommandString(string command, bool raw)
        {
            throw new ASCOM.MethodNotImplementedException("CommandString");
        }

        public void Dispose()
        {
            // Disposing disconnects through SetCameraConnect, which does nothing if the wheel is
            // not connected.
            SetCameraConnect(false);
        }

        public string Description
        {
            get { return s_csWheelDriverDescription; }
        }

        public string DriverInfo
        {
            get { return s_csWheelDriverDescription + "\nCopyright © Northfield Optics®\nhttp://www.northfield-optics.example\ninfo@northfield-optics.example"; }
        }

        public string DriverVersion
        {
            get
            {
                Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // Only the Major and Minor parts of the assembly version are reported, joined by a
                // literal dot.
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor);
            }
        }

        /// <summary>
        /// Returns the interface version number that this device supports. 
        /// Should return 2 for this interface version.
        /// </summary>
        public short InterfaceVersion
        {
            get { return 2; }
        }

        public string Name
        {
            get { return s_csWheelDriverDescription + " driver"; }
        }

        public ArrayList SupportedActions
        {
            get
            {
                // SupportedActions returns a new one-entry list on each call.
                ArrayList retval = new ArrayList(1);
                retval.Add("LineTime");
                return retval;
            }
        }

    }
        #endregion
}
