/*
 * Each test opens a driver's setup dialog through WithDialog, sets its controls as a user would,
 * and closes it with OK or Cancel. It then checks the driver instance and the stored profile
 * values. OK must update the open camera and write the profile, so that a freshly connected driver
 * reads the same choices back. Cancel must leave the profile untouched. The base constructor
 * re-registers both drivers, so each test starts with no stored settings.
 */
using ASCOM.RenlaBex;
using Xunit;

public class SetupDialogTests : DriverTest
{
    [Fact]
    public void OkAppliesAndSavesWhatWasEntered()
    {
        ETHCameraG1 camera = new ETHCameraG1();
        WithDialog<SetupDialogForm>(camera.SetupDialog, form =>
        {
            form.textBoxCameraID.Text = Colour.ToString();
            form.buttonCameraBrowse.PerformClick();   // probes the camera for its modes and limits
            form.comboReadMode.SelectedIndex = 1;
            form.numericUpDownCoolerSpeed.Value = 7;
            form.numericUpDownPreflash.Value = 1.5m;
            form.numericUpDownPreflashNumDelete.Value = 3;
            form.trackBarHeating.Value = 4;
            form.numericUpDownGain.Value = 250;
            form.numericUpDownFan.Value = 1;
            form.buttonOK.PerformClick();
        });
        // OK takes effect on the same instance that showed the dialog, not only in the profile.
        Assert.Equal(Colour, camera.CameraId);
        Assert.Equal(1, camera.ReadoutMode);
        Assert.Equal("7", Setting("Camera", CameraDriverId, "cooler speed"));
        Assert.Equal("1.5", Setting("Camera", CameraDriverId, "preflash"));
        Assert.Equal("3", Setting("Camera", CameraDriverId, "preflash num delete"));
        Assert.Equal("4", Setting("Camera", CameraDriverId, "heating_int2"));
        Assert.Equal("1", Setting("Camera", CameraDriverId, "fan control int2"));

        // A new instance loads its settings from the profile when connected; the gain is checked
        // only here, not as a raw setting.
        ETHCameraG1 loaded = Connect(new ETHCameraG1());
        Assert.Equal(Colour, loaded.CameraId);
        Assert.Equal(1, loaded.ReadoutMode);
        Assert.Equal(250, loaded.Gain);
    }

    [Fact]
    public void CancelChangesNothing()
    {
        WithDialog<SetupDialogForm>(new ETHCameraG1().SetupDialog, form =>
        {
            form.textBoxCameraID.Text = Colour.ToString();
            form.numericUpDownCoolerSpeed.Value = 9;
            form.buttonCancel.PerformClick();
        });
        // Setting returns "" when nothing is stored, so these show that Cancel wrote no value at
        // all.
        Assert.Equal("", Setting("Camera", CameraDriverId, "camera id"));
        Assert.Equal("", Setting("Camera", CameraDriverId, "cooler speed"));
    }

    [Fact]
    public void WheelDialogSavesTheCameraIdOnOkAndKeepsItOnCancel()
    {
        WithDialog<WheelSetupDialogForm>(new ETHG1FilterWheel().SetupDialog, form =>
        {
            form.textBoxCameraID.Text = Colour.ToString();
            form.buttonOK.PerformClick();
        });
        // 5678 is Colour written as text; the Cancel in the second dialog must not overwrite it
        // with Mono.
        Assert.Equal("5678", Setting("FilterWheel", WheelDriverId, "camera id"));
        WithDialog<WheelSetupDialogForm>(new ETHG1FilterWheel().SetupDialog, form =>
        {
            form.textBoxCameraID.Text = Mono.ToString();
            form.buttonCancel.PerformClick();
        });
        Assert.Equal("5678", Setting("FilterWheel", WheelDriverId, "camera id"));
    }
}
