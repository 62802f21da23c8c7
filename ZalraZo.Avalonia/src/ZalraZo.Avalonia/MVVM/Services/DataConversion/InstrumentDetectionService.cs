/*
 * Infers a project's instrument type from the instrument-type strings in .ralnevan file headers.
 * The folder is validated synchronously, then the scan runs on a thread-pool task. It reads at
 * most the first 20 files, stops at the second distinct type string, and succeeds only when
 * exactly one type string was read. Unreadable files are skipped, and cancellation propagates as
 * an exception rather than as a failure result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;
using FileReaderNET.RALNEVAN;
namespace ZalraZo.Avalonia.MVVM.Services.DataConversion;
public sealed class InstrumentDetectionService : IInstrumentDetectionService
{
  public string ServiceName => nameof(InstrumentDetectionService);
  public Task<InstrumentDetectionResult> DetectInstrumentAsync(string projectFolder, CancellationToken cancellationToken = default)
  {
    if (string.IsNullOrWhiteSpace(projectFolder) || !Directory.Exists(projectFolder))
    {
      return Task.FromResult(InstrumentDetectionResult.Failure("Project directory not found."));
    }
    return Task.Run(() => DetectInternal(projectFolder, cancellationToken), cancellationToken);
  }
  private static InstrumentDetectionResult DetectInternal(string projectFolder, CancellationToken cancellationToken)
  {
    try
    {
      // The full recursive file list is built before the 20-file limit is applied.
      var ralnevanFiles = Directory.GetFiles(projectFolder, "*.ralnevan", SearchOption.AllDirectories);
      if (ralnevanFiles.Length == 0)
      {
        return InstrumentDetectionResult.Failure("Data type not detected. No .ralnevan files were found.");
      }
      // Keyed by the trimmed header string, ignoring case, so "TEM2Go" and "tem2go" count as one
      // type. The stored InstrumentType comes from the first spelling seen.
      var detectedTypes = new Dictionary<string, (InstrumentType Type, int Count)>(StringComparer.OrdinalIgnoreCase);
      foreach (var ralnevanFile in ralnevanFiles.Take(20)) // limit scanning for performance
      {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
          var ralnevanData = RALNEVANFile.Read(ralnevanFile);
          string? typeStr = ralnevanData?.Header?.InstrumentInfo?.InstrumentType;
          if (!string.IsNullOrWhiteSpace(typeStr))
          {
            string trimmedType = typeStr!.Trim();
            var type = InstrumentTypeExtensions.FromString(trimmedType);
            if (detectedTypes.TryGetValue(trimmedType, out var existing))
            {
              detectedTypes[trimmedType] = (existing.Type, existing.Count + 1);
            }
            else
            {
              detectedTypes[trimmedType] = (type, 1);
            }
            // Returns as soon as a second distinct string appears; for example, files reading "A"
            // then "B" fail with both names listed.
            if (detectedTypes.Count > 1)
            {
              var typeNames = detectedTypes.Keys.ToList();
              return InstrumentDetectionResult.Failure($"Mixed instrument data detected: {string.Join(", ", typeNames)}. Please choose a folder containing data for a single instrument type and try again.");
            }
          }
        }
        catch
        {
          // Ignore parse errors and continue scanning other files.
          continue;
        }
      }
      // Zero keys means none of the files read had a usable type string.
      if (detectedTypes.Count == 1)
      {
        var detected = detectedTypes.First();
        return InstrumentDetectionResult.SuccessResult(detected.Value.Type, detected.Key);
      }
      return InstrumentDetectionResult.Failure("Data type not detected. Unable to read instrument type from file headers.");
    }
    catch (OperationCanceledException)
    {
      // Rethrown so callers see cancellation rather than a failure result. Any other error, such
      // as one from the file listing, becomes a failure message.
      throw;
    }
    catch (Exception ex)
    {
      return InstrumentDetectionResult.Failure($"Error detecting instrument type: {ex.Message}");
    }
  }
}
