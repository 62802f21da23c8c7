/*
 * Runs the data conversion path end to end on generated project folders. Each test writes
 * .ralnevan files, with .stn files for stations, under the per-test Folder. It detects the
 * instrument from them, asks ConversionOrchestrator for one output format, then checks the written
 * files, the summary's converted formats and skipped items, and the progress reports. The
 * orchestrator is built in InitializeAsync, after the configuration has loaded; xUnit calls that
 * method after the constructor and before each test. Some tests change settings, such as the
 * native engines flag, before they convert.
 */
using ConvertersCS.Engine;
using Program.Tests.App;
using ZalraZo.Avalonia.MVVM.Services;
using ZalraZo.Avalonia.MVVM.Services.DataConversion;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.ConversionFormats;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;

namespace Program.Tests.Jobs;

/// <summary>
/// The conversion services joined as App.ConfigureServices joins them (the four registered IConverter formats over
/// ConvertersCS's engines), run on project folders written with RALNEVAN's writer.
/// </summary>
public class ConversionTests : SettingsFolder, IAsyncLifetime
{
    /// <summary>
    /// A fixed start time keeps the record timestamps, and so the outputs, the same on every run.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 5, 4, 10, 0, 0, DateTimeKind.Utc);
    private readonly ConfigurationService _configuration = new(new SecurityService());
    private readonly DataDiscoveryService _discovery = new(new SilentMessages());
    private readonly InstrumentDetectionService _detection = new();
    /// <summary>
    /// Null until InitializeAsync assigns it.
    /// </summary>
    private ConversionOrchestrator _orchestrator = null!;

    public async Task InitializeAsync()
    {
        await _configuration.LoadConfigurationAsync();
        _orchestrator = new ConversionOrchestrator(new IConverter[]
        {
            new AgsWorkbenchFormatConverter(_configuration, new WorkbenchConverterSelector()),
            new AgsSpiaUsfFormatConverter(_discovery, _configuration, new UsfConverter()),
            new UsfRawFormatConverter(_configuration, new UsfConverter()),
            new XyzFormatConverter(_configuration, new XyzConverter()),
        }, _discovery, new ProcessRunner(), new ConverterLocator());
    }

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Collects every progress update. The lock serializes the adds in case reports arrive on more
    /// than one thread.
    /// </summary>
    private sealed class Reports : IProgress<ConversionProgressUpdate>
    {
        public readonly List<ConversionProgressUpdate> All = new();
        public void Report(ConversionProgressUpdate value) { lock (All) All.Add(value); }
    }

    /// <summary>An sTEM project as the instrument stores it: project/date/station/*.ralnevan with its .stn; station s on date folder dates[s-1].</summary>
    private string StemProject(params string[] dates)
    {
        // Station folders are named S00{s}, so the names only keep that form up to nine stations
        // (s = 10 gives S0010). Passing the same date twice puts two stations in one date folder.
        string project = Path.Combine(Folder, "data", "Survey");
        for (int s = 1; s <= dates.Length; s++)
        {
            string station = Path.Combine(project, dates[s - 1], $"L001_S00{s}");
            Directory.CreateDirectory(station);
            string file = Path.Combine(station, $"Survey_L001_S00{s}.ralnevan");
            // Six records, one second apart, alternating between even i (first value false) and
            // odd i (true). The three gate values scale with the station number, so station 2's
            // values are twice station 1's, and the workbench assertions rely on that.
            RalnevanData.Write(file, RalnevanData.Protocol("sTEM"), 'R', Enumerable.Range(0, 6).Select(i =>
                new RalnevanData.Stack(i % 2 == 1, 'A', T0.AddSeconds(i), new[] { 1e-3f * s, 1e-4f * s, 1e-5f * s })));
            // The .stn file sits beside the data file under the same name with its extension
            // changed, and holds one key=value line per field.
            File.WriteAllText(Path.ChangeExtension(file, ".stn"),
                $"Project=Survey\nLineNo=1\nStationNo={s}\nLatitude=56.1\nLongitude=10.2\nElevation=40\nHeading=90\nNotes=n{s}\n");
        }
        return project;
    }

    /// <summary>A tTEM project: one continuous file along a line, transmitter at txPos, by default 9.3 m ahead of the receiver.</summary>
    private string TtemProject(string instrumentType = "tTEM", string txPos = "9.3,0,0.5")
    {
        // Every call writes to the same Line folder, so a test that calls this twice overwrites
        // the one file.
        string project = Path.Combine(Folder, "data", "Line");
        string date = Path.Combine(project, "20260504");
        Directory.CreateDirectory(date);
        // Eight records one second apart, with the first value alternating, latitude rising by
        // 1e-4 per record, and three gate values that halve at each step.
        RalnevanData.Write(Path.Combine(date, "Line_0001.ralnevan"), RalnevanData.Protocol(instrumentType, txPos: txPos), 'R', Enumerable.Range(0, 8).Select(i =>
            new RalnevanData.Stack(i % 2 == 1, 'A', T0.AddSeconds(i), new[] { 0.5f, 0.25f, 0.125f }, Latitude: 56.1 + i * 1e-4)));
        return project;
    }

    /// <summary>
    /// Fails the test with the detection message if detection fails, then converts with the
    /// detected type and name, a single format and no cancellation.
    /// </summary>
    private async Task<ConversionSummary> Convert(string project, OutputFormat format, Reports? progress = null)
    {
        var detected = await _detection.DetectInstrumentAsync(project);
        Assert.True(detected.Success, detected.Message);
        return await _orchestrator.ConvertAsync(new ConversionRequest
        {
            ProjectFolder = project, InstrumentType = detected.InstrumentType,
            InstrumentTypeName = detected.InstrumentTypeName, Formats = new[] { format },
        }, progress, CancellationToken.None);
    }

    /// <summary>
    /// First throws when no line contains part, and that fails the test.
    /// </summary>
    private static string Row(string file, string part) => File.ReadLines(file).First(l => l.Contains(part));

    [Fact]
    public async Task AgsWorkbenchOfAnStemProjectJoinsTheStationsOfAllDateFoldersIntoOneImport()
    {
        // Two stations in two date folders must end up in the single combined .xyz in
        // Workbench_import_files.
        string project = StemProject("20260504", "20260505");
        var progress = new Reports();

        var summary = await Convert(project, OutputFormat.AgsWorkbench, progress);

        Assert.Equal(new[] { "AGS Workbench format" }, summary.ConvertedFormats);
        string xyz = Path.Combine(project, "Workbench_import_files", "sTEM.xyz");
        // Station 2's row shows twice station 1's values (6.25e-07 against 3.125e-07), following
        // the gate values scaled by s.
        Assert.Contains("2.000     20.000   3.12500e-07  3.12500e-08", Row(xyz, "'Survey_L001_S001.ralnevan'"));
        Assert.Contains("2.000     20.000   6.25000e-07  6.25000e-08", Row(xyz, "'Survey_L001_S002.ralnevan'"));
        Assert.True(File.Exists(Path.ChangeExtension(xyz, ".gex")) && File.Exists(Path.ChangeExtension(xyz, ".ttp")));
        var last = progress.All.Last();
        // The last progress report must read 1 of 1 at 100 percent.
        Assert.Equal((1, 1, 100.0), (last.Current, last.Total, last.Percentage));
    }

    [Theory]
    [InlineData("9.3,0,0.5")]
    [InlineData("0,0,0.5")]   // the loop centred under the GPS antenna: no lag to correct
    public async Task AgsWorkbenchOfAContinuousFileWritesItsImportBesideIt(string txPos)
    {
        // Both transmitter positions must convert with no skipped item, and the .xyz, .gex and
        // .ttp files are written in the date folder under the input's name.
        string project = TtemProject(txPos: txPos);

        var summary = await Convert(project, OutputFormat.AgsWorkbench);

        Assert.Empty(summary.SkippedItems);
        string xyz = Path.Combine(project, "20260504", "Line_0001.xyz");
        // 0.25 is the middle gate value written in TtemProject.
        Assert.Contains("2.50000e-01", File.ReadLines(xyz).Last());
        Assert.True(File.Exists(Path.ChangeExtension(xyz, ".gex")) && File.Exists(Path.ChangeExtension(xyz, ".ttp")));
    }

    [Fact]
    public async Task AgsSpiaUsfWritesAStationStackPerStationAndSkipsAStationWithoutItsStn()
    {
        // Both stations sit in the same date folder. Deleting station 2's .stn must skip only that
        // file, giving its full path and the reason in the summary.
        string project = StemProject("20260504", "20260504");
        File.Delete(Path.Combine(project, "20260504", "L001_S002", "Survey_L001_S002.stn"));

        var summary = await Convert(project, OutputFormat.AgsSpiaUsf);

        string usf = Path.Combine(project, "USF_Files_Survey", "L001_S001_Survey_L001_S001.usf");
        Assert.Contains("//StackType: StationStack", File.ReadAllText(usf));
        // The same six-record station gives 2 sweeps here and 6 in the raw format test below.
        Assert.Contains("/SWEEPS: 2", File.ReadAllText(usf));
        Assert.Equal(new[] { "AGS SPIA, USF format" }, summary.ConvertedFormats);
        Assert.Equal(Path.Combine(project, "20260504", "L001_S002", "Survey_L001_S002.ralnevan") + ": Missing or empty .stn file", Assert.Single(summary.SkippedItems));
    }

    [Fact]
    public async Task UsfRawWritesEveryRecordAsASweep()
    {
        string project = StemProject("20260504");

        var summary = await Convert(project, OutputFormat.UsfRaw);

        Assert.Empty(summary.SkippedItems);
        string usf = File.ReadAllText(Path.Combine(project, "USF_Files_Survey", "L001_S001_Survey_L001_S001.usf"));
        Assert.Contains("//StackType: RawStack", usf);
        Assert.Contains("/SWEEPS: 6", usf);
    }

    [Fact]
    public async Task XyzFileWritesTheChannelFileBesideEachInput()
    {
        string project = TtemProject();

        var summary = await Convert(project, OutputFormat.XyzFile);

        Assert.Equal(new[] { "xyz-file" }, summary.ConvertedFormats);
        string row = File.ReadLines(Path.Combine(project, "20260504", "Line_0001_ChA.xyz")).Last();
        // Each row ends with the gate values 0.5, 0.25 and 0.125, followed by three values at a
        // tenth of them.
        Assert.EndsWith("5.00000e-01  2.50000e-01  1.25000e-01  5.00000e-02  2.50000e-02  1.25000e-02", row.TrimEnd());
    }

    [Fact]
    public async Task WithTheNativeEnginesOffAMissingConverterProgramIsReportedByItsPath()
    {
        // With the native engines off, the converter is looked for as a program under the test
        // binaries. Its absence must come back as a skipped item, not as an exception.
        await _configuration.UpdateSettingAsync("Conversion.UseNativeDefault", false);
        string project = TtemProject();

        var summary = await Convert(project, OutputFormat.XyzFile);

        Assert.False(summary.HasConversions);
        // The expected path is built under a Linux folder, so this assertion holds only on Linux.
        string expected = Path.Combine(AppContext.BaseDirectory, "Converters", "Linux", "ralnevan2xyz", "ralnevan2xyz");
        Assert.Equal("xyz-file converter not found: " + expected, Assert.Single(summary.SkippedItems));
    }

    [Theory]
    [InlineData("sTEM", InstrumentType.STEM)]
    [InlineData("sTEMp", InstrumentType.STEMp)]
    [InlineData("xTEM - TEM1", InstrumentType.xTEM)]
    [InlineData("GroundTEM Trek", InstrumentType.TEM2Go)]
    [InlineData("floaTEM", InstrumentType.FloaTEM)]
    [InlineData("tTEM", InstrumentType.TTEM)]
    public async Task TheInstrumentIsDetectedFromTheFileHeader(string header, InstrumentType expected)
    {
        // The header string becomes the project's instrument type. Detection must map it to the
        // enum value and keep the string as the name.
        var detected = await _detection.DetectInstrumentAsync(TtemProject(header));

        Assert.Equal((true, expected, header), (detected.Success, detected.InstrumentType, detected.InstrumentTypeName));
    }

    [Fact]
    public async Task DetectionRefusesMixedInstrumentsAndAFolderWithoutData()
    {
        string empty = Path.Combine(Folder, "empty");
        Directory.CreateDirectory(empty);
        // Both projects go under Folder/data, so detecting on data finds two instrument types.
        StemProject("20260504");
        TtemProject();

        var mixed = await _detection.DetectInstrumentAsync(Path.Combine(Folder, "data"));
        var none = await _detection.DetectInstrumentAsync(empty);

        Assert.False(mixed.Success);
        Assert.StartsWith("Mixed instrument data detected: ", mixed.Message);
        Assert.Equal((false, "Data type not detected. No .ralnevan files were found."), (none.Success, none.Message));
    }

    [Theory]
    [InlineData(InstrumentType.STEM, new[] { OutputFormat.AgsWorkbench, OutputFormat.AgsSpiaUsf, OutputFormat.UsfRaw, OutputFormat.XyzFile })]
    [InlineData(InstrumentType.TTEM, new[] { OutputFormat.AgsWorkbench, OutputFormat.XyzFile })]
    [InlineData(InstrumentType.dTEM, new[] { OutputFormat.XyzFile })]
    [InlineData(InstrumentType.Unknown, new OutputFormat[0])]
    public void AnInstrumentAllowsItsOwnFormatsAndNeverTemImage(InstrumentType instrument, OutputFormat[] allowed)
    {
        // Compares, in OutputFormat's declared order, every value that SupportsConversionFormat
        // allows with the listed ones; any value missing from the list must be refused.
        Assert.Equal(allowed, Enum.GetValues<OutputFormat>().Where(f => instrument.SupportsConversionFormat(f)));
    }

    [Fact]
    public async Task TheOrchestratorSkipsAFormatTheInstrumentDoesNotAllow()
    {
        string project = TtemProject();

        // The line project asks for the raw USF format, which its instrument type doesn't allow,
        // so the orchestrator must skip it with this message rather than convert.
        var summary = await Convert(project, OutputFormat.UsfRaw);

        Assert.Equal("USF-raw: Instrument type not supported.", Assert.Single(summary.SkippedItems));
    }
}
