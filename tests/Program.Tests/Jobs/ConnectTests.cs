namespace Program.Tests.Jobs;

public class ConnectTests : StandIn
{
    [Fact]
    public void ConnectReadsTheInstrumentTypeAndVersionsFromItsSapi()
    {
        Assert.True(Connection.IsConnected);
        Assert.Equal("tTEM", Connection.ConnectedInstrumentType);
        Assert.Equal("9.9.9-standin", Connection.SapiVersion);
        Assert.True(Connection.IsLinuxOs);
        Assert.True(Connection.SftpClient!.Exists("/media/tem/temdata/projects"));
    }
}
