// Stand-in for the ASCOM Platform's device interfaces: only the members that the two drivers
// implement and an ASCOM client calls on them.
using System.Collections;

namespace ASCOM.DeviceInterface
{
    public enum CameraStates
    {
        cameraIdle,
        cameraExposing,
        cameraDownload,
        cameraError
    }

    public enum GuideDirections
    {
        guideNorth,
        guideSouth,
        guideEast,
        guideWest
    }

    public enum SensorType
    {
        Monochrome,
        RGGB
    }

    /// <summary>
    /// What every driver offers, whatever its device.
    /// </summary>
    public interface IDeviceCommon
    {
        bool Connected { get; set; }
        string Description { get; }
        string DriverInfo { get; }
        string DriverVersion { get; }
        short InterfaceVersion { get; }
        string Name { get; }
        ArrayList SupportedActions { get; }
        string Action(string actionName, string actionParameters);
        void CommandBlind(string command, bool raw);
        bool CommandBool(string command, bool raw);
        string CommandString(string command, bool raw);
        void SetupDialog();
        void Dispose();
    }

    public interface ICameraV2 : IDeviceCommon
    {
        void AbortExposure();
        short BayerOffsetX { get; }
        short BayerOffsetY { get; }
        short BinX { get; set; }
        short BinY { get; set; }
        CameraStates CameraState { get; }
        int CameraXSize { get; }
        int CameraYSize { get; }
        bool CanAbortExposure { get; }
        bool CanAsymmetricBin { get; }
        bool CanFastReadout { get; }
        bool CanGetCoolerPower { get; }
        bool CanPulseGuide { get; }
        bool CanSetCCDTemperature { get; }
        bool CanStopExposure { get; }
        double CCDTemperature { get; }
        bool CoolerOn { get; set; }
        double CoolerPower { get; }
        double ElectronsPerADU { get; }
        double ExposureMax { get; }
        double ExposureMin { get; }
        double ExposureResolution { get; }
        bool FastReadout { get; set; }
        double FullWellCapacity { get; }
        short Gain { get; set; }
        short GainMax { get; }
        short GainMin { get; }
        ArrayList Gains { get; }
        bool HasShutter { get; }
        double HeatSinkTemperature { get; }
        object ImageArray { get; }
        object ImageArrayVariant { get; }
        bool ImageReady { get; }
        bool IsPulseGuiding { get; }
        string LastError { get; }
        double LastExposureDuration { get; }
        string LastExposureStartTime { get; }
        int MaxADU { get; }
        short MaxBinX { get; }
        short MaxBinY { get; }
        int NumX { get; set; }
        int NumY { get; set; }
        short PercentCompleted { get; }
        double PixelSizeX { get; }
        double PixelSizeY { get; }
        void PulseGuide(GuideDirections Direction, int Duration);
        short ReadoutMode { get; set; }
        ArrayList ReadoutModes { get; }
        string SensorName { get; }
        SensorType SensorType { get; }
        double SetCCDTemperature { get; set; }
        void StartExposure(double Duration, bool Light);
        int StartX { get; set; }
        int StartY { get; set; }
        void StopExposure();
    }

    public interface IFilterWheelV2 : IDeviceCommon
    {
        int[] FocusOffsets { get; }
        string[] Names { get; }
        short Position { get; set; }
    }
}
