using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using ZalraZo.Avalonia.MVVM.Services;
using ZalraZo.Avalonia.MVVM.Services.DataTransfer;

namespace Program.Tests.Jobs;

/// <summary>
/// The file jobs of the main window (download, upload, new folder, delete, open) through the program's own services,
/// joined as App.ConfigureServices joins them, against the instrument stand-in. Each test works in a project folder
/// of its own on the stand-in and removes it again.
/// </summary>
public class FileJobsTests : StandIn
{
    private const string Projects = "/media/tem/temdata/projects";
    /// <summary>
    /// The local side of the transfers, a new temporary folder for each test instance.
    /// </summary>
    private readonly string _local = Directory.CreateTempSubdirectory("filejobs").FullName;
    /// <summary>
    /// A Guid in N format, 32 hex digits with no dashes, keeps the project name unique across runs.
    /// </summary>
    private readonly string _project = $"FileJobs_{Guid.NewGuid():N}";

    private FileManagementService Files() => new(Connection, new FileIconService(), Configuration);
    private DownloadService Download(FileManagementService files) =>
        new(Connection, files, Messages, new DialogService(new ServiceCollection().BuildServiceProvider()));

    private async Task<FileManagementService> InProjectsAsync()
    {
        var files = Files();
        // Each step returns false on failure, and the assert turns that into a test failure before
        // any job starts.
        Assert.True(await files.InitializeRemoteDirectoryAsync());
        Assert.True(await files.NavigateToRemoteDirectoryAsync(Projects));
        return files;
    }

    private async Task WithProjectAsync(Func<FileManagementService, string, Task> job)
    {
        var files = await InProjectsAsync();
        Assert.True(await files.CreateRemoteDirectoryAsync(_project));
        try { await job(files, $"{Projects}/{_project}"); }
        finally
        {
            // This runs even if the job throws. Deleting the project must succeed with its
            // contents (files and subfolders the jobs made), and the folder must be gone
            // afterwards.
            Assert.True(await files.DeleteRemoteFileAsync($"{Projects}/{_project}"));
            Assert.False(Connection.SftpClient!.Exists($"{Projects}/{_project}"));
        }
    }

    [AvaloniaFact]
    public async Task DownloadOfAProjectGivesTheBytesOfTheStandInAndWritesTheTransferLog()
    {
        var files = Files();
        Assert.True(await files.InitializeRemoteDirectoryAsync());
        var remote = $"{Projects}/DemoTTEM";
        var local = Path.Combine(_local, "DemoTTEM");

        var result = await Download(files).DownloadAsync(new Queue<Tuple<string, string, bool>>(new[] { Tuple.Create(remote, local, true) }));

        Assert.True(result.Succeeded, result.FailureMessage);
        foreach (var file in new[] { "20250612/DemoTTEM_20250612_0001.ralnevan", "20250612/DemoTTEM_20250612_0001.lin" })
            Assert.Equal(Connection.SftpClient!.ReadAllBytes($"{remote}/{file}"), File.ReadAllBytes(Path.Combine(local, file)));
        // No .tdmpart file may be left anywhere under the download once it has finished.
        Assert.Empty(Directory.GetFiles(local, "*.tdmpart", SearchOption.AllDirectories));
        // The transfer log is written to Logs inside the downloaded folder, and names the copy
        // mode and the remote source.
        var log = File.ReadAllText(Path.Combine(local, "Logs", "transfer.log"));
        Assert.Contains("Direct copy", log);
        Assert.Contains(remote, log);
    }

    [AvaloniaFact]
    public async Task UploadStagesAndRenamesAndAMapFolderRefusesANonMapFile()
    {
        File.WriteAllText(Path.Combine(_local, "a.txt"), "first");
        File.WriteAllText(Path.Combine(_local, "b.txt"), "second");
        await WithProjectAsync(async (files, project) =>
        {
            var upload = new UploadService(Connection, Messages);
            var queue = new Queue<Tuple<string, string, bool>>(new[] { "a.txt", "b.txt" }
                .Select(n => Tuple.Create(Path.Combine(_local, n), $"{project}/{n}", false)));

            var result = await upload.UploadAsync(queue);

            Assert.True(result.Succeeded, result.FailureMessage);
            Assert.Equal("first", Connection.SftpClient!.ReadAllText($"{project}/a.txt"));
            Assert.Equal("second", Connection.SftpClient.ReadAllText($"{project}/b.txt"));
            // No remote name may still end with StagedWrite.PartialSuffix after the upload.
            Assert.DoesNotContain(Connection.SftpClient.ListDirectory(project), f => f.Name.EndsWith(StagedWrite.PartialSuffix));

            Connection.SftpClient.CreateDirectory($"{project}/Maps");
            var refused = await upload.UploadAsync(new Queue<Tuple<string, string, bool>>(new[] { Tuple.Create(Path.Combine(_local, "a.txt"), $"{project}/Maps/a.txt", false) }));
            Assert.False(refused.Succeeded);
            Assert.False(Connection.SftpClient.Exists($"{project}/Maps/a.txt"));

            // a file the instrument refuses to take is reported with the instrument's reason; the rest of the batch goes on
            Connection.SftpClient.CreateDirectory($"{project}/ReadOnly");
            Connection.SftpClient.ChangePermissions($"{project}/ReadOnly", 555);
            var batch = await upload.UploadAsync(new Queue<Tuple<string, string, bool>>(new[]
            {
                Tuple.Create(Path.Combine(_local, "a.txt"), $"{project}/ReadOnly/a.txt", false),
                Tuple.Create(Path.Combine(_local, "b.txt"), $"{project}/c.txt", false),
            }));
            // Incomplete with one file uploaded: b.txt arrived as c.txt, a.txt failed, and its
            // single failure carries the server's Permission denied text.
            Assert.Equal((UploadFailureKind.Incomplete, 1), (batch.FailureKind, batch.FilesUploaded));
            Assert.Contains("Permission denied", Assert.Single(batch.ItemFailures).Reason);
            Assert.Equal("second", Connection.SftpClient.ReadAllText($"{project}/c.txt"));
        });
    }

    [AvaloniaFact]
    public async Task NewFolderAndDeleteWorkButTheDataFoldersStay()
    {
        await WithProjectAsync(async (files, project) =>
        {
            Assert.True(await files.NavigateToRemoteDirectoryAsync(project));
            Assert.True(await files.CreateRemoteDirectoryAsync("Line1"));
            Assert.True(Connection.SftpClient!.Exists($"{project}/Line1"));
            // A name with a slash gives false rather than nested folders.
            Assert.False(await files.CreateRemoteDirectoryAsync("a/b"));   // a name the instrument cannot take
        });

        var files = await InProjectsAsync();
        // Deleting the projects, maps or data root folder must each throw
        // DirectoryServiceException, and the demo project must survive these attempts.
        foreach (var data in new[] { Projects, "/media/tem/temdata/maps", "/media/tem/temdata" })
            await Assert.ThrowsAsync<DirectoryServiceException>(() => files.DeleteRemoteFileAsync(data));
        Assert.True(Connection.SftpClient!.Exists($"{Projects}/DemoTTEM"));

        Directory.CreateDirectory(Path.Combine(_local, "old", "sub"));
        // The local delete must remove a folder that has a subfolder in it.
        Assert.True(await files.DeleteLocalFileAsync(Path.Combine(_local, "old")));
        Assert.False(Directory.Exists(Path.Combine(_local, "old")));
    }

    [AvaloniaFact]
    public void OpenFolderCallsTheSystemOpenerWithTheFolder()
    {
        var bin = Directory.CreateTempSubdirectory("opener").FullName;
        var opened = Path.Combine(bin, "opened");
        // A fake xdg-open script placed first on PATH writes its arguments to a file, one per
        // line, so the test can read what the opener was given.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            Files().OpenInSystemExplorer(_local);
            // Polls up to 100 times at 50 ms, about five seconds, because the opener can still be
            // running after the call returns.
            for (var i = 0; i < 100 && !File.Exists(opened); i++) Thread.Sleep(50);
            Assert.Equal(_local, File.ReadAllText(opened).TrimEnd('\n'));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void LinCheckReportsTimesOutOfOrderAndAMissingEnd()
    {
        var bad = Path.Combine(_local, "bad.lin");
        var good = Path.Combine(_local, "good.lin");
        // In bad.lin the End at 10:10 comes before its Start at 10:20, and the second Start at
        // 10:30 has no End. good.lin has one Start and a later End.
        File.WriteAllText(bad, "12-06-2025 10:20:00 7 56.15 10.20 ! Start\n12-06-2025 10:10:00 7 56.15 10.20 ! End\n12-06-2025 10:30:00 8 56.15 10.20 ! Start\n");
        File.WriteAllText(good, "12-06-2025 10:14:58 1 56.15 10.20 ! Start\n12-06-2025 10:15:50 1 56.15 10.20 ! End\n");

        var report = LinFileValidationHelper.ValidateLinFiles(new[] { bad, good });

        // Only bad.lin is reported, with both issues, and good.lin is the single file without
        // issues.
        Assert.Equal(new[] { bad }, report.FilesWithIssues.Keys);
        Assert.Contains(report.FilesWithIssues[bad], issue => issue.Contains("Missing end entry"));
        Assert.Contains(report.FilesWithIssues[bad], issue => issue.Contains("occurs after end timestamp"));
        Assert.Single(report.FilesWithoutIssues);
    }

    [Fact]
    public void TheRxFileOfATxFileIsTheSamePathUnderMedia()
    {
        // Example: a Tx file under /home/admin maps to the same path under /media with _Tx changed
        // to _Rx, while a .lin path only has its prefix mapped.
        Assert.Equal("/media/tem/temdata/projects/P/L1_Rx.ralnevan",
            DownloadService.DeriveRxPath("/home/admin/tem/temdata/projects/P/L1_Tx.ralnevan"));
        Assert.Equal("/media/tem/temdata/projects/P/L1.lin", DownloadService.MapToRxRemotePath("/home/admin/tem/temdata/projects/P/L1.lin"));
    }
}
