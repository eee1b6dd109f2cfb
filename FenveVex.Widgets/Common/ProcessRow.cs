namespace FenveVex.Widgets.Common;

/// <summary>One process row for Task Manager-style lists.</summary>
public sealed record ProcessRow(string Name, string ValueText);
