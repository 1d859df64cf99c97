/*
 * Six severity levels, numbered 0 to 5 in increasing severity.
 */
namespace Ixneto;

/// <summary>Log severity.</summary>
public enum IxnetoLevel
{
    Trace = 0, Debug = 1, Info = 2, Warn = 3, Error = 4, Fatal = 5,
}
