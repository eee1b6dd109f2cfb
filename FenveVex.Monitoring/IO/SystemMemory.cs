/*
 * Reads the OS memory status through GlobalMemoryStatusEx and turns it into a RamReading: used RAM
 * is total minus available, and virtual memory is the commit charge. Read returns null off
 * Windows, on a failed call, or on any exception.
 */
using System.Runtime.InteropServices;
using FenveVex.Core.Models;

namespace FenveVex.Monitoring.IO;

/// <summary>The OS memory status (GlobalMemoryStatusEx): RAM, and the commit charge as virtual memory.</summary>
public static class SystemMemory
{
    /// <summary>Null when the status cannot be read (e.g. not on Windows); never throws.</summary>
    public static RamReading? Read()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // GlobalMemoryStatusEx requires Length to hold the struct's size before the call.
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            if (!GlobalMemoryStatusEx(ref status)) return null;
            // For example, 16 GiB total with 6 GiB available reports 10 GiB used.
            double total = status.TotalPhys, free = status.AvailPhys;
            return new RamReading(total - free, total, status.MemoryLoad, free,
                (double)status.TotalPageFile - status.AvailPageFile, status.TotalPageFile);
        }
        catch { return null; }
    }

    /// <summary>
    /// Field order and widths must match the native MEMORYSTATUSEX; the unread trailing fields
    /// still give it its full size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}
