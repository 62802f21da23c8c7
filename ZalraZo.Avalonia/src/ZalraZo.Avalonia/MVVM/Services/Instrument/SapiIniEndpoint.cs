/*
 * Holds a host IP address and a SapiServicePort that may be null, compared by value as a record.
 */
namespace ZalraZo.Avalonia.MVVM.Services.Instrument;

public sealed record SapiIniEndpoint(string HostIp, int? SapiServicePort);
