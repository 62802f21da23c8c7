/*
 * Holds a process's exit code and output; an exit code of zero means success.
 */
namespace ZalraZo.Avalonia.MVVM.Services.DataConversion;
public readonly record struct ProcessResult(int ExitCode, string StandardOutput, string StandardError)
{
  public bool IsSuccess => ExitCode == 0;
}
