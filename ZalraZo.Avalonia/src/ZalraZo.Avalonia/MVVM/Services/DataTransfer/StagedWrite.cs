namespace ZalraZo.Avalonia.MVVM.Services.DataTransfer;

/// <summary>
/// Staged transfer writes: stage to a sibling <c>.tdmpart</c> file, then move it over the
/// destination, so the destination is never left half-written and a partial leftover is never mistaken for a
/// complete file.
/// </summary>
internal static class StagedWrite
{
    internal const string PartialSuffix = ".tdmpart";

    /// <summary>
    /// The staged name is the destination plus the suffix, so "a.ralnevan" is staged as
    /// "a.ralnevan.tdmpart" in the same folder.
    /// </summary>
    internal static string GetPartialPath(string finalPath) => finalPath + PartialSuffix;

    internal static string GetRemotePartialPath(string finalRemotePath) => finalRemotePath + PartialSuffix;

    /// <summary>
    /// A null or empty path is never a partial. The suffix match ignores case, so ".TDMPART" also
    /// counts.
    /// </summary>
    internal static bool IsPartialPath(string path)
        => !string.IsNullOrEmpty(path) && path.EndsWith(PartialSuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Staged files left by a transfer that did not finish through <see cref="FinalizeLocal"/>. They are
    /// incomplete bytes and must never be loaded as data.
    /// </summary>
    internal static IReadOnlyList<string> FindOrphanPartials(string rootDirectory)
    {
        // A missing or blank root gives an empty list instead of an exception.
        if (string.IsNullOrWhiteSpace(rootDirectory) || !Directory.Exists(rootDirectory))
            return Array.Empty<string>();

        try
        {
            // IgnoreInaccessible skips unreadable subfolders instead of aborting the whole search.
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            return Directory.GetFiles(rootDirectory, "*" + PartialSuffix, options);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    internal static void FinalizeLocal(
        string partialPath,
        string finalPath,
        ExistingTargetPolicy policy = ExistingTargetPolicy.Overwrite)
    {
        // Under Fail the destination is checked before moving, so the staged bytes are deleted
        // rather than left behind when the move would be refused.
        if (policy == ExistingTargetPolicy.Fail && File.Exists(finalPath))
        {
            TryDeleteFile(partialPath);
            throw new IOException($"'{finalPath}' already exists.");
        }

        MoveIntoPlace(partialPath, finalPath, policy);
    }

    /// <summary>
    /// Removes the staged bytes when a transfer is cancelled or fails before the final handoff.
    /// </summary>
    internal static void DiscardPartial(string partialPath) => TryDeleteFile(partialPath);

    /// <summary>
    /// Stages a remote write as <c>&lt;finalRemotePath&gt;.tdmpart</c> via <paramref name="uploadToPath"/>,
    /// then renames it over the destination via <paramref name="remoteRename"/>.
    /// </summary>
    /// <param name="uploadToPath">Performs the actual upload to the given staged remote path.</param>
    /// <param name="remoteExists">Returns true when a remote path exists.</param>
    /// <param name="remoteDelete">Deletes a remote path (file).</param>
    /// <param name="remoteRename">Renames a remote path.</param>
    internal static async Task WriteRemoteAsync(
        string finalRemotePath,
        Func<string, CancellationToken, Task> uploadToPath,
        Func<string, bool> remoteExists,
        Action<string> remoteDelete,
        Action<string, string> remoteRename,
        ExistingTargetPolicy policy,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(finalRemotePath))
            throw new ArgumentException("A destination path is required.", nameof(finalRemotePath));
        ArgumentNullException.ThrowIfNull(uploadToPath);
        ArgumentNullException.ThrowIfNull(remoteExists);
        ArgumentNullException.ThrowIfNull(remoteDelete);
        ArgumentNullException.ThrowIfNull(remoteRename);

        // This is checked before anything is uploaded, so nothing is staged when Fail refuses the
        // write.
        if (policy == ExistingTargetPolicy.Fail && remoteExists(finalRemotePath))
            throw new IOException($"'{finalRemotePath}' already exists on the instrument.");

        var partialPath = GetRemotePartialPath(finalRemotePath);
        var destinationRemoved = false;

        try
        {
            // A stale partial left by an earlier attempt is cleared so the upload starts from an
            // empty staged file.
            if (remoteExists(partialPath))
                remoteDelete(partialPath);

            await uploadToPath(partialPath, cancellationToken).ConfigureAwait(false);

            // The existing destination is deleted only after the upload has finished, so a failed
            // upload leaves the old file in place.
            if (remoteExists(finalRemotePath))
            {
                remoteDelete(finalRemotePath);
                destinationRemoved = true;
            }

            remoteRename(partialPath, finalRemotePath);
        }
        catch
        {
            try
            {
                // Once the destination has been deleted, the staged file holds the only copy of
                // the data, so it is kept.
                if (!destinationRemoved && remoteExists(partialPath))
                    remoteDelete(partialPath);
            }
            catch
            {
                // Best-effort: the transfer error is the more actionable failure to surface.
            }

            // The original exception is rethrown, not any error from the cleanup.
            throw;
        }
    }

    private static void MoveIntoPlace(string partialPath, string finalPath, ExistingTargetPolicy policy)
    {
        try
        {
            // The existing target is replaced only under the Overwrite policy.
            File.Move(partialPath, finalPath, policy == ExistingTargetPolicy.Overwrite);
            return;
        }
        catch (IOException)
        {
        }

        // When the move fails, copy into the final path, then remove the partial.
        File.Copy(partialPath, finalPath, overwrite: policy == ExistingTargetPolicy.Overwrite);
        // The partial is removed only after the copy succeeded. If the copy throws, the partial
        // stays.
        TryDeleteFile(partialPath);
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Leaving a .tdmpart behind is safer than masking the real transfer failure.
        }
    }
}
