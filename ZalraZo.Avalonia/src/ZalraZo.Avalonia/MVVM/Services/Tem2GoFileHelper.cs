/*
 * Recursively renames Tx and Rx .ralnevan files under a root folder to .txstb and .rxstb,
 * overwriting any existing target. The Tx pass runs before the Rx pass. A move error for one file
 * is appended to the caller's list instead of stopping the run, and a missing root does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZalraZo.Avalonia.MVVM.Services;

public static class Tem2GoFileHelper
{
    public static void RenameTxRxFiles(string rootDirectory, IList<string> failures)
    {
        if (!Directory.Exists(rootDirectory))
            return;

        RenameFilesMatchingPattern(rootDirectory, "*_Tx.ralnevan", ".txstb", failures);
        RenameFilesMatchingPattern(rootDirectory, "*_Rx.ralnevan", ".rxstb", failures);
    }

    private static void RenameFilesMatchingPattern(
        string rootDirectory,
        string searchPattern,
        string replacementExtension,
        IList<string> failures)
    {
        foreach (var originalPath in Directory.EnumerateFiles(rootDirectory, searchPattern, SearchOption.AllDirectories))
        {
            // GetRenamedPath returns null for names it will not rename, and those files are left
            // in place.
            var renamedPath = GetRenamedPath(originalPath, replacementExtension);
            if (string.IsNullOrWhiteSpace(renamedPath))
                continue;

            try
            {
                // With overwrite set, an existing file at the target path is replaced.
                File.Move(originalPath, renamedPath, overwrite: true);
            }
            catch (Exception ex)
            {
                failures.Add($"{originalPath}: {ex.Message}");
            }
        }
    }

    private static string? GetRenamedPath(string originalPath, string replacementExtension)
    {
        if (string.IsNullOrWhiteSpace(originalPath))
            return null;

        var directory = Path.GetDirectoryName(originalPath) ?? string.Empty;
        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(originalPath);

        if (string.IsNullOrWhiteSpace(fileNameWithoutExtension))
            return null;

        // The suffix is checked again, ignoring case. For example, S1_Tx.ralnevan becomes
        // S1_Tx.txstb in the same folder, keeping the _Tx part.
        if (fileNameWithoutExtension.EndsWith("_Tx", StringComparison.OrdinalIgnoreCase) ||
            fileNameWithoutExtension.EndsWith("_Rx", StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(directory, fileNameWithoutExtension + replacementExtension);
        }

        return null;
    }
}
