/*
 * Checks that generated .ralnevan files keep their header and datastacks through a read, save and
 * reread for two minor versions. A second test checks that Merge and MergePooledTx combine a
 * transmitter file with a receiver file.
 */
using FileReaderNET.RALNEVAN;

namespace Program.Tests.Libraries;

public class RalnevanFileTests
{
    /// <summary>
    /// A fixed UTC base instant; the stacks are placed relative to it.
    /// </summary>
    static readonly DateTime T0 = new(2026, 5, 4, 10, 0, 0, DateTimeKind.Utc);

    [Theory]
    [InlineData(4)]
    [InlineData(0)]   // version 4.0 keeps its coordinates in single precision
    public void SavedFileReadsBackWithTheSameHeaderAndDatastacks(byte minorVersion)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        string first = Path.Combine(dir, "a.ralnevan"), second = Path.Combine(dir, "b.ralnevan");
        RalnevanData.Write(first, RalnevanData.Protocol("tTEM"), 'R', new[]
        {
            new RalnevanData.Stack(false, 'A', T0, new[] { 3f, 2f, 1f }),
            new RalnevanData.Stack(true, 'A', T0.AddSeconds(1), new[] { 30f, 20f, 10f }),
        }, minorVersion);

        // Reading the first file and saving it as the second means every checked field has passed
        // through both Read and Save.
        RALNEVANFile.Read(first).Save(second);
        var file = RALNEVANFile.Read(second);

        Assert.Equal("tTEM", file.Header.InstrumentInfo.InstrumentType);
        Assert.Equal(2u, file.Header.SaveStackType);
        Assert.Equal('R', file.Header.TxRx);
        Assert.Equal(2, file.AllDatastacks.Count);
        Assert.Equal(new[] { 30f, 20f, 10f }, file.AllDatastacks[1].Non_TaperedData);
        Assert.True(file.AllDatastacks[1].HighMoment);
        Assert.Equal(T0.AddSeconds(1), file.AllDatastacks[1].GPSStart.Time);
        // 56.1 is the Stack default latitude. The tolerance covers version 4.0, which stores it as
        // a float that differs from 56.1 by less than 1e-5.
        Assert.Equal(56.1, file.AllDatastacks[1].GPSStop.Latitude, 1e-5);
    }

    [Fact]
    public void MergeTakesTheTxHeaderAndDropsRxRecordsAfterTheLastTx()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        string tx = Path.Combine(dir, "tx.ralnevan"), rx = Path.Combine(dir, "rx.ralnevan");
        RalnevanData.Write(tx, RalnevanData.Protocol("xTEM", txPos: "5,6,0"), 'T', new[]
        {
            new RalnevanData.Stack(false, 'A', T0.AddMilliseconds(500), new[] { 1f, 1f, 1f }, Latitude: 55.5),
        });
        RalnevanData.Write(rx, RalnevanData.Protocol("xTEM"), 'R', new[]
        {
            new RalnevanData.Stack(false, 'A', T0.AddMilliseconds(400), new[] { 9f, 8f, 7f }, Latitude: 56.6),
            new RalnevanData.Stack(false, 'A', T0.AddSeconds(5), new[] { 6f, 5f, 4f }),
        });

        var merged = RALNEVANFile.Merge(tx, rx);

        Assert.Equal('B', merged.Header.TxRx);
        // The header comes from the Tx protocol: its txPos of 5,6,0 reads back formatted with two
        // decimals.
        Assert.Contains("TxLoop_XYZPos = 5.00, 6.00, 0.00", merged.Header.ProtocolString);
        var stack = Assert.Single(merged.AllDatastacks);
        Assert.Equal(new[] { 9f, 8f, 7f }, stack.Non_TaperedData);
        Assert.Equal(55.5, stack.GPSDevice1.Latitude);

        // The pooled variant takes already-read Tx stacks plus the Rx path, and it also keeps a
        // single stack here.
        var pooled = RALNEVANFile.MergePooledTx(RALNEVANFile.Read(tx).AllDatastacks, rx, 1000);
        Assert.Single(pooled.AllDatastacks);
    }
}
