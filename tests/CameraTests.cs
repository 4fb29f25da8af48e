using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.RenlaBex;
using ASCOM.Utilities;
using Xunit;

public class RegistrationTests : DriverTest
{
    [Fact]
    public void RegisterEntersBothDriversAndUnregisterRemovesThem()
    {
        ETHCameraG1.UnregisterASCOM(null);
        Assert.Equal("", Setting("Camera", CameraDriverId, ""));
        Assert.Equal("", Setting("FilterWheel", WheelDriverId, ""));
        ETHCameraG1.RegisterASCOM(null);
        Assert.Equal("Northstar ETH Camera 2 (64 bit)", Setting("Camera", CameraDriverId, ""));
        Assert.Equal("Northfield ETH Filter Wheel 2 (64 bit)", Setting("FilterWheel", WheelDriverId, ""));
    }
}

public class ConnectionTests : DriverTest
{
    [Fact]
    public void IdZeroTakesTheFirstCameraAndKeepsItsId()
    {
        ETHCameraG1 camera = Camera(0);
        Assert.True(camera.Connected);
        Assert.Equal(Mono, camera.CameraId);
        Assert.Equal(CameraStates.cameraIdle, camera.CameraState);
        camera.Connected = false;
        Assert.False(camera.Connected);
        Assert.Equal(UInt64.MaxValue, CameraHandler.GetCameraHandle(Mono));
    }

    [Fact]
    public void AnIdNoCameraHasIsNotReady()
    {
        ETHCameraG1 camera = new ETHCameraG1 { CameraId = 999 };
        Assert.Equal("Camera not ready.", Assert.Throws<DriverException>(() => Connect(camera)).Message);
        Assert.False(camera.Connected);
        Assert.Equal("Camera not ready.", camera.LastError);
        using (Profile profile = new Profile { DeviceType = "FilterWheel" })
            profile.WriteValue(WheelDriverId, "camera id", "999", "");
        Assert.Equal("Camera not ready.", Assert.Throws<DriverException>(() => Wheel()).Message);
    }

    [Fact]
    public void CameraAndWheelShareOneConnection()
    {
        ETHCameraG1 camera = Camera(Mono);
        ETHG1FilterWheel wheel = Wheel();   // id 0: the first camera, the same one
        Assert.Same(camera.CameraDriverLock, wheel.CameraDriverLock);
        wheel.Connected = false;
        Assert.True(camera.Connected);
        Assert.Equal(camera.CameraHandle, CameraHandler.GetCameraHandle(Mono));
        camera.Connected = false;
        Assert.Equal(UInt64.MaxValue, CameraHandler.GetCameraHandle(Mono));
    }

    [Fact]
    public void ALostLinkDisconnects()
    {
        ETHCameraG1 camera = Camera(Mono);
        CDriverCCDandETH.Release(camera.CameraHandle);   // the camera goes away
        Assert.Equal(CameraStates.cameraError, camera.CameraState);
        Assert.False(camera.Connected);
        Assert.Equal("Connection to camera failed.", camera.LastError);
        Assert.Null(CameraHandler.FindId(Mono, out int index));
    }

    [Fact]
    public void MembersNeedAConnection()
    {
        ETHCameraG1 camera = new ETHCameraG1();
        Assert.Throws<NotConnectedException>(() => camera.Description);
        Assert.Throws<NotConnectedException>(() => camera.CameraXSize);
        Assert.Throws<NotConnectedException>(() => camera.SensorType);
        Assert.Throws<NotConnectedException>(() => camera.Action("LineTime", ""));
        Assert.Throws<NotConnectedException>(() => camera.StartExposure(1, true));
        Assert.Throws<NotConnectedException>(() => camera.StopExposure());
        Assert.Equal(CameraStates.cameraError, camera.CameraState);
        Assert.Equal("Camera not connect.", Assert.Throws<Exception>(() => new ETHG1FilterWheel().Position = 1).Message);
    }
}

public class CameraFactsTests : DriverTest
{
    [Fact]
    public void MonochromeCamera()
    {
        ETHCameraG1 camera = Camera(Mono);
        Assert.Equal("Northstar Optics, ETH G1 mono", camera.Description);
        Assert.Equal("Monochrome CCD", camera.SensorName);
        Assert.Equal(SensorType.Monochrome, camera.SensorType);
        Assert.Throws<PropertyNotImplementedException>(() => camera.BayerOffsetX);
        Assert.Equal(768, camera.CameraXSize);
        Assert.Equal(512, camera.CameraYSize);
        Assert.Equal(9.0, camera.PixelSizeX);
        Assert.Equal(9.0, camera.PixelSizeY);
        Assert.Equal(4, camera.MaxBinX);
        Assert.True(camera.HasShutter);
        Assert.Equal(1.5, camera.ElectronsPerADU);
        Assert.Equal(0.001, camera.ExposureMin);
        Assert.Equal(3600, camera.ExposureMax);
        Assert.Equal("Northstar ETH Camera 2 (64 bit)", camera.Name);
        Assert.StartsWith(camera.Name + "\n", camera.DriverInfo);
        Assert.Equal("1.0", camera.DriverVersion);
    }

    [Fact]
    public void ColourCameraIsRggbWithItsBayerOffsets()
    {
        ETHCameraG1 camera = Camera(Colour);
        Assert.Equal(SensorType.RGGB, camera.SensorType);
        Assert.Equal(1, camera.BayerOffsetX);
        Assert.Equal(0, camera.BayerOffsetY);
        Assert.False(camera.HasShutter);
        Assert.Equal(3.75, camera.PixelSizeX);
    }
}

public class ExposureTests : DriverTest
{
    [Fact]
    public void FullFrameIsNumXByNumYTopRowFirst()
    {
        ETHCameraG1 camera = Camera(Mono);
        DateTime before = DateTime.UtcNow.AddSeconds(-1);
        camera.StartExposure(0.3, true);
        Assert.Equal(CameraStates.cameraExposing, camera.CameraState);
        Assert.False(camera.ImageReady);
        WaitFor(() => camera.ImageReady);
        Assert.Equal(CameraStates.cameraIdle, camera.CameraState);
        int[,] image = (int[,])camera.ImageArray;
        Assert.Equal(768, image.GetLength(0));
        Assert.Equal(512, image.GetLength(1));
        // The stand-in's light grows from the chip's first column and from the camera's own
        // edge, which is the image's bottom row.
        Assert.True(image[767, 511] > image[0, 511]);
        Assert.True(image[0, 0] > image[0, 511]);
        Assert.Equal(100, camera.PercentCompleted);
        Assert.Equal(0.3, camera.LastExposureDuration);
        DateTime start = DateTime.ParseExact(camera.LastExposureStartTime, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        Assert.InRange(start, before, DateTime.UtcNow);
    }

    [Fact]
    public void BinnedSubFrameHoldsThatPartOfTheChip()
    {
        ETHCameraG1 camera = Camera(Colour);
        camera.BinX = 2;
        camera.BinY = 2;
        camera.NumX = 640;
        camera.NumY = 480;
        int[,] full = Expose(camera, 0.2, true);
        camera.StartX = 100;
        camera.StartY = 50;
        camera.NumX = 60;
        camera.NumY = 40;
        int[,] sub = Expose(camera, 0.2, true);
        object[,] variant = (object[,])camera.ImageArrayVariant;
        Assert.Equal(60, sub.GetLength(0));
        Assert.Equal(40, sub.GetLength(1));
        for (int y = 0; y < 40; y++)
            for (int x = 0; x < 60; x++)
                Assert.True(sub[x, y] == full[100 + x, 50 + y] && (int)variant[x, y] == sub[x, y], "pixel " + x + ", " + y);
        // This camera stamps the start time itself, to the ten-thousandth of a second.
        Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{4}$", camera.LastExposureStartTime);
    }

    [Fact]
    public void StartTimesKeepTheirFormatInALocaleWithCommaDecimals()
    {
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = new CultureInfo("fi-FI");
        try
        {
            ETHCameraG1 mono = Camera(Mono), colour = Camera(Colour);
            Expose(mono, 0.1, true);
            Expose(colour, 0.1, true);
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d$", mono.LastExposureStartTime);
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{4}$", colour.LastExposureStartTime);
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Fact]
    public void LightIsBrighterThanDark()
    {
        ETHCameraG1 camera = Camera(Mono);
        Assert.True(Mean(Expose(camera, 0.2, true)) > Mean(Expose(camera, 0.2, false)));
    }

    [Fact]
    public void BadSettingsFailWithTheirMessage()
    {
        ETHCameraG1 camera = Camera(Mono);
        Assert.Equal("Invalid BinX value", Assert.Throws<Exception>(() => camera.BinX = 5).Message);
        camera.Connected = false;
        camera.BinX = 5;   // unchecked until the next exposure
        camera.Connected = true;
        Assert.Equal("Invalid horizontal binning (XBin).", Assert.Throws<Exception>(() => camera.StartExposure(1, true)).Message);
        camera.BinX = 1;
        camera.StartX = 768;
        Assert.Equal("Invalid subframe horizontal position (StartX).", Assert.Throws<Exception>(() => camera.StartExposure(1, true)).Message);
        camera.StartX = 700;
        Assert.Equal("Invalid subframe horizontal size (NumX).", Assert.Throws<Exception>(() => camera.StartExposure(1, true)).Message);
        camera.StartX = 0;
        Assert.Equal("Invalid exposure duration.", Assert.Throws<Exception>(() => camera.StartExposure(-1, true)).Message);
        Assert.Equal("Invalid exposure duration.", camera.LastError);
        Assert.False(camera.ImageReady);
        Assert.Throws<InvalidOperationException>(() => camera.ImageArray);
        Assert.Throws<InvalidOperationException>(() => camera.LastExposureStartTime);
    }
}

public class StopAbortTests : DriverTest
{
    [Fact]
    public void StopKeepsThePartialImage()
    {
        ETHCameraG1 camera = Camera(Mono);
        double dark = Mean(Expose(camera, 0.5, false));
        double full = Mean(Expose(camera, 0.5, true));
        camera.StartExposure(30, true);
        Thread.Sleep(100);
        camera.StopExposure();
        Assert.Equal(CameraStates.cameraIdle, camera.CameraState);
        Assert.True(camera.ImageReady);
        Assert.InRange(Mean((int[,])camera.ImageArray), dark + 1, full - 1);
    }

    [Fact]
    public void AbortDropsTheImage()
    {
        ETHCameraG1 camera = Camera(Mono);
        double first = Mean(Expose(camera, 0.2, true));
        camera.StartExposure(30, false);
        camera.AbortExposure();
        Assert.Equal(CameraStates.cameraIdle, camera.CameraState);
        byte ready;
        CDriverCCDandETH.ImageReady(camera.CameraHandle, out ready);
        Assert.Equal(0, ready);   // the camera holds nothing to read
        Assert.Equal(first, Mean((int[,])camera.ImageArray));
    }
}

public class CoolingTests : DriverTest
{
    [Fact]
    public void TheSensorCoolsToTheTarget()
    {
        ETHCameraG1 camera = Camera(Mono);
        Assert.True(camera.CanSetCCDTemperature);
        camera.SetCCDTemperature = -10;
        Assert.True(camera.CoolerOn);
        Assert.Equal(-10, camera.CCDTemperature);
        Assert.True(camera.CoolerPower > 0);
        Assert.True(camera.HeatSinkTemperature > camera.CCDTemperature);
        Assert.Equal("Invalid value.", Assert.Throws<Exception>(() => camera.SetCCDTemperature = -250).Message);
        Assert.Equal(-10, camera.SetCCDTemperature);
        camera.CoolerOn = false;   // the target becomes the camera's own temperature
        Assert.Equal(23, camera.SetCCDTemperature);
        Assert.Equal(0, camera.CoolerPower);
    }
}

public class PulseGuideTests : DriverTest
{
    [Fact]
    public void ALonePulseGoesOutWhenTheGuideTimerFires()
    {
        ETHCameraG1 camera = Camera(Mono);
        RecordingDriver driver = new RecordingDriver();
        camera.Driver = driver;
        Assert.True(camera.CanPulseGuide);
        camera.PulseGuide(GuideDirections.guideWest, 300);
        Assert.True(camera.IsPulseGuiding);
        WaitFor(() => driver.Calls.Count == 1);
        Assert.Equal("move -300 0", driver.Calls[0]);
        Assert.True(camera.IsPulseGuiding);
        WaitFor(() => !camera.IsPulseGuiding);
    }

    [Fact]
    public void PulsesOnBothAxesGoOutAsOneMoveWithTheirSigns()
    {
        ETHCameraG1 camera = Camera(Mono);
        RecordingDriver driver = new RecordingDriver();
        camera.Driver = driver;
        camera.PulseGuide(GuideDirections.guideEast, 150);
        camera.PulseGuide(GuideDirections.guideSouth, 120);
        camera.PulseGuide(GuideDirections.guideNorth, 80);
        camera.PulseGuide(GuideDirections.guideWest, 90);
        Thread.Sleep(200);   // the guide timer finds nothing held
        Assert.Equal(new[] { "move 150 -120", "move -90 80" }, driver.Calls);
    }
}

public class ReadoutTests : DriverTest
{
    [Fact]
    public void GainAndReadoutModes()
    {
        ETHCameraG1 camera = Camera(Colour);
        Assert.Equal(0, camera.GainMin);
        Assert.Equal(4000, camera.GainMax);
        camera.Gain = 250;
        Assert.Equal(250, camera.Gain);
        Assert.Equal(new[] { "Normal", "Low noise", "Preview" }, camera.ReadoutModes.Cast<string>());
        camera.ReadoutMode = 1;
        Assert.Equal(1, camera.ReadoutMode);
        Assert.Throws<InvalidValueException>(() => camera.ReadoutMode = 3);
        Assert.False(camera.CanFastReadout);
        camera.FastReadout = true;
        Assert.Equal(2, camera.ReadoutMode);
        camera.FastReadout = false;
        Assert.Equal(0, camera.ReadoutMode);
    }

    [Fact]
    public void ACameraWithoutGainSaysSo()
    {
        ETHCameraG1 camera = Camera(Mono);
        Assert.Throws<PropertyNotImplementedException>(() => camera.Gain);
        Assert.Throws<PropertyNotImplementedException>(() => camera.GainMax);
    }

    [Fact]
    public void LineTimeActionGivesTheCamerasLineTime()
    {
        ETHCameraG1 camera = Camera(Mono);
        Assert.Equal("120", camera.Action("LineTime", ""));
        Assert.Throws<MethodNotImplementedException>(() => camera.Action("Other", ""));
    }
}
