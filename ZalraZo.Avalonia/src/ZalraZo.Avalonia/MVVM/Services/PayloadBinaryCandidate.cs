/*
 * Immutable, value-compared record of a payload binary's name, architecture and identity.
 */
using Renci.SshNet;

namespace ZalraZo.Avalonia.MVVM.Services
{
    internal sealed record PayloadBinaryCandidate(string FileName, LinuxArchitecture Architecture, string Identity);
}
