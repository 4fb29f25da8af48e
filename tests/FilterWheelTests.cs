/*
 * A connected wheel takes its filter names and focus offsets from the camera. Its position is sent
 * with the camera's next light frame, which a RecordingDriver captures.
 */
using System;
using ASCOM.RenlaBex;
using Xunit;

public class FilterWheelTests : DriverTest
{
    [Fact]
    public void ConnectingListsTheCamerasFilters()
    {
        ETHG1FilterWheel wheel = new ETHG1FilterWheel();
        // While unconnected, the wheel reports a one-entry placeholder list.
        Assert.Equal(new[] { "<no filters>" }, wheel.Names);
        Wheel(wheel);
        Assert.Equal(new[] { "Luminance", "Red", "Green", "Blue", "H-alpha" }, wheel.Names);
        Assert.Equal(new[] { 0, 12, 8, -6, 25 }, wheel.FocusOffsets);
    }

    [Fact]
    public void PositionSelectsTheFilterOfTheCamerasNextLightFrame()
    {
        ETHCameraG1 camera = Camera(Mono);
        RecordingDriver driver = new RecordingDriver();
        camera.Driver = driver;
        ETHG1FilterWheel wheel = Wheel();
        wheel.Position = 3;
        wheel.Position = 5;   // out of range: ignored
        wheel.Position = -1;
        Assert.Equal(3, wheel.Position);
        Expose(camera, 0.05, false);   // a dark frame takes no filter
        Expose(camera, 0.05, true);
        wheel.Connected = false;
        Expose(camera, 0.05, true);    // nor a frame with no wheel connected
        // Only the light frame taken while the wheel was connected sent a filter.
        Assert.Equal(new[] { "filter 3" }, driver.Calls);
        Assert.Throws<Exception>(() => wheel.Position = 1);
    }
}
