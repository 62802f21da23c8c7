namespace Program.Tests.Jobs;

public class ConnectTests : StandIn
{
    [Fact]
    public void ConnectReadsTheInstrumentTypeAndVersionsFromItsSapi()
    {
        Assert.True(Connection.IsConnected);
        Assert.Equal("tTEM", Connection.ConnectedInstrumentType);
        Assert.Equal("9.9.9-standin", Connection.SapiVersion);
        // [6..] drops the six characters of "BoxID=".
        var boxId = Connection.SftpClient!.ReadAllLines("/media/tem/teminstrument/Sapi/InstConfig.ini").Single(l => l.StartsWith("BoxID="))[6..];
        Assert.Equal(boxId, Connection.ConnectedInstrumentId); // SAPI's Status.BoxID
        Assert.True(Connection.IsLinuxOs);
        Assert.True(Connection.SftpClient!.Exists("/media/tem/temdata/projects"));
    }
}
