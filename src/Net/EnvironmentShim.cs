namespace EvroNex.Viewer.Net;

/// <summary>net48'de olmayan Environment.TickCount64.</summary>
internal static class EnvironmentShim
{
    extension(Environment)
    {
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }
}
