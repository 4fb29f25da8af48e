namespace ASCOM.RenlaBex
{
    /// <summary>
    /// A timer that knows the camera it ticks for, so the camera's static Elapsed handlers can
    /// call back into that camera.
    /// </summary>
    public class CameraTimer : System.Timers.Timer
    {
        public ETHCameraG1 OwningCamera = null;
    }

    public class ExposureTimer : CameraTimer
    {
    }

    public class GuideTimer : CameraTimer
    {
    }

    public class CleanTimer : CameraTimer
    {
    }
}
