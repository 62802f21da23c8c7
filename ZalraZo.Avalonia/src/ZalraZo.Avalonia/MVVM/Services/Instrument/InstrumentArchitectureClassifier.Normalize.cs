using System.Text;

namespace ZalraZo.Avalonia.MVVM.Services.Instrument;

public static partial class InstrumentArchitectureClassifier
{
    /// <summary>
    /// Lower-cases a header instrument-type value and drops everything but letters and digits, so that
    /// "xTEM - TEM1", "GroundTEM Trek" or "TEM2Go" can be matched against tokens like "xtem", "groundtemtrek", "tem2go".
    /// </summary>
    private static string Normalize(string? instrumentType)
    {
        // Null, empty and whitespace-only input all normalize to an empty string.
        if (string.IsNullOrWhiteSpace(instrumentType))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(instrumentType.Length);
        foreach (var character in instrumentType)
        {
            // Spaces, hyphens and punctuation are dropped, so "xTEM - TEM1" becomes "xtemtem1".
            if (char.IsLetterOrDigit(character))
            {
                // Invariant lower-casing keeps token matching independent of the current culture.
                builder.Append(char.ToLowerInvariant(character));
            }
        }

        return builder.ToString();
    }
}
