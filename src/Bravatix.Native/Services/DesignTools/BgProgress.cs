/*
 * Carries one background-removal progress step as a percentage and a message.
 */
using System;

namespace Bravatix.Native.Services.DesignTools;

/// <summary>Progress update dari proses background removal.</summary>
public sealed class BgProgress
{
    public int Percent { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// Clamps the percentage to 0–100, so 150 becomes 100 and -5 becomes 0.
    /// </summary>
    public BgProgress(int percent, string message) { Percent = Math.Clamp(percent, 0, 100); Message = message; }
}
