/*
 * Runs the instrument maintenance jobs (info, SAPI, firmware and licence updates, calibration,
 * protocols, power off) through the program's services against the instrument reached by the
 * StandIn base's Connection. RunningProgress and PickedFile take the place of the progress dialog
 * and the file picker, so the update services run without a window, and Updates builds
 * UpdateInstrumentService with them. Tests that change instrument files read the originals first
 * and write them back in finally, several through PutBack, which restarts the sapi service so it
 * rereads the restored file. SapiPackage and the firmware test build their update zips in _temp.
 */
using System.IO.Compression;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Program.Tests.App;
using ZalraZo.Avalonia.MVVM.Models;
using ZalraZo.Avalonia.MVVM.Services;
using ZalraZo.Avalonia.MVVM.Services.DataTransfer;
using ZalraZo.Avalonia.MVVM.Services.Instrument;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace Program.Tests.Jobs;

/// <summary>
/// The instrument maintenance jobs (info, SAPI update, calibration, protocols, licence, power off) through the
/// program's services against the stand-in; each test puts back the stand-in's files it changes.
/// </summary>
public class MaintenanceTests : StandIn
{
    private const string Sapi = "/media/tem/teminstrument/Sapi";
    private const string Protocols = "/media/tem/teminstrument/Protocols";
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own folder and zip
    /// names only have to differ within one test.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("maintenance").FullName;

    /// <summary>Runs the operation as the progress dialog would, without a window; false when it throws.</summary>
    /// <summary>Runs each job at once; the user presses Cancel on the dialog titled <paramref name="cancelled"/>.</summary>
    internal sealed class RunningProgress(string? cancelled = null) : IProgressService
    {
        public string ServiceName => "Test progress";
        public async Task<bool> ShowProgressDialogAsync<T>(string title, Func<IProgress<T>, CancellationToken, Task> operation, bool canCancel = true, bool autoClose = true)
        {
            // The operation gets an already cancelled token when its title equals cancelled; with
            // cancelled null no title matches, so the token is never cancelled. Any exception,
            // including a cancellation thrown by the operation, becomes false, as a failed dialog
            // would report.
            try { await operation(new Progress<T>(), new CancellationToken(title == cancelled)); return true; }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// The tuple overload forwards to the generic one, so both share the same cancel and catch
        /// handling.
        /// </summary>
        public Task<bool> ShowProgressDialogAsync(string title, Func<IProgress<(string status, int step, int totalSteps, double percent)>, CancellationToken, Task> operation, bool canCancel = true, bool autoClose = true)
            => ShowProgressDialogAsync<(string, int, int, double)>(title, operation, canCancel, autoClose);
        public Task<bool> ShowDownloadProgressAsync(Func<IProgress<FileTransferProgress>, CancellationToken, Task> operation) => throw new NotSupportedException();
        public Task<bool> ShowUploadProgressAsync(Func<IProgress<FileTransferProgress>, CancellationToken, Task> operation) => throw new NotSupportedException();
        public Task<bool> ShowConversionProgressAsync(Func<IProgress<(string status, int current, int total)>, CancellationToken, Task> operation) => throw new NotSupportedException();
        public ProgressDialogViewModel CreateProgressDialog(string title, bool canCancel = true) => throw new NotSupportedException();
        public Task<bool> ShowProgressDialogAsync(ProgressDialogViewModel progressDialog) => throw new NotSupportedException();
        public Task<bool> ShowConnectionProgressAsync(string title, Func<CancellationToken, Task> operation, bool canCancel = true) => throw new NotSupportedException();
        public ProgressDialogViewModel ShowProgressDialog(string title, bool canCancel = true) => throw new NotSupportedException();
        public Task UpdateStatusAsync(string status) => Task.CompletedTask;
    }

    /// <summary>A file picker that picks the test's file.</summary>
    internal sealed class PickedFile(string path) : IFileDialogService
    {
        public string ServiceName => "Test file picker";
        /// <summary>
        /// Every open request gets the one path given to the constructor, whatever the title or
        /// filters, and allowMultiple makes no difference.
        /// </summary>
        public Task<IReadOnlyList<string>> OpenFileDialogAsync(string title, IReadOnlyList<FileTypeFilter> fileTypeFilters, bool allowMultiple = false)
            => Task.FromResult<IReadOnlyList<string>>(new[] { path });
        public Task<string?> SaveFileDialogAsync(string title, string? suggestedFileName = null, IReadOnlyList<FileTypeFilter>? fileTypeFilters = null) => Task.FromResult<string?>(null);
        public Task<string?> OpenFolderDialogAsync(string title, string? initialDirectory = null) => Task.FromResult<string?>(null);
    }

    /// <summary>UpdateInstrumentService as App.ConfigureServices builds it, with the test's picker and progress.</summary>
    private UpdateInstrumentService Updates(string pickedFile) => new(
        Connection, "/media/tem/teminstrument/", "/C:/sTEM/", new RunningProgress(), Messages, new PickedFile(pickedFile),
        new DialogService(new ServiceCollection().BuildServiceProvider()));

    /// <summary>
    /// Reads the whole remote file over the connection's SFTP client; tests compare these bytes
    /// before and after a job.
    /// </summary>
    private byte[] Read(string path) => Connection.SftpClient!.ReadAllBytes(path);

    private void PutBack(string path, byte[] content)
    {
        Connection.SftpClient!.WriteAllBytes(path, content);
        // The restart makes the service load the restored file again, so a later test sees the
        // instrument as it was before this one.
        Connection.SshClient!.RunCommand("systemctl restart sapi");
    }

    /// <summary>An update package holding a Sapi ELF for the given machine (0x3E x86-64, 0xB7 ARM64) with a version mark.</summary>
    private string SapiPackage(ushort machine, string version)
    {
        // Builds a 64-byte ELF64 header: magic, class 2 (64-bit), data 1 (little-endian) and
        // version 1, then e_type 2 (executable) at offset 16 and e_machine at offset 18. The rest
        // of the header stays zero.
        var elf = new byte[64];
        new byte[] { 0x7F, (byte)'E', (byte)'L', (byte)'F', 2, 1, 1 }.CopyTo(elf, 0);
        BitConverter.GetBytes((ushort)2).CopyTo(elf, 16);
        BitConverter.GetBytes(machine).CopyTo(elf, 18);
        // The machine value names the zip, so 0x3E gives Sapi-3E.zip and 0xB7 gives Sapi-B7.zip.
        // ZipFile.Open in Create mode fails on an existing file, so one test may build each
        // machine's package only once.
        var zip = Path.Combine(_temp, $"Sapi-{machine:X2}.zip");
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        // Both using declarations dispose when the method returns, entry first and archive second,
        // so the zip is complete before the caller hands its path to the update.
        using var entry = archive.CreateEntry("Sapi").Open();
        entry.Write(elf);
        // The version mark follows the header as plain text, and the test later expects the
        // service to report exactly this version.
        entry.Write(System.Text.Encoding.ASCII.GetBytes($"\nSAPI_VERSION={version}\n"));
        return zip;
    }

    [Fact]
    public async Task InstrumentInfoReadsTypeVersionsLicenceAndMacs()
    {
        var info = await new InstrumentInfoService(Connection, new RunningProgress()).GetInstrumentInfoAsync();

        Assert.Contains("tTEM", info);
        Assert.Contains("Sapi version: 9.9.9-standin", info);
        Assert.Contains("eth0: 02-00-00-00-00-01", info);
        Assert.Contains("Premium license Exp. Date: Invalid license", info); // the stand-in verifies no licence
    }

    [AvaloniaFact] // the update package is picked on the UI thread
    public async Task SapiUpdateReplacesTheBinaryAndRefusesAPackageForAnotherArchitecture()
    {
        var original = Read(Sapi + "/Sapi");
        // the stand-in's machine: a package for it is accepted, one for the other architecture refused
        var arm = Connection.SshClient!.RunCommand("uname -m").Result.Trim() is "aarch64" or "arm64";
        try
        {
            // On ARM this picks 0x3E and elsewhere 0xB7, so the package never matches the
            // instrument and the next line checks that the binary is unchanged.
            Assert.False(await Updates(SapiPackage(arm ? (ushort)0x3E : (ushort)0xB7, "1.0-other")).UpdateSapiAsync());
            Assert.Equal(original, Read(Sapi + "/Sapi"));

            Assert.True(await Updates(SapiPackage(arm ? (ushort)0xB7 : (ushort)0x3E, "9.9.10-test")).UpdateSapiAsync());
            // SapiVersion is only read after the version info is fetched again from the updated
            // binary.
            await Connection.GetAllApiVersionInfoAsync();
            Assert.Equal("9.9.10-test", Connection.SapiVersion);
        }
        finally
        {
            PutBack(Sapi + "/Sapi", original);
        }
    }

    [AvaloniaFact] // the package is picked and the reboot countdown shown on the UI thread
    public async Task FirmwareUpdateCopiesTheBootFilesVerifiesThemAndRequestsAReboot()
    {
        const string boot = "/run/media/mmcblk0p1/";
        var names = new[] { "image.ub", "BOOT.BIN", "boot.scr" };
        var original = names.ToDictionary(n => n, n => Read(boot + n));
        var zip = Path.Combine(_temp, "firmware.zip");
        // A using block rather than a declaration closes the archive before the update opens the
        // same zip later in this method.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var name in names)
            {
                using var entry = new StreamWriter(archive.CreateEntry(name).Open());
                // Only image.ub carries the FW_VERSION mark, and the test checks that mark later
                // as FpgaVersion.
                entry.Write(name == "image.ub" ? "FW_VERSION=2.0.0-test\n" : $"{name} of the test\n");
            }
        // Removing any leftover reboot marker lets the polling loop below see only a request made
        // by this update.
        Connection.SshClient!.RunCommand("rm -f /run/standin/state/reboot-requested");
        try
        {
            // The dialog titled "Rebooting Instrument" is handed a cancelled token, as if the user
            // pressed Cancel at once, and UpdateFirmwareAsync must still report success.
            var updates = new UpdateInstrumentService(Connection, "/media/tem/teminstrument/", "/C:/sTEM/",
                new RunningProgress(cancelled: "Rebooting Instrument"), new Confirming(), new PickedFile(zip),
                new DialogService(new ServiceCollection().BuildServiceProvider()));

            Assert.True(await updates.UpdateFirmwareAsync());
            Assert.Equal("BOOT.BIN of the test\n", System.Text.Encoding.ASCII.GetString(Read(boot + "BOOT.BIN")));
            // the instrument reboots two seconds after the request; SAPI then reports the new firmware
            for (int i = 0; i < 50 && Connection.SshClient!.RunCommand("cat /run/standin/state/reboot-requested").Result == ""; i++) await Task.Delay(200);
            Assert.NotEmpty(Connection.SshClient!.RunCommand("cat /run/standin/state/reboot-requested").Result);
            Connection.SshClient.RunCommand("systemctl is-active sapi"); // answers once the reboot's SAPI restart is done
            await Connection.GetAllApiVersionInfoAsync();
            Assert.Equal("2.0.0-test", Connection.FpgaVersion);
        }
        finally
        {
            // Writes each boot file back from the snapshot taken before the update, then clears
            // the marker and restarts sapi so it reads the old firmware again.
            foreach (var (name, content) in original) Connection.SftpClient!.WriteAllBytes(boot + name, content);
            Connection.SshClient!.RunCommand("rm -f /run/standin/state/reboot-requested; systemctl restart sapi");
        }
    }

    [Fact]
    public async Task LicenceUpdateUploadsBacksUpRestartsSapiAndReportsTheStateSapiReads()
    {
        var original = Read(Sapi + "/Sapi.lic");
        var licence = Path.Combine(_temp, "new.lic");
        File.WriteAllText(licence, "LicenseExpiration=2031-06-30\n");
        // Records the SAPI process id before the update, so a different id afterwards shows that
        // the service was restarted.
        var sapi = SapiPid();
        try
        {
            Assert.True(await Updates(licence).UpdateLicenseAsync());
            Assert.Equal(File.ReadAllBytes(licence), Read(Sapi + "/Sapi.lic"));
            Assert.Equal(original, Read(Sapi + "/Sapi.lic.bak"));
            Assert.NotEqual(sapi, SapiPid());
            // the stand-in's SAPI verifies no licence and reports none, whatever the file claims
            Assert.Equal("Expired/Invalid license", LicenseStatusFormatter.Describe(Connection.LicenseExpiration));
        }
        finally
        {
            // The backup is deleted before the licence is put back, so the next run starts with no
            // Sapi.lic.bak.
            Connection.SftpClient!.DeleteFile(Sapi + "/Sapi.lic.bak");
            PutBack(Sapi + "/Sapi.lic", original);
        }
    }

    [Fact]
    public async Task CalibrationChangedAndSavedIsWrittenBackToInstConfig()
    {
        var original = Read(Sapi + "/InstConfig.ini");
        try
        {
            // a section's other keys and comments stay, whichever profile is changed
            Connection.SftpClient!.WriteAllText(Sapi + "/InstConfig.ini", System.Text.Encoding.UTF8.GetString(original)
                .Replace("[Calibration_2]", "; checked on the test loop\nCoilArea=3.14\n\n[Calibration_2]"));
            var service = new UpdateCalibrationIdService(Connection.SftpClient!, Sapi);
            var (calibrations, header) = await service.LoadAsync();
            Assert.Equal(new[] { 1, 2 }, calibrations.Select(c => c.CalibrationID));
            // Index 1 is the profile with ID 2, as the order asserted above shows.
            calibrations[1].LM_DataFactor = 0.99;
            calibrations.Add(new Calibration { CalibrationID = 3, LM_GateTimeShift = -0.5e-6, LM_DataFactor = 1, HM_GateTimeShift = -0.7e-6, HM_DataFactor = 1 });
            await service.SaveAsync(calibrations, header);

            var written = System.Text.Encoding.UTF8.GetString(Read(Sapi + "/InstConfig.ini"));
            Assert.StartsWith("; InstConfig.ini of the instrument stand-in", written);
            Assert.Contains("InstrumentType=tTEM", written);
            // Data factors are written with three decimals (0.99 becomes 0.990) and gate shifts as
            // e-6 with two decimals (-0.5e-6 becomes -0.50e-6). Line endings are first turned into
            // \n so a CRLF file still matches.
            Assert.Contains("HM_DataFactor=1.000\n; checked on the test loop\nCoilArea=3.14\n\n[Calibration_2]\nLM_GateTimeShift=-0.45e-6\nLM_DataFactor=0.990\n", written.ReplaceLineEndings("\n"));
            Assert.Contains("[Calibration_3]\nLM_GateTimeShift=-0.50e-6\nLM_DataFactor=1.000\nHM_GateTimeShift=-0.70e-6", written.ReplaceLineEndings("\n"));
        }
        finally
        {
            Connection.SftpClient!.WriteAllBytes(Sapi + "/InstConfig.ini", original);
        }
    }

    [Fact]
    public async Task ProtocolUploadAndDeleteAndTheCalibrationIdItNeeds()
    {
        var template = System.Text.Encoding.UTF8.GetString(Read(Protocols + "/StandIn_tTEM_Cal1.sts"));
        var protocol = Path.Combine(_temp, "Maintenance_Test.sts");
        var service = new UpdateProtocolsService(Connection.SftpClient!, Protocols);

        // Copies an existing protocol as the template, first with ID 2 and then with an empty
        // value, which must read back as an empty string.
        File.WriteAllText(protocol, template.Replace("Calibration_ID = 1", "Calibration_ID = 2"));
        Assert.Equal("2", await service.ReadLocalCalibrationIdAsync(protocol));
        File.WriteAllText(protocol, template.Replace("Calibration_ID = 1", "Calibration_ID = "));
        Assert.Equal(string.Empty, await service.ReadLocalCalibrationIdAsync(protocol));

        File.WriteAllText(protocol, template);
        try
        {
            await service.UploadProtocolAsync(protocol, "Maintenance_Test.sts");
            Assert.Contains(await service.GetAllProtocolsAsync(), p => p.FileName == "Maintenance_Test.sts");
        }
        finally
        {
            // Deleting in finally removes the uploaded protocol even when the listing assert
            // fails, and the check after the block confirms it is gone.
            await service.DeleteProtocolAsync("Maintenance_Test.sts");
        }
        Assert.False(Connection.SftpClient!.Exists(Protocols + "/Maintenance_Test.sts"));
    }

    [Fact]
    public void LicenceStatusIsWordedFromTheExpiryDate()
    {
        // "NA", an empty string, a past date and the minimum date are all worded as invalid, a
        // future date is echoed back, and text that is not a date gives a "status unknown"
        // message.
        Assert.Equal("Expired/Invalid license", LicenseStatusFormatter.Describe("NA"));
        Assert.Equal("Expired/Invalid license", LicenseStatusFormatter.Describe(""));
        Assert.Equal("Expired/Invalid license", LicenseStatusFormatter.Describe("2020-01-01"));
        Assert.Equal("Expired/Invalid license", LicenseStatusFormatter.Describe("0001-01-01"));
        Assert.Equal("License valid, exp. date: 2099-12-31", LicenseStatusFormatter.Describe("2099-12-31"));
        Assert.StartsWith("status unknown", LicenseStatusFormatter.Describe("soon"));
    }

    [Fact]
    public async Task PowerOffIsRequestedOnTheInstrument()
    {
        const string request = "/run/standin/state/poweroff-requested";
        var sftp = Connection.SftpClient!;
        await Connection.PowerOffInstrumentAsync();

        // Powering off drops the connection, so the test reconnects before it checks for the
        // request marker, and then deletes the marker so the next power-off starts from a clean
        // state.
        Assert.False(Connection.IsConnected);
        Assert.True(await Connection.ConnectAsync(isUserInitiated: true));
        Assert.True(Connection.SftpClient!.Exists(request));
        Connection.SftpClient.DeleteFile(request);
    }
}
