/*
 * Declares cdecl entry points into the native camera library and pairs most of them with a public
 * virtual instance method of the same name prefixed by an underscore. Most of these calls take the
 * UInt64 handle that Initialize returns. Code that holds a CDriverCCDandETH reference calls the
 * virtual methods, so a subclass can replace a single native call while the other calls still
 * reach the library. Most calls return a byte status, and the filter wheel in this document reads
 * 0 as failure. Enumerate has no wrapper, and _AbortExposure has no import behind it. CDriverCMOS
 * derives without overriding anything, so it reaches the same native functions.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace ASCOM.RenlaBex
{

/// <summary>
/// The static imports stay public, so they can be called without an instance, which bypasses any
/// override of the matching underscore method.
/// </summary>
public class CDriverCCDandETH
{
	/// <summary>
	/// Every import below resolves against this one library name. The loader looks it up when the
	/// first import is called, so a missing library raises DllNotFoundException at that call rather
	/// than when the type is loaded.
	/// </summary>
	private const string CameraDriverDllName = "gxeth.dll";
	
	/// <summary>
	/// IntPtr keeps the window handle the same size as a native pointer in both 32-bit and 64-bit
	/// processes.
	/// </summary>
	[DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
	public static extern void RegisterNotifyHWND(UInt64 Handle, IntPtr HWND);

	/// <summary>
	/// The id has the same UInt32 type that Enumerate's callback receives. The returned handle is
	/// the first argument of almost every other call here and is given back through Release.
	/// </summary>
	[DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
	public static extern UInt64 Initialize(UInt32 Id);                // Returns handle.

    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern byte ReadPowerUtilization(UInt64 Handle, out Single Utilization);

    /// <summary>
    /// Without the Cdecl attribute, the function pointer that the marshaller builds from this
    /// delegate would default to the platform convention and not match the other imports.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void EnumCallBack(UInt32 Id);

	[DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
	public static extern void Release( UInt64 Handle);
	
	/// <summary>
	/// The marshaller turns the delegate into a native function pointer but does not keep the
	/// delegate alive. The caller must therefore keep a reference to it for as long as native code
	/// may still call it.
	/// </summary>
	[DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
	public static extern void Enumerate( EnumCallBack e);
	
	[DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
	public static extern byte GetBooleanParameter(UInt64 Handle, UInt32 Index, out byte Value);
	
	[DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
	public static extern byte GetIntegerParameter(UInt64 Handle, UInt32 Index, out UInt32 Value);

	/// <summary>
	/// With CharSet.Ansi, the StringBuilder is passed as a caller-owned char buffer that the native
	/// side fills. String_HIGH is sent alongside it, and the filter wheel passes 255 with a builder
	/// of capacity 256.
	/// </summary>
	[DllImport(CameraDriverDllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
	public static extern byte GetStringParameter(UInt64 Handle, UInt32 Index, Int32 String_HIGH, StringBuilder String);
	
	[DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
	public static extern byte GetValue(UInt64 Handle, UInt32 Index, out Single Value);

    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ClearSensor(UInt64 Handle);

    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Open(UInt64 Handle);

    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Close(UInt64 Handle);

    /// <summary>
    /// BeginExposure and EndExposure take no exposure time or window, unlike StartExposure and
    /// GetImageExposure.
    /// </summary>
    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void BeginExposure(UInt64 Handle, byte UseShutter);

    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void EndExposure(UInt64 Handle, byte UseShutter, byte AbortData);

    /// <summary>
    /// A UInt16 array is blittable, so it is passed as a pointer to its first element without
    /// copying. Pixels the native code writes therefore land directly in the caller's array.
    /// </summary>
    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern byte GetImage(UInt64 Handle, Int32 x, Int32 y, Int32 w, Int32 d, UInt32 BufferLen, UInt16[] BufferAdr);

    /// <summary>
    /// ReadImage uses the same buffer passing as GetImage but takes no window arguments.
    /// </summary>
    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern byte ReadImage(UInt64 Handle, UInt32 BufferLen, UInt16[] BufferAdr);

    /// <summary>
    /// StartExposure takes the same x, y, w, d window as GetImage plus the exposure time and
    /// shutter flag, but no buffer.
    /// </summary>
    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern byte StartExposure(UInt64 Handle, Double ExpTime, byte UseShutter, Int32 x, Int32 y, Int32 w, Int32 d);

    /// <summary>
    /// GetImageExposure combines StartExposure's arguments and GetImage's buffer in a single call.
    /// </summary>
    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern byte GetImageExposure(UInt64 Handle, Double ExpTime, byte UseShutter, Int32 x, Int32 y, Int32 w, Int32 d, UInt32 BufferLen, UInt16[] BufferAdr);

    /// <summary>
    /// The filter wheel calls this for indices 0 up to the filter count minus one. The name arrives
    /// in the StringBuilder, while Color and Offest come back as out values.
    /// </summary>
    [DllImport(CameraDriverDllName, CharSet=CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern byte EnumerateFilters2(UInt64 Handle, UInt32 Index, Int32 String_HIGH, StringBuilder String, out UInt32 Color, out Int32 Offest);

    /// <summary>
    /// Here the index is Int32, matching SetReadMode's Mode, whereas EnumerateFilters2 takes a
    /// UInt32 index.
    /// </summary>
    [DllImport(CameraDriverDllName, CharSet=CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern byte EnumerateReadModes(UInt64 Handle, Int32 Index, Int32 String_HIGH, StringBuilder String);

    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern byte SetReadMode(UInt64 Handle, Int32 Mode);

    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern byte SetBinning(UInt64 Handle, UInt32 x, UInt32 y);

    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern byte SetFilter(UInt64 Handle, UInt32 Index);

    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SetTemperature(UInt64 Handle, Single Temperature);

    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SetGain(UInt64 Handle, UInt32 gain);

    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SetTemperatureRamp(UInt64 Handle, Single TemperatureRamp);

    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern byte SetWindowHeating(UInt64 Handle, byte On);

    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern byte SetPreflash(UInt64 Handle, Double PreflashTime, UInt32 ClearNum);

    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern byte SetFan(UInt64 Handle, byte On);

    /// <summary>
    /// Both durations are Int16, so a single call can request at most 32767 ms per axis.
    /// </summary>
    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern byte MoveTelescope(UInt64 Handle, Int16 RADurationMs, Int16 DecDurationMs);

    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern byte MoveInProgress(UInt64 Handle, out byte Moving);

    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Configure(UInt64 Handle, IntPtr h);

    /// <summary>
    /// ImageReady and MoveInProgress each report two things, the call status and the out flag. A
    /// caller has to check both, as the filter wheel does for the connection flag.
    /// </summary>
    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern byte ImageReady(UInt64 Handle, out byte Ready);

    /// <summary>
    /// The time arrives as separate integer fields, with the seconds as a Double that can carry a
    /// fraction.
    /// </summary>
    [DllImport(CameraDriverDllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern byte GetImageTimeStamp(UInt64 Handle, out Int32 Year, out Int32 Month, out Int32 Day, out Int32 Hour, out Int32 Minute, out Double Second);

    // virtual methods
    public virtual void _RegisterNotifyHWND(UInt64 Handle, IntPtr HWND) { RegisterNotifyHWND(Handle, HWND); }
    /// <summary>
    /// Each wrapper passes its arguments unchanged to the static import of the same name and
    /// returns its result. Overriding one in a subclass therefore changes only that call.
    /// </summary>
    public virtual UInt64 _Initialize(UInt32 Id) { return Initialize(Id); }
    public virtual byte _ReadPowerUtilization(UInt64 Handle, out Single Utilization) { return ReadPowerUtilization(Handle, out Utilization); }
    public virtual void _Release(UInt64 Handle) { Release(Handle); }
	public virtual byte _GetBooleanParameter(UInt64 Handle, UInt32 Index, out byte Value) { return GetBooleanParameter(Handle, Index, out Value); }
	public virtual byte _GetIntegerParameter(UInt64 Handle, UInt32 Index, out UInt32 Value) { return GetIntegerParameter(Handle, Index, out Value); }
	public virtual byte _GetStringParameter(UInt64 Handle, UInt32 Index, Int32 String_HIGH, StringBuilder String) { return GetStringParameter(Handle, Index, String_HIGH, String); }
	public virtual byte _GetValue(UInt64 Handle, UInt32 Index, out Single Value) { return GetValue(Handle, Index, out Value); }
    public virtual void _ClearSensor(UInt64 Handle) { ClearSensor(Handle); }
    public virtual void _Open(UInt64 Handle) { Open(Handle); }
    public virtual void _Close(UInt64 Handle) { Close(Handle); }
    public virtual void _BeginExposure(UInt64 Handle, byte UseShutter) { BeginExposure(Handle, UseShutter); }
    public virtual void _EndExposure(UInt64 Handle, byte UseShutter, byte AbortData) { EndExposure(Handle, UseShutter, AbortData); }
    public virtual byte _GetImage(UInt64 Handle, Int32 x, Int32 y, Int32 w, Int32 d, UInt32 BufferLen, UInt16[] BufferAdr) { return GetImage(Handle, x, y, w, d, BufferLen, BufferAdr); }
    public virtual byte _ReadImage(UInt64 Handle, UInt32 BufferLen, UInt16[] BufferAdr) { return ReadImage(Handle, BufferLen, BufferAdr); }
    public virtual byte _StartExposure(UInt64 Handle, Double ExpTime, byte UseShutter, Int32 x, Int32 y, Int32 w, Int32 d) { return StartExposure(Handle, ExpTime, UseShutter, x, y, w, d); }
    public virtual byte _GetImageExposure(UInt64 Handle, Double ExpTime, byte UseShutter, Int32 x, Int32 y, Int32 w, Int32 d, UInt32 BufferLen, UInt16[] BufferAdr) { return GetImageExposure(Handle, ExpTime, UseShutter, x, y, w, d, BufferLen, BufferAdr); }
    public virtual byte _EnumerateFilters2(UInt64 Handle, UInt32 Index, Int32 String_HIGH, StringBuilder String, out UInt32 Color, out Int32 Offest) { return EnumerateFilters2(Handle, Index, String_HIGH, String, out Color, out Offest); }
    public virtual byte _EnumerateReadModes(UInt64 Handle, Int32 Index, Int32 String_HIGH, StringBuilder String) { return EnumerateReadModes(Handle, Index, String_HIGH, String); }
    public virtual byte _SetReadMode(UInt64 Handle, Int32 Mode) { return SetReadMode(Handle, Mode); }
    public virtual byte _SetBinning(UInt64 Handle, UInt32 x, UInt32 y) { return SetBinning(Handle, x, y); }
    public virtual byte _SetFilter(UInt64 Handle, UInt32 Index) { return SetFilter(Handle, Index); }
    public virtual void _SetTemperature(UInt64 Handle, Single Temperature) { SetTemperature(Handle, Temperature); }
    public virtual void _SetGain(UInt64 Handle, UInt32 gain) { SetGain(Handle, gain); }
    public virtual void _SetTemperatureRamp(UInt64 Handle, Single TemperatureRamp) { SetTemperatureRamp(Handle, TemperatureRamp); }
    public virtual byte _SetWindowHeating(UInt64 Handle, byte On) { return SetWindowHeating(Handle, On); }
    public virtual byte _SetPreflash(UInt64 Handle, Double PreflashTime, UInt32 ClearNum) { return SetPreflash(Handle, PreflashTime, ClearNum); }
    public virtual byte _SetFan(UInt64 Handle, byte On) { return SetFan(Handle, On); }
    public virtual byte _AbortExposure(UInt64 Handle, byte DownloadFlag) { return 0; }
    public virtual byte _MoveTelescope(UInt64 Handle, Int16 RADurationMs, Int16 DecDurationMs) { return MoveTelescope(Handle, RADurationMs, DecDurationMs); }
    public virtual byte _MoveInProgress(UInt64 Handle, out byte Moving) { return MoveInProgress(Handle, out Moving); }
    public virtual void _Configure(UInt64 Handle, IntPtr h) { Configure(Handle, h); }
    public virtual byte _ImageReady(UInt64 Handle, out byte Ready) { return ImageReady(Handle, out Ready); }
    public virtual byte _GetImageTimeStamp(UInt64 Handle, out Int32 Year, out Int32 Month, out Int32 Day, out Int32 Hour, out Int32 Minute, out Double Second) { return GetImageTimeStamp(Handle, out Year, out Month, out Day, out Hour, out Minute, out Second); }
}

   /// <summary>
   /// CDriverCMOS declares no members, so an instance behaves exactly like its base and calls the
   /// same native library.
   /// </summary>
   public class CDriverCMOS : CDriverCCDandETH
   {
   }
}
