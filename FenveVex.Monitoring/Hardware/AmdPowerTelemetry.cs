/*
 * Reads AMD GPU chip and board power through the ADL library. On the first Read it creates an ADL
 * context and builds a map from adapter name to the first present adapter index. Each later Read
 * queries that adapter's performance log and keeps the two power entries that are supported and
 * above zero. Read and Dispose share one lock, so a poll on a timer thread cannot interleave with
 * disposal. Once any step fails, the instance marks itself unavailable and returns empty lists
 * from then on.
 */
using System.Runtime.InteropServices;
using FenveVex.Core.Diagnostics;
using FenveVex.Core.Models;
using LibreHardwareMonitor.Hardware;

namespace FenveVex.Monitoring.Hardware;

/// <summary>
/// AMD GPU chip (ASIC) and total board power from the AMD display driver's ADL performance log.
/// Windows-only; where the driver library is missing it reads nothing. Never throws.
/// </summary>
public sealed class AmdPowerTelemetry : IDisposable
{
    /// <summary>
    /// MaxPath and MaxSensors set the sizes of the marshalled strings and sensor array; they must
    /// match the native struct layouts or every field after them is read at the wrong offset.
    /// </summary>
    private const int AdlOk = 0, MaxPath = 256, MaxSensors = 256;
    /// <summary>
    /// Positions in the performance log's sensor array of the two power entries this class reports.
    /// </summary>
    private const int PmLogAsicPower = 23, PmLogBoardPower = 73;

    private readonly object _gate = new();
    private IntPtr _context;
    /// <summary>
    /// Starts true off Windows, so Read returns an empty list there without touching the native
    /// library.
    /// </summary>
    private bool _unavailable = !OperatingSystem.IsWindows();
    /// <summary>
    /// Stays null until Open succeeds; Read's null check is what triggers the lazy open.
    /// </summary>
    private Dictionary<string, int>? _adapters;
    private bool _disposed;

    /// <summary>The chip and board power of <paramref name="gpu"/>, matched to an ADL adapter by name.</summary>
    public IReadOnlyList<SensorReading> Read(IHardware gpu)
    {
        lock (_gate)
        {
            // After Dispose the context has been destroyed, so reads stop here instead of passing
            // it back to the library.
            if (_unavailable || _disposed) return Array.Empty<SensorReading>();
            try
            {
                if (_adapters is null && !Open()) return Array.Empty<SensorReading>();
                // Both sides are trimmed and the map ignores case, so a hardware name with
                // trailing spaces or different casing still finds its adapter.
                if (!_adapters!.TryGetValue(gpu.Name.Trim(), out var index)) return Array.Empty<SensorReading>();

                // Size tells the library how large the struct is, and the array must have exactly
                // MaxSensors entries because it is marshalled inline as a fixed-length block.
                var log = new PmLogDataOutput { Size = Marshal.SizeOf<PmLogDataOutput>(), Sensors = new PmLogSensor[MaxSensors] };
                if (ADL2_New_QueryPMLogData_Get(_context, index, ref log) != AdlOk) return Array.Empty<SensorReading>();

                var group = "GPU · " + gpu.Name;
                var result = new List<SensorReading>();
                // A supported entry reading 0 is left out, as is any entry flagged unsupported.
                if (log.Sensors[PmLogAsicPower] is { Supported: not 0, Value: > 0 } asic)
                    result.Add(new SensorReading(group, "ASIC / chip power", "power", asic.Value));
                if (log.Sensors[PmLogBoardPower] is { Supported: not 0, Value: > 0 } board)
                    result.Add(new SensorReading(group, "Total board power", "power", board.Value));
                return result;
            }
            catch (Exception ex)
            {
                // DllNotFoundException on machines without the AMD driver: not asked again.
                _unavailable = true;
                Log.Debug("AMD power telemetry unavailable: " + ex.Message);
                return Array.Empty<SensorReading>();
            }
        }
    }

    private bool Open()
    {
        // The adapter count is only asked for once a context exists, and a count of zero also
        // marks the library unavailable.
        if (ADL2_Main_Control_Create(Alloc, 1, out _context) != AdlOk
            || ADL2_Adapter_NumberOfAdapters_Get(_context, out var count) != AdlOk || count <= 0)
        {
            _unavailable = true;
            return false;
        }

        var size = Marshal.SizeOf<AdapterInfo>();
        // One unmanaged block holds count structs back to back, e.g. 3 adapters take 3 × size
        // bytes; the finally frees it on success and failure alike.
        var buffer = Marshal.AllocHGlobal(size * count);
        try
        {
            if (ADL2_Adapter_AdapterInfo_Get(_context, buffer, size * count) != AdlOk) { _unavailable = true; return false; }
            // One GPU appears once per display output; the first adapter index of each name is kept.
            _adapters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < count; i++)
            {
                // Entry i starts i × size bytes into the block.
                var info = Marshal.PtrToStructure<AdapterInfo>(buffer + i * size);
                // Adapters whose Present flag is 0 are skipped.
                if (info.Present != 0) _adapters.TryAdd(info.AdapterName.Trim(), info.AdapterIndex);
            }
            return true;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // Errors from destroying the context are swallowed so Dispose never throws; the
            // _disposed flag makes a second call return at once.
            try { if (_context != IntPtr.Zero) ADL2_Main_Control_Destroy(_context); } catch { }
            _context = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Kept in a static field so the delegate handed to native code is not garbage-collected while
    /// the library can still call it.
    /// </summary>
    private static readonly AdlMalloc Alloc = size => Marshal.AllocCoTaskMem(size);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IntPtr AdlMalloc(int size);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct AdapterInfo
    {
        public int Size;
        public int AdapterIndex;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)] public string Udid;
        public int BusNumber, DeviceNumber, FunctionNumber, VendorId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)] public string AdapterName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)] public string DisplayName;
        public int Present, Exist;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)] public string DriverPath;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)] public string DriverPathExt;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)] public string PnpString;
        public int OsDisplayIndex;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PmLogSensor { public int Supported, Value; }

    /// <summary>
    /// Size comes first, followed by the whole sensor array laid out inline.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PmLogDataOutput
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxSensors)] public PmLogSensor[] Sensors;
    }

    [DllImport("atiadlxx.dll")] private static extern int ADL2_Main_Control_Create(AdlMalloc callback, int enumConnectedAdapters, out IntPtr context);
    [DllImport("atiadlxx.dll")] private static extern int ADL2_Main_Control_Destroy(IntPtr context);
    [DllImport("atiadlxx.dll")] private static extern int ADL2_Adapter_NumberOfAdapters_Get(IntPtr context, out int count);
    [DllImport("atiadlxx.dll")] private static extern int ADL2_Adapter_AdapterInfo_Get(IntPtr context, IntPtr info, int size);
    [DllImport("atiadlxx.dll")] private static extern int ADL2_New_QueryPMLogData_Get(IntPtr context, int adapterIndex, ref PmLogDataOutput output);
}
