using System;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using ZalraZo.Avalonia.MVVM.Services.Instrument;

namespace ZalraZo.Avalonia.MVVM.Views
{
    /// <summary>
    /// Formats the license validator output for a dialog <see cref="TextBlock"/>.
    /// Lines classified as valid render green; lines classified as invalid
    /// render red. Any other line passes through unchanged with default color.
    ///
    /// Classification uses <see cref="LicenseStatusFormatter"/>.
    /// </summary>
    internal static class LicenseTextDecorator
    {
        /// <summary>Applies per-line color to an inlines collection.</summary>
        public static void Apply(TextBlock textBlock, string message)
        {
            if (textBlock == null)
            {
                return;
            }

            (textBlock.Inlines as InlineCollection)?.Clear();

            // Inlines are cleared first, so a null or empty message leaves the block blank instead
            // of showing earlier text.
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            // CRLF is folded to LF first; otherwise each line keeps a trailing '\r' that reaches
            // the classifier and the run.
            string[] lines = message.Replace("\r\n", "\n").Split('\n');
            // N lines give N runs and N-1 breaks; "a\nb\n" yields runs "a", "b" and an empty one.
            for (int i = 0; i < lines.Length; i++)
            {
                var run = new Run(lines[i]);
                bool? isValid = LicenseStatusFormatter.ClassifyLine(lines[i]);
                // Null means the line is unclassified and keeps the default color and weight.
                if (isValid.HasValue)
                {
                    if (isValid.Value)
                    {
                        run.Foreground = ValidBrush;
                        run.FontWeight = FontWeight.SemiBold;
                    }
                    else
                    {
                        run.Foreground = InvalidBrush;
                        run.FontWeight = FontWeight.SemiBold;
                    }
                }

                (textBlock.Inlines as InlineCollection)?.Add(run);

                // Newline between lines — LineBreak preserves multi-line
                // copy-paste and keeps the dialog readable.
                if (i < lines.Length - 1)
                {
                    (textBlock.Inlines as InlineCollection)?.Add(new LineBreak());
                }
            }
        }

        private static readonly IBrush ValidBrush = new SolidColorBrush(Color.Parse("#1B8A3A"), 1.0);
        private static readonly IBrush InvalidBrush = new SolidColorBrush(Color.Parse("#C62828"), 1.0);
    }
}
