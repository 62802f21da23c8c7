/*
 * Recognises TEM2Go-family instrument strings by matching a trimmed value against a fixed alias
 * list.
 */
using System;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Helpers for classifying TEM2Go / GroundTEM Trek instrument type strings.
/// </summary>
public static class Tem2GoInstrumentClassifier
{
    private static readonly string[] Aliases =
    {
        "TEM2Go",
        "TEM2GO",
        "tem2go",
        "GroundTEMtrek",
        "GroundTEM Trek",
        "xTEM"
    };

    public static bool IsTem2GoInstrumentType(string instrumentType)
    {
        if (string.IsNullOrWhiteSpace(instrumentType))
            return false;

        // The comparison ignores case, so " groundtem trek " matches after trimming, and the three
        // TEM2Go spellings are equivalent.
        return Array.Exists(Aliases, alias => alias.Equals(instrumentType.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
