using System;
using System.Globalization;
using System.Threading;
using ASCOM.DeviceInterface;
using ASCOM.RenlaBex;

/// <summary>
/// What an ASCOM client and the installer do with the drivers, in the fewest steps:
///   Example setup | wheelsetup | [seconds [filter]]
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        try
        {
            ETHCameraG1.RegisterASCOM(typeof(ETHCameraG1));
            if (args.Length > 0 && args[0] == "setup")
                new ETHCameraG1().SetupDialog();
            else if (args.Length > 0 && args[0] == "wheelsetup")
                new ETHG1FilterWheel().SetupDialog();
            else
                Session(args.Length > 0 ? double.Parse(args[0], CultureInfo.InvariantCulture) : 1.0,
                        args.Length > 1 ? short.Parse(args[1]) : (short)0);
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
            return 1;
        }
    }

    static void Session(double Seconds, short Filter)
    {
        ETHG1FilterWheel wheel = new ETHG1FilterWheel();
        ETHCameraG1 camera = new ETHCameraG1();
        wheel.Connected = true;
        camera.Connected = true;
        Console.WriteLine("Camera: " + camera.Description);
        Console.WriteLine("Sensor: " + camera.SensorName + ", " + camera.CameraXSize + " x " + camera.CameraYSize);
        Console.WriteLine("Filters: " + string.Join(", ", wheel.Names));
        wheel.Position = Filter;
        if (camera.CanSetCCDTemperature)
            camera.SetCCDTemperature = -10;

        camera.StartExposure(Seconds, true);
        while (!camera.ImageReady)
            Thread.Sleep(50);
        int[,] image = (int[,])camera.ImageArray;
        long sum = 0;
        int min = int.MaxValue, max = int.MinValue;
        foreach (int pixel in image)
        {
            sum += pixel;
            min = Math.Min(min, pixel);
            max = Math.Max(max, pixel);
        }
        Console.WriteLine("Image: " + image.GetLength(0) + " x " + image.GetLength(1) + " through " + wheel.Names[wheel.Position]
                          + ", min " + min + ", max " + max + ", mean " + (sum / (double)image.Length).ToString("0.0", CultureInfo.InvariantCulture)
                          + ", started " + camera.LastExposureStartTime + " UTC");
        Console.WriteLine("Chip at " + camera.CCDTemperature + " °C, cooler power " + camera.CoolerPower.ToString("0", CultureInfo.InvariantCulture) + " %");

        camera.PulseGuide(GuideDirections.guideNorth, 200);
        while (camera.IsPulseGuiding)
            Thread.Sleep(20);
        Console.WriteLine("Guided north for 200 ms");

        camera.Connected = false;
        wheel.Connected = false;
    }
}
