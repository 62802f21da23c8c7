/*
 * Runs an executable with a single argument string and returns its result asynchronously.
 */
namespace ZalraZo.Avalonia.MVVM.Services.Conversion;

public interface IProcessRunner : IService
{
    Task<ProcessResult> RunAsync(string executablePath, string arguments, CancellationToken cancellationToken);
}
