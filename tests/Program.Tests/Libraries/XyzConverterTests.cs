/*
 * Converts a generated two-channel .ralnevan file into one .xyz file per channel and checks the
 * written data rows and gate times. A second test checks that a missing input produces an .err
 * file beside it.
 */
using ConvertersCS.Engine;
using ConvertersCS.Model;

namespace Program.Tests.Libraries;

public class XyzConverterTests
{
    [Fact]
    public void ConvertWritesTheChannelFilesWithTheDatastackValues()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        string input = Path.Combine(dir, "line1.ralnevan");
        var t0 = new DateTime(2026, 5, 4, 10, 0, 0, DateTimeKind.Utc);
        // Both channels are active, and ChB's centre times are changed to 4, 8, 16, so each
        // channel's file can be told apart by its gate times.
        RalnevanData.Write(input, RalnevanData.Protocol("tTEM", "AB").Replace("LM_ChB_CenterTime=3.75,7.5,15", "LM_ChB_CenterTime=4,8,16"), 'R', new[]
        {
            new RalnevanData.Stack(false, 'A', t0, new[] { 0.125f, 0.0625f, 0.03125f }),
            new RalnevanData.Stack(false, 'B', t0, new[] { 0.5f, 0.25f, 0.75f }),
        });

        var result = new XyzConverter().Convert(new EngineRequest(input, EngineInstrument.ContinuousInstrument, "tTEM"));

        Assert.True(result.Success, result.Error);
        // There is one output file per channel, named after the input with _ChA or _ChB.
        Assert.Equal(new[] { "line1_ChA.xyz", "line1_ChB.xyz" }, result.OutputFiles.Select(Path.GetFileName));
        string chA = File.ReadLines(Path.Combine(dir, "line1_ChA.xyz")).Last();
        // The last row starts with the stack time and the default position of 56.1, 10.2.
        Assert.StartsWith("20260504  10:00:00.000000    56.1000000   10.2000000", chA);
        // The six values are the three data values followed by the second array that
        // RalnevanData.Write stores, each value a tenth of the first: 0.125 / 10 = 0.0125.
        Assert.EndsWith("1.25000e-01  6.25000e-02  3.12500e-02  1.25000e-02  6.25000e-03  3.12500e-03", chA.TrimEnd());
        string chB = File.ReadLines(Path.Combine(dir, "line1_ChB.xyz")).Last();
        Assert.EndsWith("5.00000e-01  2.50000e-01  7.50000e-01  5.00000e-02  2.50000e-02  7.50000e-02", chB.TrimEnd());
        // each channel's file lists that channel's gate times
        string CenterTimes(string file) => File.ReadLines(Path.Combine(dir, file)).First(l => l.StartsWith("LM_CenterTime="));
        // The protocol's centre times come out scaled by 1e-6: ChA's 3.75 becomes 3.75e-6, and
        // ChB's 4 becomes 4e-6.
        Assert.Contains("3.75000e-06", CenterTimes("line1_ChA.xyz"));
        Assert.Contains("4.00000e-06", CenterTimes("line1_ChB.xyz"));
    }

    [Fact]
    public void AFailingInputGivesItsErrFile()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        string input = Path.Combine(dir, "missing.ralnevan");

        // No file is written at this path, so conversion starts from an input that does not exist.
        var result = new XyzConverter().Convert(new EngineRequest(input, EngineInstrument.ContinuousInstrument, "tTEM"));

        Assert.False(result.Success);
        // The error file takes the input's name with .err, in the same folder.
        Assert.Contains("does not exist", File.ReadAllText(Path.Combine(dir, "missing.err")));
    }
}
