using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using ASCOM.RenlaBex;
using ASCOM.Utilities;
using Xunit;

/// <summary>
/// Base of every test: both drivers freshly registered with no settings, and every driver a test
/// connects disconnected after it, so that the process-wide camera table starts empty.
/// </summary>
public abstract class DriverTest : IDisposable
{
    // The two cameras of the device stand-in (stubs/gxeth): Mono is the first one found.
    public const uint Mono = 1234, Colour = 5678;
    public const string CameraDriverId = "ASCOM.RenlaBex.ETHCameraG164";
    public const string WheelDriverId = "ASCOM.RenlaBex.ETHG1FilterWheel64";

    private readonly List<ETHCameraG1> Cameras = new List<ETHCameraG1>();
    private readonly List<ETHG1FilterWheel> Wheels = new List<ETHG1FilterWheel>();

    protected DriverTest()
    {
        ETHCameraG1.UnregisterASCOM(null);
        ETHCameraG1.RegisterASCOM(null);
    }

    protected ETHCameraG1 Connect(ETHCameraG1 camera)
    {
        Cameras.Add(camera);
        camera.Connected = true;
        return camera;
    }

    protected ETHCameraG1 Camera(uint Id)
    {
        return Connect(new ETHCameraG1 { CameraId = Id });
    }

    protected ETHG1FilterWheel Wheel(ETHG1FilterWheel wheel = null)
    {
        wheel = wheel ?? new ETHG1FilterWheel();
        Wheels.Add(wheel);
        wheel.Connected = true;
        return wheel;
    }

    protected static int[,] Expose(ETHCameraG1 camera, double Seconds, bool Light)
    {
        camera.StartExposure(Seconds, Light);
        WaitFor(() => camera.ImageReady);
        return (int[,])camera.ImageArray;
    }

    protected static void WaitFor(Func<bool> Condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!Condition())
        {
            Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
            Thread.Sleep(10);
        }
    }

    protected static double Mean(int[,] Image)
    {
        double sum = 0;
        foreach (int pixel in Image)
            sum += pixel;
        return sum / Image.Length;
    }

    protected static string Setting(string DeviceType, string DriverId, string Name)
    {
        using (Profile profile = new Profile())
        {
            profile.DeviceType = DeviceType;
            return profile.GetValue(DriverId, Name, "");
        }
    }

    /// <summary>
    /// Shows a driver's setup dialog; once its form of type T is up, Fill acts on it as a user
    /// would and closes it.
    /// </summary>
    protected static void WithDialog<T>(Action ShowDialog, Action<T> Fill) where T : Form
    {
        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 })
        {
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                    if (form is T && form.Visible)
                    {
                        timer.Stop();
                        Fill((T)form);
                        return;
                    }
            };
            timer.Start();
            ShowDialog();
        }
    }

    public void Dispose()
    {
        foreach (ETHG1FilterWheel wheel in Wheels)
            wheel.Connected = false;
        foreach (ETHCameraG1 camera in Cameras)
            camera.Connected = false;
    }
}

/// <summary>
/// Passes every call on to the device stand-in, recording the guide moves and filters sent,
/// which the drivers never read back.
/// </summary>
public class RecordingDriver : CDriverCCDandETH
{
    public readonly List<string> Calls = new List<string>();

    public override byte _MoveTelescope(UInt64 Handle, Int16 RADurationMs, Int16 DecDurationMs)
    {
        lock (Calls)
            Calls.Add("move " + RADurationMs + " " + DecDurationMs);
        return base._MoveTelescope(Handle, RADurationMs, DecDurationMs);
    }

    public override byte _SetFilter(UInt64 Handle, UInt32 Index)
    {
        lock (Calls)
            Calls.Add("filter " + Index);
        return base._SetFilter(Handle, Index);
    }
}
