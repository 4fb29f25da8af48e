using System;
using System.Collections.Generic;

namespace ASCOM.RenlaBex
{
    /// <summary>
    /// One open camera: its native handle and driver, the lock every user of the camera takes
    /// around native calls, and which of the two drivers uses it.
    /// </summary>
    public class CCamera
    {
        public UInt32 CameraId = 0;
        public UInt64 CameraHandle = UInt64.MaxValue;
        public CDriverCCDandETH Driver = null;
        public object CameraDriverLock = new object();
        public bool UsedByCamera = false;
        public bool UsedByWheel = false;
        public short FilterPosition = 0;
    }

    /// <summary>
    /// The process-wide table of open cameras, through which the camera driver and the filter
    /// wheel driver share one native connection per camera id.
    /// </summary>
    public static class CameraHandler
    {
        private static List<CCamera> Cameras = new List<CCamera>();
        private static object HandlerLock = new object();

        /// <summary>
        /// The id of the first camera the native library finds, or 0 when there is none.
        /// </summary>
        public static UInt32 GetFirstCamera(bool camera, bool wheel)
        {
            UInt32 FirstId = 0;
            // The delegate is held in a local and kept alive until Enumerate returns, so the
            // collector cannot free it while the native side calls it.
            CDriverCCDandETH.EnumCallBack CallBack = delegate (UInt32 Id)
            {
                if (FirstId == 0)
                    FirstId = Id;
            };
            lock (HandlerLock)
            {
                CDriverCCDandETH.Enumerate(CallBack);
            }
            GC.KeepAlive(CallBack);
            return FirstId;
        }

        /// <summary>
        /// Opens the camera unless it is open already, and records which driver uses it. False
        /// when no camera has that id.
        /// </summary>
        public static bool ConnectCamera(UInt32 Id, bool camera, bool wheel)
        {
            lock (HandlerLock)
            {
                int Index;
                CCamera Camera = FindId(Id, out Index);
                if (Camera == null)
                {
                    CDriverCCDandETH Driver = new CDriverCCDandETH();
                    UInt64 Handle = Driver._Initialize(Id);
                    if (Handle == 0)
                        return false;
                    Camera = new CCamera();
                    Camera.CameraId = Id;
                    Camera.CameraHandle = Handle;
                    Camera.Driver = Driver;
                    Cameras.Add(Camera);
                }
                Camera.UsedByCamera |= camera;
                Camera.UsedByWheel |= wheel;
                return true;
            }
        }

        /// <summary>
        /// Drops a driver's use of the camera; the last user releases the native handle.
        /// </summary>
        public static void DisconnectCamera(UInt32 Id, bool camera, bool wheel)
        {
            CCamera Camera;
            lock (HandlerLock)
            {
                int Index;
                Camera = FindId(Id, out Index);
                if (Camera == null)
                    return;
                if (camera)
                    Camera.UsedByCamera = false;
                if (wheel)
                    Camera.UsedByWheel = false;
                if (Camera.UsedByCamera || Camera.UsedByWheel)
                    return;
                Cameras.RemoveAt(Index);
            }
            // Released outside the table's lock: the drivers call in here holding the camera's
            // lock, so taking the two locks in the other order could deadlock.
            lock (Camera.CameraDriverLock)
            {
                Camera.Driver._Release(Camera.CameraHandle);
            }
        }

        public static UInt64 GetCameraHandle(UInt32 Id)
        {
            int Index;
            CCamera Camera = FindId(Id, out Index);
            return Camera == null ? UInt64.MaxValue : Camera.CameraHandle;
        }

        public static CDriverCCDandETH GetCameraDriver(UInt32 Id)
        {
            int Index;
            CCamera Camera = FindId(Id, out Index);
            return Camera == null ? null : Camera.Driver;
        }

        /// <summary>
        /// The open camera with that id and its index in the table; null and -1 when it is not
        /// open.
        /// </summary>
        public static CCamera FindId(UInt32 Id, out int Index)
        {
            lock (HandlerLock)
            {
                Index = Cameras.FindIndex(c => c.CameraId == Id);
                return Index < 0 ? null : Cameras[Index];
            }
        }

        /// <summary>
        /// Records the slot the filter wheel chose for the camera's next light frame.
        /// </summary>
        public static void SetFilterWheel(UInt32 Id, short Position)
        {
            int Index;
            CCamera Camera = FindId(Id, out Index);
            if (Camera != null)
                Camera.FilterPosition = Position;
        }

        /// <summary>
        /// The slot the filter wheel chose, only while a filter wheel is connected to the camera.
        /// </summary>
        public static bool GetFilterWheel(UInt32 Id, out short Position)
        {
            int Index;
            CCamera Camera = FindId(Id, out Index);
            Position = Camera == null ? (short)0 : Camera.FilterPosition;
            return Camera != null && Camera.UsedByWheel;
        }
    }
}
