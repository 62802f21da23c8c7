using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using ZalraZo.Avalonia.Configuration;
using ZalraZo.Avalonia.Infrastructure.Logging;
using ZalraZo.Avalonia.Localization;
using ZalraZo.Avalonia.MVVM.Models;
using ZalraZo.Avalonia.Platform.Paths;
using ZalraZo.Avalonia.Platform.Protocol;

namespace ZalraZo.Avalonia.MVVM.Services;

public interface ISerialDeviceService
{
    /// <summary>
    /// SSHes into the connected instrument and parses the output of
    /// <c>sapi Com:scan</c> into a list of candidate serial devices.
    /// Returns an empty list when no device is detected (or scan returns no
    /// parsable rows); the caller is responsible for surfacing the failure.
    /// </summary>
    Task<IReadOnlyList<RemoteSerialDevice>> ScanAsync(CancellationToken ct);

    /// <summary>
    /// Runs <c>sapi Com:create &lt;ctor&gt; &lt;comNumber&gt;</c> on the instrument
    /// to bind the detected device to a numbered COM port.
    /// Returns any non-empty stdout the sapi command printed (callers typically
    /// log this verbatim and show it to the user).
    /// </summary>
    Task<string> AssignComPortAsync(RemoteSerialDevice device, int comNumber, CancellationToken ct);

    /// <summary>
    /// Runs <c>sapi Com:delete &lt;comNumber&gt;</c> to remove a previously
    /// assigned COM port. Treats the absence of output as a successful no-op
    /// (sapi returns no stdout for a successful delete).
    /// </summary>
    Task RemoveComPortAsync(int comNumber, CancellationToken ct);

    /// <summary>
    /// Configures a serial port as an Aux device on the instrument.
    /// Executes: sapi Com:modify PortName /dev/ttyXX IVPortAssign Aux:N Baud BR
    /// </summary>
    Task SetAuxPortAsync(string comPath, int auxPortNumber, int baudRate, CancellationToken ct);

    /// <summary>
    /// Verifies that an Aux port assignment was saved correctly by reading
    /// back the port properties via <c>sapi Com:get</c>.
    /// </summary>
    Task<AuxSetupVerification> VerifyAuxSetupAsync(string comPath, int auxPortNumber, int baudRate, CancellationToken ct);

    /// <summary>
    /// Lists all available Aux ports with their current device assignment
    /// by running <c>sapi Com:get Aux / IVPortAssign / Description</c>.
    /// </summary>
    Task<IReadOnlyList<AuxPortEntry>> GetAuxPortsAsync(CancellationToken ct);

    /// <summary>
    /// Checks if the sapi daemon is currently running on the instrument.
    /// Executes: sapi Exit:check
    /// </summary>
    Task<bool> IsSapiRunningAsync(CancellationToken ct);

    /// <summary>
    /// Stops the sapi daemon on the instrument.
    /// Executes: sapi Exit:stop
    /// </summary>
    Task StopSapiAsync(CancellationToken ct);

    /// <summary>
    /// Restarts the sapi daemon on the instrument and reports whether it succeeded.
    /// </summary>
    Task<bool> RestartSapiAsync(CancellationToken ct);

    /// <summary>
    /// Configures the RP2040 serial port to the specified baud rate.
    /// The RP2040 runs its own OS and has a CDC serial port from the STM32 — NOT the STM32 ADC port.
    /// </summary>
    Task ConfigurePortAsync(string devicePath, int baudRate, CancellationToken ct);

    /// <summary>
    /// Streams lines from the device's RX line indefinitely until the cancellation token fires.
    /// </summary>
    IAsyncEnumerable<string> StreamLinesAsync(string devicePath, CancellationToken ct);
}
