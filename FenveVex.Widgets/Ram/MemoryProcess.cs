namespace FenveVex.Widgets.Ram;

/// <summary>A process with its parent process id and memory use in bytes.</summary>
internal sealed record MemoryProcess(int Id, int ParentId, string Name, long Bytes);
