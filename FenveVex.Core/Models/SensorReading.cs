namespace FenveVex.Core.Models;

/// <summary>One sensor channel: its hardware Group, its sensor Name, its metric Kind
/// and its current value.</summary>
public sealed record SensorReading(string Group, string Name, string Kind, double Value);
