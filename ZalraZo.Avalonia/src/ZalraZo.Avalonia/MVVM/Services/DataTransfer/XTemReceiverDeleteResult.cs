/*
 * Holds a receiver delete's status, with an optional project path and message.
 */
namespace ZalraZo.Avalonia.MVVM.Services.DataTransfer;

public sealed record XTemReceiverDeleteResult(
    XTemReceiverDeleteStatus Status,
    string? ProjectPath = null,
    string? Message = null);
