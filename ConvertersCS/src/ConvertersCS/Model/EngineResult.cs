/*
 * Reports the outcome of an engine run. Ok carries output paths and no error, and Fail carries an
 * error with an empty file list.
 */
namespace ConvertersCS.Model;

public sealed record EngineResult(bool Success, IReadOnlyList<string> OutputFiles, string? Error)
{
    public static EngineResult Ok(params string[] outputFiles) => new(true, outputFiles, null);
    public static EngineResult Ok(IReadOnlyList<string> outputFiles) => new(true, outputFiles, null);
    public static EngineResult Fail(string error) => new(false, Array.Empty<string>(), error);
}
