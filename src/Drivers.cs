/*
 * Holds the Index numbers passed to the driver's parameter and value queries, grouped by name
 * prefix. The filter wheel passes gbpConnected to GetBooleanParameter and gipFilters to
 * GetIntegerParameter. The numbers are interpreted by the native library, so changing one makes a
 * query ask for a different item.
 */
namespace ASCOM.RenlaBex
{
    /// <summary>
    /// Holds constants only and no state, and this document never creates an instance.
    /// </summary>
    public class Drivers
    {
        /// <summary>
        /// The gbp group is read through GetBooleanParameter, where the filter wheel treats an out
        /// value of 0 as false.
        /// </summary>
        public const uint gbpConnected                 = 0;
        public const uint gbpSubFrame                  = 1;
        public const uint gbpReadModes                 = 2;
        public const uint gbpShutter                   = 3;
        public const uint gbpCooler                    = 4;
        public const uint gbpFan                       = 5;
        public const uint gbpFilters                   = 6;
        public const uint gbpGuide                     = 7;
        public const uint gbpWindowHeating             = 8;
        public const uint gbpPreflash                  = 9;
        /// <summary>
        /// The gbp values are not contiguous: 10 to 12 and 14 are absent, and later entries jump to
        /// 128, 256 and 65536. Code should not loop over a range assuming every index exists.
        /// </summary>
        public const uint gbpGain                      = 13;
        public const uint gbpReadBeforeClose           = 15;
        public const uint gbpGPS                       = 16;
        public const uint gbpRGB                       = 128;
        public const uint gbpCMY                       = 129;
        public const uint gbpCMYG                      = 130;
        public const uint gbpDebayerXOdd               = 131;
        public const uint gbpDebayerYOdd               = 132;
        public const uint gbpInterlaced                = 256;
        public const uint gbpReadPowerUtilization      = 65536;

        /// <summary>
        /// The gip group is read through GetIntegerParameter as UInt32. gipFilters gives the count
        /// the filter wheel sizes its name and offset arrays from.
        /// </summary>
        public const uint gipCameraId                  = 0;
        public const uint gipChipW                     = 1;
        public const uint gipChipD                     = 2;
        public const uint gipPixelW                    = 3;
        public const uint gipPixelD                    = 4;
        public const uint gipMaxBinningX               = 5;
        public const uint gipMaxBinningY               = 6;
        public const uint gipReadModes                 = 7;
        public const uint gipFilters                   = 8;
        public const uint gipMinimalExposure           = 9;
        public const uint gipMaximalExposure           = 10;
        public const uint gipMaximalMoveTime           = 11;
        public const uint gipDefaultReadMode           = 12;
        public const uint gipPreviewReadMode           = 13;
        public const uint gipMaxWindowHeating          = 14;
        public const uint gipMaxFan                    = 15;
        public const uint gipMaxGain                   = 16;
        public const uint gipMaxPossiblePixelValue     = 17;
        public const uint gipLineTime                  = 18;
        /// <summary>
        /// Firmware and driver versions are each read as three separate integer queries.
        /// </summary>
        public const uint gipFirmwareMajor             = 128;
        public const uint gipFirmwareMinor             = 129;
        public const uint gipFirmwareBuild             = 130;
        public const uint gipDriverMajor               = 131;
        public const uint gipDriverMinor               = 132;
        public const uint gipDriverBuild               = 133;

        /// <summary>
        /// The same small numbers repeat across groups; 0, for example, appears in all four. An
        /// index only identifies an item together with the method it is passed to.
        /// </summary>
        public const uint gspCameraDescription         = 0;
        public const uint gspManufacturer              = 1;
        public const uint gspCameraSerial              = 2;
        public const uint gspChipDescription           = 3;

        public const uint gvChipTemperature            = 0;
        public const uint gvHotTemperature             = 1;
        public const uint gvCameraTemperature          = 2;
        public const uint gvEnvironmentTemperature     = 3;
        /// <summary>
        /// The gv numbering skips 4 to 9 and 12 to 19.
        /// </summary>
        public const uint gvSupplyVoltage              = 10;
        public const uint gvPowerUtilization           = 11;
        public const uint gvADCGain                    = 20;

    }
}
