/*
 * Lists the output formats; each IConverter reports exactly one of them through Format.
 */
namespace ZalraZo.Avalonia.MVVM.Services.Conversion.Models;

public enum OutputFormat
{
    TEMimage = 0,
    AgsWorkbench = 1,
    AgsSpiaUsf = 2,
    UsfRaw = 3,
    XyzFile = 4
}
