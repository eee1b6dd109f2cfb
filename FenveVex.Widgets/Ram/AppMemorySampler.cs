/*
 * Builds the list of apps using the most memory. Sample reads each running process's working set
 * and a parent map from a Toolhelp snapshot, then Group folds the processes into one row per app.
 * WebView2 helper processes are credited to their nearest non-WebView2 ancestor, so embedded
 * browser memory counts toward the app that hosts it. Rows are ranked by summed bytes, cut to the
 * requested count, and list which executables each row contains.
 */
using System.Runtime.InteropServices;
using FenveVex.Core.Units;

namespace FenveVex.Widgets.Ram;

public sealed record AppMemoryRow(string Name, string ValueText, string Details);

internal static class AppMemorySampler
{
    internal static IReadOnlyList<AppMemoryRow> Group(IReadOnlyList<MemoryProcess> processes, int count)
    {
        var byId = processes.ToDictionary(p => p.Id);
        var groups = new Dictionary<string, List<MemoryProcess>>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in processes)
        {
            if (process.Name.Equals("Idle", StringComparison.OrdinalIgnoreCase)) continue;
            // The seen set stops the parent walk if the parent ids form a cycle.
            var owner = process; var seen = new HashSet<int> { process.Id };
            // Climbs only while the current owner is msedgewebview2 and its parent is in the list.
            // Without such a parent, the process stays grouped under msedgewebview2 itself.
            while (owner.Name.Equals("msedgewebview2", StringComparison.OrdinalIgnoreCase)
                   && byId.TryGetValue(owner.ParentId, out var parent) && seen.Add(parent.Id)) owner = parent;
            // The key is case-insensitive and keeps the casing of the first owner name seen.
            if (!groups.TryGetValue(owner.Name, out var group)) groups[owner.Name] = group = [];
            group.Add(process);
        }

        // Details list the owner's own executable first, then the rest alphabetically. For
        // example, two app and three msedgewebview2 processes under owner app give "app.exe ×2 ·
        // msedgewebview2.exe ×3".
        return groups.OrderByDescending(g => g.Value.Sum(p => p.Bytes)).Take(count).Select(g =>
            new AppMemoryRow(FriendlyName(g.Key), UnitFormat.Bytes(g.Value.Sum(p => p.Bytes)),
                string.Join(" · ", g.Value.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(gp => gp.Key.Equals(g.Key, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(gp => gp.Key)
                    .Select(gp => $"{gp.Key}.exe ×{gp.Count()}")))).ToList();
    }

    /// <summary>
    /// Matches on lowercased names; unmatched names are shown unchanged.
    /// </summary>
    private static string FriendlyName(string name) => name.ToLowerInvariant() switch
    {
        "searchhost" => "Windows Search",
        "whatsapp.root" => "WhatsApp",
        "msedgewebview2" => "WebView2 (owner unavailable)",
        "svchost" => "Windows services",
        "brave" => "Brave",
        _ => name
    };

    internal static IReadOnlyList<AppMemoryRow> Sample(int count)
    {
        var parents = new Dictionary<int, int>();
        var snapshot = CreateToolhelp32Snapshot(0x00000002, 0);
        // If the snapshot fails, the parent map stays empty, so every ParentId below defaults to
        // 0.
        if (snapshot != new IntPtr(-1))
        {
            try
            {
                // Size must be set before the first call so the API knows the structure length.
                var entry = new ProcessEntry { Size = (uint)Marshal.SizeOf<ProcessEntry>() };
                if (Process32First(snapshot, ref entry))
                {
                    do parents[(int)entry.Id] = (int)entry.ParentId;
                    while (Process32Next(snapshot, ref entry));
                }
            }
            finally { CloseHandle(snapshot); }
        }

        var values = new List<MemoryProcess>();
        foreach (var p in System.Diagnostics.Process.GetProcesses())
        {
            using (p)
            {
                // A process whose properties throw when read is left out.
                try { values.Add(new MemoryProcess(p.Id, parents.GetValueOrDefault(p.Id), p.ProcessName, p.WorkingSet64)); } catch {}
            }
        }
        return Group(values, count);
    }

    /// <summary>
    /// Mirrors the native process entry layout; only Id and ParentId are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        public uint Size;
        public uint Usage;
        public uint Id;
        public nuint DefaultHeap;
        public uint ModuleId;
        public uint Threads;
        public uint ParentId;
        public int Priority;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint id);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32First(IntPtr snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32Next(IntPtr snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
