using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;
using ProductType = ZalraZo.Avalonia.MVVM.Services.DataConversion.Models.InstrumentType;

namespace ZalraZo.Avalonia.MVVM.Services.Instrument;

/// <summary>
/// Static helpers that tidy the folder a dual-box transfer lands in. They rename Tx/Rx files and
/// folders, place receiver companion files, and report raw leftovers. Rename failures are
/// collected, not thrown, so one bad file does not stop the rest.
/// </summary>
public static class DistributedInstrumentFileHelper
{
    /// <summary>The most leftover files named one by one in the warning.</summary>
    private const int MaxLeftoverFilesListed = 20;

    /// <summary>
    /// Matched against the end of the file name, ignoring case, so "track.NMEA" counts too.
    /// </summary>
    private static readonly string[] ReceiverAuxExtensions = { ".nmea", ".adc", ".log" };

    /// <summary>
    /// Renames the Tx/Rx ralnevan files found in the transferred data to their .txstb / .rxstb extensions,
    /// matching the stations-recorded-by-the-console-app convention. Failures are appended to
    /// <paramref name="failures"/> as "sourcePath: reason" so the caller can report everything.
    /// </summary>
    public static void RenameTxRxFiles(string rootDirectory, IList<string> failures)
    {
        if (!Directory.Exists(rootDirectory))
        {
            return;
        }

        // Only the extension is replaced and the _Tx/_Rx suffix stays, e.g. "P1_Tx.ralnevan"
        // becomes "P1_Tx.txstb". An existing file of that name is overwritten.
        RenameFilesMatchingPattern(rootDirectory, "*_Tx.ralnevan", ".txstb", failures);
        RenameFilesMatchingPattern(rootDirectory, "*_Rx.ralnevan", ".rxstb", failures);
    }

    /// <summary>
    /// For xTEM only: each transferred <c>&lt;station&gt;_Rx.stn</c> is renamed to <c>&lt;station&gt;.stn</c>,
    /// replacing any file of that name. Failures are appended to <paramref name="failures"/> as "sourcePath: reason"
    /// so the caller can report everything.
    /// </summary>
    public static void RenameXTemReceiverStnFiles(string rootDirectory, IList<string> failures)
    {
        if (!Directory.Exists(rootDirectory))
        {
            return;
        }

        foreach (var sourcePath in Directory.EnumerateFiles(rootDirectory, "*_Rx.stn", SearchOption.AllDirectories))
        {
            // Only null for a blank name or one without the _Rx suffix, so those are skipped
            // without a failure entry.
            if (GetXTemReceiverStnRenamedPath(sourcePath) is not { Length: > 0 } renamedPath)
            {
                continue;
            }

            try
            {
                // Overwrite is on, so an existing "<station>.stn" is replaced and the _Rx file
                // disappears.
                File.Move(sourcePath, renamedPath, true);
            }
            catch (Exception exception)
            {
                failures.Add(sourcePath + ": " + exception.Message);
            }
        }
    }

    /// <summary>
    /// For xTEM only: a folder holding a transmitter file whose name lacks the <c>_Tx</c> suffix is renamed to
    /// <c>&lt;name&gt;_Tx</c>, deepest folders first. A folder is left alone when the renamed folder already exists.
    /// </summary>
    public static void RenameXTemTxFolders(string rootDirectory, IList<string> failures)
    {
        if (!Directory.Exists(rootDirectory))
        {
            return;
        }

        // OrderByDescending buffers the whole listing before the first move, so the moves cannot
        // disturb the enumeration. Longest paths come first, so a child folder is renamed before
        // its parent changes the child's path.
        foreach (var directory in Directory
                     .EnumerateDirectories(rootDirectory, "*", SearchOption.AllDirectories)
                     .OrderByDescending(path => path.Length))
        {
            if (!ContainsTransmitterFile(directory))
            {
                continue;
            }

            var name = Path.GetFileName(directory);
            // Folders already ending in _Tx (any case) and paths without a parent are left as they
            // are.
            if (string.IsNullOrEmpty(name)
                || name.EndsWith("_Tx", StringComparison.OrdinalIgnoreCase)
                || Path.GetDirectoryName(directory) is not { Length: > 0 } parent)
            {
                continue;
            }

            var renamedDirectory = Path.Combine(parent, name + "_Tx");
            // A clash is skipped quietly: nothing is merged and no failure is recorded.
            if (Directory.Exists(renamedDirectory))
            {
                continue;
            }

            try
            {
                Directory.Move(directory, renamedDirectory);
            }
            catch (Exception exception)
            {
                failures.Add(directory + ": " + exception.Message);
            }
        }
    }

    /// <summary>
    /// True for a companion file produced by a logging receiver (NMEA/ADC/log). A dual-box transfer merge gives a
    /// file that clashes with an existing one a "_Tx" suffix, so these must not be assumed to be transmitter output.
    /// </summary>
    public static bool IsReceiverAuxFile(string fileName)
        => ReceiverAuxExtensions.Any(extension =>
            fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every directory under <paramref name="rootDirectory"/> (the root included) that holds transmitter data. Only
    /// these are descended into when moving a dual-box transfer into place, so receiver folders stay untouched.
    /// </summary>
    public static IReadOnlyList<string> FindDirectoriesWithTransmitterRalnevan(string rootDirectory)
    {
        if (!Directory.Exists(rootDirectory))
        {
            return Array.Empty<string>();
        }

        // The root is added by hand because EnumerateDirectories lists only its descendants. Each
        // folder is judged only by the files directly inside it.
        var directories = new[] { rootDirectory }.Concat(Directory.EnumerateDirectories(rootDirectory, "*", SearchOption.AllDirectories));
        return directories
            .Where(directory => Directory
                .EnumerateFiles(directory)
                .Any(file => Path.GetFileName(file).EndsWith("_Tx.ralnevan", StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// Places a receiver auxiliary file next to the .txstb it accompanies. A file that clashes with an existing one
    /// keeps the existing file out of the way on the transmitter side ("*_Tx<ext>") and puts the incoming copy on the
    /// receiver side ("*_Rx<ext>") so the pair still lines up. Returns true when a transmitter file was displaced.
    /// </summary>
    public static bool PlaceReceiverAuxFile(string downloadedPath, string directory, string fileName)
    {
        // Unlike the rename methods, IO errors here propagate to the caller.
        var destination = Path.Combine(directory, fileName);
        if (!File.Exists(destination))
        {
            File.Move(downloadedPath, destination);
            return false;
        }

        // Example: an incoming "data.nmea" that clashes becomes "data_Rx.nmea", and the existing
        // file becomes "data_Tx.nmea". Both moves overwrite.
        File.Move(destination, Path.Combine(directory, AddNameSuffix(fileName, "_Tx")), true);
        File.Move(downloadedPath, Path.Combine(directory, AddNameSuffix(fileName, "_Rx")), true);
        return true;
    }

    /// <summary>
    /// Only the last extension is split off: "a.b.nmea" with "_Tx" gives "a.b_Tx.nmea".
    /// </summary>
    private static string AddNameSuffix(string fileName, string suffix)
        => Path.GetFileNameWithoutExtension(fileName) + suffix + Path.GetExtension(fileName);

    /// <summary>
    /// A dual-box transfer's Tx/Rx merge and rename can fail without failing the copy itself. Those raw _Tx.ralnevan/_Rx.ralnevan
    /// files are left in the folder and, if imported into TEMimage as-is, take the probe's identity away and merge its
    /// transmitter and receiver data into one over-long reading — so they are reported once the transfer completes.
    /// </summary>
    public static IReadOnlyList<LeftoverTxRxRalnevanFile> FindLeftoverTxRxRalnevanFiles(string rootDirectory)
    {
        if (!Directory.Exists(rootDirectory))
        {
            return Array.Empty<LeftoverTxRxRalnevanFile>();
        }

        var leftovers = new List<LeftoverTxRxRalnevanFile>();
        // IgnoreInaccessible keeps an unreadable subfolder from aborting the whole scan.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var path in Directory.EnumerateFiles(rootDirectory, "*", options))
        {
            var fileName = Path.GetFileName(path);
            string renamedExtension;
            if (fileName.EndsWith("_Tx.ralnevan", StringComparison.OrdinalIgnoreCase))
            {
                renamedExtension = ".txstb";
            }
            else if (fileName.EndsWith("_Rx.ralnevan", StringComparison.OrdinalIgnoreCase))
            {
                renamedExtension = ".rxstb";
            }
            else
            {
                continue;
            }

            var directory = Path.GetDirectoryName(path) ?? rootDirectory;
            var renamedName = Path.GetFileNameWithoutExtension(fileName) + renamedExtension;
            // The sibling "<folder>_Tx" is checked as well because RenameXTemTxFolders may have
            // moved the renamed copy there. Example: "S1/P_Tx.ralnevan" looks for "S1/P_Tx.txstb"
            // and "S1_Tx/P_Tx.txstb".
            var hasRenamedCopy = File.Exists(Path.Combine(directory, renamedName))
                || File.Exists(Path.Combine(directory + "_Tx", renamedName));
            leftovers.Add(new LeftoverTxRxRalnevanFile(path, hasRenamedCopy));
        }

        return leftovers;
    }

    /// <summary>
    /// The message shown for leftover Tx/Rx ralnevan files. The right advice depends on what the transfer did: a file that
    /// already has a renamed copy is a plain duplicate to delete, while the only copy of a probe must be renamed.
    /// </summary>
    public static string BuildLeftoverTxRxRalnevanWarning(
        IReadOnlyList<LeftoverTxRxRalnevanFile> leftovers,
        string baseFolder,
        bool mergedAndRenamed)
    {
        // The count covers every leftover, even those beyond the listed ones.
        var lines = new List<string>
        {
            mergedAndRenamed
                ? $"{leftovers.Count} _Tx.ralnevan / _Rx.ralnevan file(s) are left in the transferred data. Remove them before importing the data into TEMimage:"
                : $"{leftovers.Count} _Tx.ralnevan / _Rx.ralnevan file(s) were copied without the Tx/Rx merge. Do not import them into TEMimage as they are:",
        };

        foreach (var leftover in leftovers.Take(MaxLeftoverFilesListed))
        {
            var relative = Path.GetRelativePath(baseFolder, leftover.FilePath);
            // Without the merge, no per-file advice is given because nothing was renamed.
            lines.Add(!mergedAndRenamed
                ? "  - " + relative
                : leftover.HasRenamedCopy
                    ? "  - " + relative + "  (duplicate of its .txstb/.rxstb copy - remove it)"
                    : "  - " + relative + "  (no .txstb/.rxstb copy - rename it to .txstb/.rxstb instead of deleting)");
        }

        // Example: 25 leftovers give 20 named lines plus "... and 5 more".
        if (leftovers.Count > MaxLeftoverFilesListed)
        {
            lines.Add($"  ... and {leftovers.Count - MaxLeftoverFilesListed} more");
        }

        lines.Add(mergedAndRenamed
            ? "This transfer renames them to .txstb/.rxstb, so these are left from an earlier copy into this folder or a rename that failed."
            : "The instrument was not handled as TEM2Go/dTEM/xTEM, so nothing was merged or renamed. Keep these raw files and transfer the project again once the instrument type is detected.");

        return string.Join(Environment.NewLine, lines);
    }

    private static bool ContainsTransmitterFile(string directory)
    {
        foreach (var path in Directory.EnumerateFiles(directory))
        {
            var extension = Path.GetExtension(path);
            // .txstb counts as well, so a folder whose files were already renamed still qualifies.
            // The base name must still end in _Tx.
            var isRalnevan = extension.Equals(".ralnevan", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".txstb", StringComparison.OrdinalIgnoreCase);
            if (isRalnevan && Path.GetFileNameWithoutExtension(path).EndsWith("_Tx", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static void RenameFilesMatchingPattern(
        string rootDirectory,
        string searchPattern,
        string replacementExtension,
        IList<string> failures)
    {
        foreach (var sourcePath in Directory.EnumerateFiles(rootDirectory, searchPattern, SearchOption.AllDirectories))
        {
            if (GetRenamedPath(sourcePath, replacementExtension) is not { Length: > 0 } renamedPath)
            {
                continue;
            }

            try
            {
                File.Move(sourcePath, renamedPath, true);
            }
            catch (Exception exception)
            {
                failures.Add(sourcePath + ": " + exception.Message);
            }
        }
    }

    private static string GetRenamedPath(string originalPath, string replacementExtension)
    {
        if (string.IsNullOrWhiteSpace(originalPath))
        {
            return null;
        }

        var directory = Path.GetDirectoryName(originalPath) ?? string.Empty;
        var baseName = Path.GetFileNameWithoutExtension(originalPath);
        if (string.IsNullOrWhiteSpace(baseName))
        {
            return null;
        }

        if (baseName.EndsWith("_Tx", StringComparison.OrdinalIgnoreCase)
            || baseName.EndsWith("_Rx", StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(directory, baseName + replacementExtension);
        }

        return null;
    }

    private static string GetXTemReceiverStnRenamedPath(string originalPath)
    {
        if (string.IsNullOrWhiteSpace(originalPath))
        {
            return null;
        }

        var directory = Path.GetDirectoryName(originalPath) ?? string.Empty;
        var baseName = Path.GetFileNameWithoutExtension(originalPath);
        if (string.IsNullOrWhiteSpace(baseName) || !baseName.EndsWith("_Rx", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // [..^3] drops "_Rx", and the EndsWith check above guarantees those three characters
        // exist. Example: "A12_Rx.stn" becomes "A12.stn".
        return Path.Combine(directory, baseName[..^3] + ".stn");
    }
}
