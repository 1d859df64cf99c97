/*
 * Maps IxnetoLevel to OTLP severity numbers and texts, and parses level names. Unlisted values
 * fall through to Fatal's 21 and "FATAL".
 */
using System;

namespace Ixneto;

internal static class LevelInfo
{
    /// <summary>
    /// These are the first numbers of the OTLP TRACE through FATAL severity ranges.
    /// </summary>
    public static int SeverityNumber(IxnetoLevel l) => l switch
    {
        IxnetoLevel.Trace => 1,
        IxnetoLevel.Debug => 5,
        IxnetoLevel.Info => 9,
        IxnetoLevel.Warn => 13,
        IxnetoLevel.Error => 17,
        _ => 21
    };

    public static string SeverityText(IxnetoLevel l) => l switch
    {
        IxnetoLevel.Trace => "TRACE",
        IxnetoLevel.Debug => "DEBUG",
        IxnetoLevel.Info => "INFO",
        IxnetoLevel.Warn => "WARN",
        IxnetoLevel.Error => "ERROR",
        _ => "FATAL"
    };

    public static bool TryParse(string? s, out IxnetoLevel level)
    {
        // On failure the level is Info and the result is false.
        level = IxnetoLevel.Info;
        if (s == null) return false;
        // Matching trims and ignores case, and also accepts "information", "warning" and
        // "critical".
        switch (s.Trim().ToLowerInvariant())
        {
            case "trace": level = IxnetoLevel.Trace; return true;
            case "debug": level = IxnetoLevel.Debug; return true;
            case "info": case "information": level = IxnetoLevel.Info; return true;
            case "warn": case "warning": level = IxnetoLevel.Warn; return true;
            case "error": level = IxnetoLevel.Error; return true;
            case "fatal": case "critical": level = IxnetoLevel.Fatal; return true;
            default: return false;
        }
    }
}
