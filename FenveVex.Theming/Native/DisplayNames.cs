/*
 * Maps each active display source's GDI device name to its monitor's friendly name and device
 * path. The Windows display configuration API is asked for the buffer sizes, then for the active
 * paths; each path record is read at fixed byte offsets to get the adapter identifiers and source
 * and target ids. For each path, ReadName fills one raw request packet per name and reads the
 * UTF-16 text out of it. Keys compare case-insensitively and the first path for a source wins; any
 * failure returns whatever was gathered so far, possibly an empty map.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FenveVex.Theming.Native;

internal static class DisplayNames
{
    /// <summary>
    /// Restricts the query to paths currently in use.
    /// </summary>
    private const uint QdcOnlyActivePaths = 0x00000002;
    /// <summary>
    /// Request type codes written into the first field of each request packet.
    /// </summary>
    private const int GetSourceName = 1;
    private const int GetTargetName = 2;
    /// <summary>
    /// Byte sizes of the unmanaged records and packets; buffers are allocated and walked with these
    /// strides.
    /// </summary>
    private const int PathInfoSize = 72;
    private const int ModeInfoSize = 64;
    private const int SourceNameSize = 84;
    private const int TargetNameSize = 420;
    private const int TargetFriendlyNameOffset = 36;
    private const int TargetDevicePathOffset = 164;

    public static IReadOnlyDictionary<string, (string Friendly, string Monitor)> ByGdiDeviceName()
    {
        var names = new Dictionary<string, (string Friendly, string Monitor)>(StringComparer.OrdinalIgnoreCase);
        nint paths = IntPtr.Zero;
        nint modes = IntPtr.Zero;
        try
        {
            // A non-zero return is an error status; with no active paths there is nothing to name.
            if (GetDisplayConfigBufferSizes(QdcOnlyActivePaths, out uint pathCount, out uint modeCount) != 0 || pathCount == 0)
            {
                return names;
            }

            paths = Marshal.AllocHGlobal((int)pathCount * PathInfoSize);
            // At least one mode record is allocated so the buffer is never zero-sized.
            modes = Marshal.AllocHGlobal((int)Math.Max(1, modeCount) * ModeInfoSize);
            // The counts are passed by ref and may shrink, so the loop below uses the count this
            // call returns.
            if (QueryDisplayConfig(QdcOnlyActivePaths, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero) != 0)
            {
                return names;
            }

            for (int i = 0; i < pathCount; i++)
            {
                nint p = paths + i * PathInfoSize;
                // Each adapter identifier is split into a low unsigned and a high signed half, and
                // both are copied unchanged into the request packets.
                uint sourceAdapterLow = unchecked((uint)Marshal.ReadInt32(p, 0));
                int sourceAdapterHigh = Marshal.ReadInt32(p, 4);
                uint sourceId = unchecked((uint)Marshal.ReadInt32(p, 8));
                uint targetAdapterLow = unchecked((uint)Marshal.ReadInt32(p, 20));
                int targetAdapterHigh = Marshal.ReadInt32(p, 24);
                uint targetId = unchecked((uint)Marshal.ReadInt32(p, 28));

                string gdi = ReadName(GetSourceName, SourceNameSize, sourceAdapterLow, sourceAdapterHigh, sourceId, 20, 32);
                string friendly = ReadName(GetTargetName, TargetNameSize, targetAdapterLow, targetAdapterHigh, targetId, TargetFriendlyNameOffset, ModeInfoSize);
                string monitor = ReadName(GetTargetName, TargetNameSize, targetAdapterLow, targetAdapterHigh, targetId, TargetDevicePathOffset, 128);
                // Blank names are skipped, and a source that shows up on several paths keeps the
                // names from its first path.
                if (!string.IsNullOrWhiteSpace(gdi) && !names.ContainsKey(gdi))
                {
                    // Null names from failed requests become empty strings, so callers always get
                    // non-null values.
                    names[gdi] = ((friendly ?? string.Empty).Trim(), (monitor ?? string.Empty).Trim());
                }
            }
        }
        catch
        {
            // Best effort: return whatever was collected.
        }
        finally
        {
            if (paths != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(paths);
            }

            if (modes != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(modes);
            }
        }
        return names;
    }

    /// <summary>
    /// Returns null when the device-info call fails; otherwise the string at nameOffset, read for
    /// up to maxChars characters and cut at its first NUL.
    /// </summary>
    private static string ReadName(int type, int size, uint adapterLow, int adapterHigh, uint id, int nameOffset, int maxChars)
    {
        nint name = Marshal.AllocHGlobal(size);
        try
        {
            // Zeroing the whole packet leaves no stale bytes in the fields the header writes below
            // do not set.
            for (int i = 0; i < size; i++)
            {
                Marshal.WriteByte(name, i, 0);
            }

            // Header layout: request type, packet size, adapter identifier low and high, then the
            // source or target id.
            Marshal.WriteInt32(name, 0, type);
            Marshal.WriteInt32(name, 4, size);
            Marshal.WriteInt32(name, 8, (int)adapterLow);
            Marshal.WriteInt32(name, 12, adapterHigh);
            Marshal.WriteInt32(name, 16, (int)id);
            if (DisplayConfigGetDeviceInfo(name) != 0)
            {
                return null;
            }

            string value = Marshal.PtrToStringUni(name + nameOffset, maxChars);
            // The fixed-length read may include padding after the name, so everything from the
            // first NUL on is dropped.
            int terminator = value?.IndexOf('\0') ?? -1;
            return terminator >= 0 ? value.Substring(0, terminator) : value;
        }
        finally
        {
            Marshal.FreeHGlobal(name);
        }
    }

    [DllImport("user32.dll")] private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);
    [DllImport("user32.dll")] private static extern int QueryDisplayConfig(uint flags, ref uint numPathArrayElements, nint pathArray, ref uint numModeInfoArrayElements, nint modeInfoArray, nint currentTopologyId);
    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(nint requestPacket);
}
