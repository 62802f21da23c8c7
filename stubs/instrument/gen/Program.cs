// Makes the .ralnevan data of the instrument stand-in (stubs/instrument) with the project's own
// writer (RALNEVAN RALNEVANWriter), from the protocols (.sts) of the stand-in's tree.
// Usage: dotnet run --project stubs/instrument/gen -- stubs/instrument/tree
using System.Runtime.CompilerServices;
using BrabeLio.RALNEVAN;
using FileReaderNET.RALNEVAN;

string tree = args[0];
string protocols = Path.Combine(tree, "media/tem/teminstrument/Protocols");
string projects = Path.Combine(tree, "media/tem/temdata/projects");
var t0 = new DateTime(2025, 6, 12, 10, 15, 0, DateTimeKind.Utc);

// tTEM: continuous, 12 records along a line, SaveStackType 2 (from the protocol)
Make(Path.Combine(protocols, "StandIn_tTEM_Cal1.sts"),
     Path.Combine(projects, "DemoTTEM/20250612/DemoTTEM_20250612_0001.ralnevan"), 12, t0, 4.0, moving: true);
// sTEM: one station, 6 records, SaveStackType 3
Make(Path.Combine(protocols, "StandIn_sTEM_Cal2.sts"),
     Path.Combine(projects, "DemoSTEM/20250612/L001_S001/DemoSTEM_L001_S001.ralnevan"), 6, t0.AddHours(2), 2.0, moving: false);

static void Make(string stsPath, string outPath, int records, DateTime start, double stepSeconds, bool moving)
{
    string protocol = File.ReadAllText(stsPath).Replace("\r\n", "\n");
    uint saveType = uint.Parse(Ini(protocol, "SaveStackType"));
    // Header: written with the project's writer, read back so that its protocol is parsed and checked.
    var ms = new MemoryStream();
    var w = new RALNEVANWriter(ms);
    w.Write((byte)4); w.Write((byte)4);
    w.WriteString("VERSION 4.4");
    w.WriteString(protocol);
    w.Write(saveType);
    w.Write((byte)1);                                  // BoxId
    w.Write('T');                                      // TxRx
    w.Write(new byte[] { 5, 0, 0, 0, 0, 0, 0, 1 });    // serial number
    w.Write(1.0f);                                     // firmware version
    w.Write(new byte[] { 0, 0, 0, 1 });                // pickup amp SN
    w.Flush();
    ms.Position = 0;
    Header header = new Header(new RALNEVANReader(ms));

    float[] lmCentres = Array(protocol, "LM_ChA_CenterTime"), hmCentres = Array(protocol, "HM_ChA_CenterTime");
    var stacks = new List<Datastack>();
    for (int i = 0; i < records; i++)
    {
        bool hm = i % 2 == 1;
        float[] centres = hm ? hmCentres : lmCentres;
        float current = hm ? 30f : 3f;
        // dB/dt falling as t^-2.5, 3 % noise-free standard deviation
        float[] data = centres.Select(t => (float)(current * 1e-3 * Math.Pow(t, -2.5))).ToArray();
        float[] std = centres.Select(_ => 0.03f).ToArray();
        DateTime time = start.AddSeconds(i * stepSeconds);
        double lat = 56.15 + (moving ? i * 2e-5 : 0), lon = 10.20 + (moving ? i * 1e-5 : 0);
        // GetUninitializedObject runs no constructor and no field initializer, so every field that
        // isn't set below stays null or zero.
        var ds = (Datastack)RuntimeHelpers.GetUninitializedObject(typeof(Datastack));
        ds.HighMoment = hm;
        ds.Channel = Datastack.ChannelID.A;
        ds.NGates = ds.NTaperedGates = (uint)centres.Length;
        ds.NTransients = 1;
        ds.TxOn = true;
        ds.RxBatteryVoltage = 12.4f;
        ds.GPSStart = Gps(time, lat, lon, moving);
        ds.GPSStop = Gps(time.AddSeconds(stepSeconds * 0.9), lat + (moving ? 1e-5 : 0), lon, moving);
        ds.GPSDevice1 = Gps(time, lat, lon, moving);
        ds.GPSDevice2 = new GPS();
        ds.AuxDevice1Values = new(); ds.AuxDevice2Values = new();
        ds.SampleCounter = (uint)i;
        ds.TxTemp = new byte[] { 30, 31, 32, 33 };
        ds.TxRegOutVolt = 24f; ds.TxHPInVolt = 25f; ds.TxLPInVolt = 12f;
        ds.TxCurrent = current;
        ds.TransientCount = 1;
        ds.RawTransientData = System.Array.Empty<float[]>();
        ds.Non_TaperedData = data; ds.Non_TaperedSTD = std;
        ds.TaperedData = data; ds.TaperedSTD = std;
        stacks.Add(ds);
    }
    Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
    RALNEVANFile.Write(outPath, header, stacks);
    var back = RALNEVANFile.Read(outPath, out var messages);
    Console.WriteLine($"{outPath}: {back.AllDatastacks.Count} records, {back.Header.InstrumentInfo.InstrumentType}, {messages.Count()} protocol messages");
}

static GPS Gps(DateTime time, double lat, double lon, bool moving) => new GPS
{
    Time = time, Speed = moving ? 2.5f : 0f, COG = 30f, Lock = true, Mode = 1,
    Latitude = lat, Longitude = lon, Altitude = 42.5f, Satelites = 12, Quality = 4,
};

static string Ini(string text, string key) =>
    text.Split('\n').First(l => l.TrimStart().StartsWith(key + " ") || l.TrimStart().StartsWith(key + "=")).Split('=', 2)[1].Trim();

static float[] Array(string text, string key) =>
    Ini(text, key).Split(',').Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
