/*
 * Runs the file and maintenance jobs against a two-node instrument: the transmitter is reached
 * through Connection, and the receiver through a DistributedLinuxSession opened over the
 * transmitter's SSH client. InitializeAsync keeps the original Sapi.ini and InstConfig.ini bytes,
 * rewrites the files for a receiver and the xTEM type, restarts the service and reconnects.
 * DisposeAsync writes the saved bytes back and restarts the service again, so every test runs
 * between these two steps. Jobs that open a dialog go through AnsweringAsync, which answers the
 * first window of the given type once while polling for the job to end. Each test removes what it
 * created on both nodes in a finally block.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using Program.Tests.App;
using ZalraZo.Avalonia.MVVM.Services;
using ZalraZo.Avalonia.MVVM.Services.DataTransfer;
using ZalraZo.Avalonia.MVVM.Services.Instrument;
using ZalraZo.Avalonia.MVVM.ViewModels;
using ZalraZo.Avalonia.MVVM.Views;
using FileReaderNET.RALNEVAN;

namespace Program.Tests.Jobs;

/// <summary>
/// The file and maintenance jobs on a two-node xTEM instrument: the stand-in is switched to xTEM (InstConfig.ini) with
/// its receiver at 127.0.0.2 (Sapi.ini [Remote]), which the program reaches through the SSH hop of
/// DistributedLinuxSessionFactory; the receiver has its own /media there. Each test puts back what it changed and the
/// stand-in is single-node tTEM again afterwards.
/// </summary>
public class TwoNodeTests : StandIn, IAsyncLifetime
{
    /// <summary>
    /// Both paths are the same on each node, so the tests use them on the transmitter and the
    /// receiver alike.
    /// </summary>
    private const string Sapi = "/media/tem/teminstrument/Sapi";
    private const string Projects = "/media/tem/temdata/projects";
    /// <summary>
    /// A fresh local temporary folder for each test instance, used for generated files and download
    /// targets.
    /// </summary>
    private readonly string _local = Directory.CreateTempSubdirectory("twonode").FullName;
    /// <summary>
    /// The N format gives 32 hex digits without hyphens, so this project name and its Other_
    /// prefixed twin do not collide with folders already on either node.
    /// </summary>
    private readonly string _project = $"TwoNode_{Guid.NewGuid():N}";
    /// <summary>
    /// Empty until InitializeAsync fills them; DisposeAsync writes these exact bytes back.
    /// </summary>
    private byte[] _sapiIni = [], _instConfig = [];

    /// <summary>
    /// Declared with new while the class lists IAsyncLifetime again, so the interface calls map to
    /// these methods. Each of them must therefore call the base method itself, which is why
    /// base.InitializeAsync runs first.
    /// </summary>
    public new async Task InitializeAsync()
    {
        await base.InitializeAsync();
        var sftp = Connection.SftpClient!;
        // Both files are read before any change, so a failure later in this method still leaves
        // the originals for DisposeAsync to restore.
        _sapiIni = sftp.ReadAllBytes(Sapi + "/Sapi.ini");
        _instConfig = sftp.ReadAllBytes(Sapi + "/InstConfig.ini");
        // Appends a [Remote] section giving the receiver endpoint and the Tx mode; the leading
        // newline keeps the new section off the file's last existing line.
        sftp.AppendAllText(Sapi + "/Sapi.ini", "\n[Remote]\nIP=127.0.0.2\nPort=5000\nTransceiverMode=Tx\n");
        // This is a plain text replacement: if the file does not contain exactly
        // InstrumentType=tTEM, it is written back unchanged and the type check below fails.
        sftp.WriteAllText(Sapi + "/InstConfig.ini", System.Text.Encoding.UTF8.GetString(_instConfig).Replace("InstrumentType=tTEM", "InstrumentType=xTEM"));
        // The service only sees the edited files after a restart, and the program only learns the
        // new type on a fresh connection.
        Connection.SshClient!.RunCommand("systemctl restart sapi");
        await Connection.DisconnectAsync();
        Assert.True(await Connection.ConnectAsync(isUserInitiated: true));
        // These checks confirm that the reconnect read both the new instrument type and the
        // receiver host.
        Assert.Equal("xTEM", Connection.ConnectedInstrumentType);
        Assert.Equal("127.0.0.2", Connection.RxSourceHost);
    }

    public new async Task DisposeAsync()
    {
        // The files are restored through the still-open connection before base.DisposeAsync runs,
        // and the restart makes the service read the originals again.
        Connection.SftpClient!.WriteAllBytes(Sapi + "/Sapi.ini", _sapiIni);
        Connection.SftpClient.WriteAllBytes(Sapi + "/InstConfig.ini", _instConfig);
        Connection.SshClient!.RunCommand("systemctl restart sapi");
        await base.DisposeAsync();
    }

    /// <summary>
    /// Opens a session to the receiver through the transmitter's SSH client; callers hold it in a
    /// using so it is disposed when the test ends.
    /// </summary>
    private Task<DistributedLinuxSession> ReceiverAsync() => DistributedLinuxSessionFactory.OpenAsync(Connection.SshClient!, "127.0.0.2", CancellationToken.None);

    /// <summary>Answers the first window of type T that the program opens, as the user would.</summary>
    private static async Task<TResult> AnsweringAsync<T, TResult>(Func<Task<TResult>> job, Action<T> answer) where T : Window
    {
        T? opened = null;
        // The handler is registered before the job starts, so a window opened synchronously inside
        // job() is still caught. The ??= keeps only the first window, and disposing watch removes
        // the handler.
        using var watch = Window.WindowOpenedEvent.AddClassHandler<T>((w, _) => opened ??= w);
        // The job is started but not awaited, so the loop below can answer its dialog while it
        // runs.
        var running = job();
        var answered = false;
        // Polls every 50 ms, and the answered flag makes the answer run only once even if the job
        // keeps running afterwards. If no window opens, the job's result is returned without any
        // answer.
        while (!running.IsCompleted)
        {
            if (opened is not null && !answered) { answered = true; answer(opened); }
            await Task.Delay(50);
        }
        // Awaiting the finished task returns its result or rethrows its exception.
        return await running;
    }

    /// <summary>The user accepts the receiver project the program offers first (the best match).</summary>
    private static void AcceptOffered(RemoteProjectSelectionView view)
    {
        // Confirms whatever SelectedProject the program preselected, without changing it.
        var model = (RemoteProjectSelectionViewModel)view.DataContext!;
        model.ConfirmSelectionCommand.Execute(null);
    }

    /// <summary>
    /// Builds fixed UTC instants that differ only in second and millisecond, so Tx and Rx stacks
    /// can be placed relative to each other: At(0, 100) is 100 ms after At(0).
    /// </summary>
    private static DateTime At(int second, int ms = 0) => new DateTime(2025, 6, 12, 10, 15, second, ms, DateTimeKind.Utc);

    /// <summary>
    /// Creates a new DownloadService on each call; its DialogService gets an empty service
    /// provider.
    /// </summary>
    private DownloadService Download() => new(Connection, new FileManagementService(Connection, new FileIconService(), Configuration), Messages,
        new DialogService(new ServiceCollection().BuildServiceProvider()));

    [AvaloniaFact]
    public async Task XTemDownloadFetchesTheTxAndTheMatchingRxProjectAndMergesThem()
    {
        // The Tx stacks at 0 s and 1 s carry latitudes 56.5 and 56.6. The Rx stacks at 100 ms and
        // 900 ms carry other data and latitude 55.0, so the merged file shows which node each
        // field came from.
        var tx = Path.Combine(_local, "L1_Tx.ralnevan");
        var rx = Path.Combine(_local, "L1_Rx.ralnevan");
        RalnevanData.Write(tx, RalnevanData.Protocol("xTEM"), 'T', new[]
        {
            new RalnevanData.Stack(false, 'A', At(0), [1, 1, 1], Latitude: 56.5),
            new RalnevanData.Stack(true, 'A', At(1), [2, 2, 2], Latitude: 56.6),
        });
        RalnevanData.Write(rx, RalnevanData.Protocol("xTEM"), 'R', new[]
        {
            new RalnevanData.Stack(false, 'A', At(0, 100), [30, 20, 10], Latitude: 55.0),
            new RalnevanData.Stack(true, 'A', At(0, 900), [60, 40, 20], Latitude: 55.0),
        });
        var remote = $"{Projects}/{_project}";
        // The Tx file goes into a dated subfolder of the project on the transmitter.
        Connection.SftpClient!.CreateDirectory(remote);
        Connection.SftpClient.CreateDirectory(remote + "/20250612");
        using (var stream = File.OpenRead(tx)) Connection.SftpClient.UploadFile(stream, remote + "/20250612/L1_Tx.ralnevan");
        using var receiver = await ReceiverAsync();
        // The receiver gets the same project plus an Other_ project holding the same Rx file. That
        // gives the selection dialog two candidates, and the test can check which one it offers
        // first.
        foreach (var project in new[] { remote, $"{Projects}/Other_{_project}" })
        {
            receiver.SftpClient.CreateDirectory(project);
            receiver.SftpClient.CreateDirectory(project + "/20250612");
            using var stream = File.OpenRead(rx);
            receiver.SftpClient.UploadFile(stream, project + "/20250612/L1_Rx.ralnevan");
        }
        try
        {
            var local = Path.Combine(_local, "download", _project);
            string? offered = null;
            // The offered path is read before confirming, because AcceptOffered confirms the
            // preselection as it stands. The queue entry holds the remote folder, the local target
            // and a flag.
            var result = await AnsweringAsync<RemoteProjectSelectionView, DownloadResult>(
                () => Download().DownloadAsync(new Queue<Tuple<string, string, bool>>(new[] { Tuple.Create(remote, local, true) })),
                view => { offered = ((RemoteProjectSelectionViewModel)view.DataContext!).SelectedProject?.FullPath; AcceptOffered(view); });

            Assert.True(result.Succeeded, result.FailureMessage);
            Assert.True(result.UsedDistributedPipeline);
            // The receiver project with the same path as the transmitter's is the one offered
            // first.
            Assert.Equal(remote, offered);
            var folder = Path.Combine(local, "20250612_Tx"); // the folder that held Tx files is marked so
            // Ordinal ordering makes the check independent of the order GetFiles returns. The
            // merged L1.ralnevan sits beside L1_Rx.rxstb and L1_Tx.txstb.
            Assert.Equal(new[] { "L1.ralnevan", "L1_Rx.rxstb", "L1_Tx.txstb" }, Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
            var merged = RALNEVANFile.Read(Path.Combine(folder, "L1.ralnevan"));
            // The merged header carries 'B', while the inputs were written as 'T' and 'R'.
            Assert.Equal('B', merged.Header.TxRx);
            // The data values come from the Rx stacks, GPSDevice1 comes from the Tx stacks in
            // order, and GPSStart keeps the Rx position.
            Assert.Equal(new[] { new[] { 30f, 20f, 10f }, new[] { 60f, 40f, 20f } }, merged.AllDatastacks.Select(s => s.Non_TaperedData));
            Assert.Equal(new[] { 56.5, 56.6 }, merged.AllDatastacks.Select(s => s.GPSDevice1.Latitude));
            Assert.Equal(new[] { 55.0, 55.0 }, merged.AllDatastacks.Select(s => s.GPSStart.Latitude));
        }
        finally
        {
            // Runs even when an assertion fails: the receiver folders are removed by shell, and
            // the transmitter project through the program's own delete.
            receiver.SshClient.RunCommand($"rm -rf '{remote}' '{Projects}/Other_{_project}'");
            Assert.True(await new FileManagementService(Connection, new FileIconService(), Configuration).DeleteRemoteFileAsync(remote));
        }
    }

    [AvaloniaFact]
    public async Task DeletingAProjectAlsoRemovesTheChosenProjectFromTheReceiver()
    {
        var remote = $"{Projects}/{_project}";
        var other = $"{Projects}/Other_{_project}";
        var files = new FileManagementService(Connection, new FileIconService(), Configuration);
        // The remote directory is initialized first. The transmitter's project is then deleted
        // before the receiver job, so only the receiver side is left for the interactive delete.
        Assert.True(await files.InitializeRemoteDirectoryAsync());
        Connection.SftpClient!.CreateDirectory(remote);
        using var receiver = await ReceiverAsync();
        receiver.SftpClient.CreateDirectory(remote);
        receiver.SftpClient.CreateDirectory(other);
        try
        {
            Assert.True(await files.DeleteRemoteFileAsync(remote));
            // Unlike Download(), this DownloadService is given a Confirming instance where
            // Messages is otherwise passed.
            var download = new DownloadService(Connection, files, new Confirming(), new DialogService(new ServiceCollection().BuildServiceProvider()));
            var result = await AnsweringAsync<RemoteProjectSelectionView, XTemReceiverDeleteResult>(
                () => download.DeleteXTemReceiverProjectInteractiveAsync(_project), AcceptOffered);

            // Only the chosen project is removed from the receiver; the Other_ twin stays, and the
            // transmitter copy remains gone.
            Assert.Equal(XTemReceiverDeleteStatus.Deleted, result.Status);
            Assert.Equal(remote, result.ProjectPath);
            Assert.False(receiver.SftpClient.Exists(remote));
            Assert.True(receiver.SftpClient.Exists(other));
            Assert.False(Connection.SftpClient.Exists(remote));
        }
        finally
        {
            receiver.SshClient.RunCommand($"rm -rf '{remote}' '{other}'");
        }
    }

    /// <summary>
    /// This is a plain Fact rather than an AvaloniaFact, as this job is not run through
    /// AnsweringAsync.
    /// </summary>
    [Fact]
    public async Task AProtocolUploadedOrDeletedOnTheTxAlsoReachesTheRx()
    {
        const string protocols = "/media/tem/teminstrument/Protocols";
        var protocol = Path.Combine(_local, "TwoNode_Test.sts");
        // A protocol already on the transmitter is copied to a local file under a new name, which
        // gives real content to upload.
        File.WriteAllBytes(protocol, Connection.SftpClient!.ReadAllBytes(protocols + "/StandIn_tTEM_Cal1.sts"));
        using var receiver = await ReceiverAsync();
        // The service gets both SFTP clients and the label it reports for each node.
        var service = new UpdateProtocolsService(Connection.SftpClient, protocols, receiver.SftpClient, "Tx", "Rx");
        try
        {
            var uploaded = await service.UploadProtocolAsync(protocol, "TwoNode_Test.sts");
            // UpdatedNodes lists the labels in the order Tx then Rx, and the receiver's copy
            // matches the local file byte for byte.
            Assert.Equal(new[] { "Tx", "Rx" }, uploaded.UpdatedNodes);
            Assert.Equal(File.ReadAllBytes(protocol), receiver.SftpClient.ReadAllBytes(protocols + "/TwoNode_Test.sts"));
            Assert.True(Connection.SftpClient.Exists(protocols + "/TwoNode_Test.sts"));

            // Deleting the protocol removes the file from both nodes.
            await service.DeleteProtocolAsync("TwoNode_Test.sts");
            Assert.False(receiver.SftpClient.Exists(protocols + "/TwoNode_Test.sts"));
            Assert.False(Connection.SftpClient.Exists(protocols + "/TwoNode_Test.sts"));
        }
        finally
        {
            // Removes the file on both nodes whether or not the assertions passed.
            receiver.SshClient.RunCommand($"rm -f '{protocols}/TwoNode_Test.sts'");
            Connection.SshClient!.RunCommand($"rm -f '{protocols}/TwoNode_Test.sts'");
        }
    }

    [AvaloniaFact] // UpdateLicenseView is a dialog of the main window
    public async Task LicenceUpdateSendsOneFilePerNodeAndReadsBothLicenceStatesBack()
    {
        // Each node gets different file contents, so the checks can tell which file landed where.
        var txLicence = Path.Combine(_local, "tx.lic");
        var rxLicence = Path.Combine(_local, "rx.lic");
        File.WriteAllText(txLicence, "LicenseExpiration=2031-06-30\n");
        File.WriteAllText(rxLicence, "LicenseExpiration=2032-01-15\n");
        using var receiver = await ReceiverAsync();
        // The original licences are kept to compare with the .bak files and to restore in the
        // finally block.
        var txOriginal = Connection.SftpClient!.ReadAllBytes(Sapi + "/Sapi.lic");
        var rxOriginal = receiver.SftpClient.ReadAllBytes(Sapi + "/Sapi.lic");
        // Taken before the update and compared at the end to show that the service was restarted.
        var sapi = SapiPid();
        var main = new Window();
        // The headless test app has no desktop lifetime and may not get one once initialized: give it one, as the app has.
        var lifetimeField = typeof(Application).GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Single(f => f.FieldType == typeof(IApplicationLifetime));
        // The previous lifetime is kept and put back in the finally block, so later tests see the
        // app as it was.
        var lifetime = lifetimeField.GetValue(Application.Current);
        lifetimeField.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = main });
        // Shown so the licence dialog has a main window to belong to.
        main.Show();
        try
        {
            // The update service gets the instrument and local root paths, the RunningProgress and
            // PickedFile helpers, and a dialog service with an empty provider.
            var updates = new UpdateInstrumentService(Connection, "/media/tem/teminstrument/", "/C:/sTEM/", new MaintenanceTests.RunningProgress(),
                Messages, new MaintenanceTests.PickedFile(txLicence), new DialogService(new ServiceCollection().BuildServiceProvider()));
            // The dialog is answered as a user would: the receiver label is checked, one licence
            // file is picked per node and Update is run.
            var updated = await AnsweringAsync<UpdateLicenseView, bool>(updates.UpdateLicenseAsync, view =>
            {
                var model = (UpdateLicenseViewModel)view.DataContext!;
                Assert.Equal("Rx (127.0.0.2)", model.RxNodeLabel);
                model.TxLicensePath = txLicence;
                model.RxLicensePath = rxLicence;
                model.UpdateCommand.Execute(null);
            });

            Assert.True(updated);
            // Each node receives its own file, and its previous Sapi.lic is kept as Sapi.lic.bak.
            Assert.Equal(File.ReadAllBytes(txLicence), Connection.SftpClient.ReadAllBytes(Sapi + "/Sapi.lic"));
            Assert.Equal(File.ReadAllBytes(rxLicence), receiver.SftpClient.ReadAllBytes(Sapi + "/Sapi.lic"));
            Assert.Equal(txOriginal, Connection.SftpClient.ReadAllBytes(Sapi + "/Sapi.lic.bak"));
            Assert.Equal(rxOriginal, receiver.SftpClient.ReadAllBytes(Sapi + "/Sapi.lic.bak"));
            Assert.NotEqual(sapi, SapiPid());
            // both nodes' SAPI re-read: the stand-in verifies no licence, so each reports none
            Assert.Equal("NA", Connection.LicenseExpiration);
            Assert.Equal("NA", Connection.LicenseExpiration_Rx);
        }
        finally
        {
            // Undoes the setup: closes the window, restores the lifetime, writes back both
            // original licences and removes both .bak files.
            main.Close();
            lifetimeField.SetValue(Application.Current, lifetime);
            Connection.SftpClient.WriteAllBytes(Sapi + "/Sapi.lic", txOriginal);
            receiver.SftpClient.WriteAllBytes(Sapi + "/Sapi.lic", rxOriginal);
            Connection.SshClient!.RunCommand($"rm -f '{Sapi}/Sapi.lic.bak'");
            receiver.SshClient.RunCommand($"rm -f '{Sapi}/Sapi.lic.bak'");
        }
    }
}
