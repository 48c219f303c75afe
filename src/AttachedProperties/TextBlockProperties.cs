/*
 * Attached properties that fill a TextBlock from a format string whose numbered placeholders are
 * replaced by hyperlinks. A change to either StringFormat or HyperlinkArgs rebuilds the content,
 * so both can be set in either order. Without hyperlinks, the format is shown as plain Text. With
 * hyperlinks, the string is split into text runs and Hyperlink inlines. Any failure falls back to
 * the raw format text and is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using zaldeRia.Setup.Diagnostic;

namespace zaldeRia.Setup.AttachedProperties
{
    public static class TextBlockProperties
    {
        private static readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger(nameof(TextBlockProperties));

        public static readonly DependencyProperty StringFormatProperty =
            DependencyProperty.RegisterAttached("StringFormat", typeof(string), typeof(TextBlock),
                new PropertyMetadata(null, (o, _) => ApplyStringFormat((TextBlock)o)));

        private static void ApplyStringFormat(TextBlock textBlock)
        {
            var stringFormat = GetStringFormat(textBlock);
            if (stringFormat == null)
            {
                // A null format clears the text.
                textBlock.Text = null;

                return;
            }

            var hyperlinks = (GetHyperlinkArgs(textBlock) ?? Enumerable.Empty<Hyperlink>()).ToArray();
            if (!hyperlinks.Any())
            {
                textBlock.Text = stringFormat;

                return;
            }

            try
            {
                // Example: "Read {0} or {1}" splits into "Read ", "0", " or " and "1", giving a
                // run, hyperlink 0, a run and hyperlink 1. Braces are dropped even where they do
                // not enclose a number.
                var words = stringFormat.Split(new[] { '{', '}' }, StringSplitOptions.RemoveEmptyEntries);

                textBlock.Inlines.Clear();
                foreach (var word in words)
                {
                    // Only single-digit pieces count as placeholders, so {0} to {9} work. A piece
                    // such as "10" is added as plain text.
                    if (char.TryParse(word, out var c) && char.IsDigit(c))
                    {
                        var index = (int)char.GetNumericValue(c);
                        // An index past the end of the list throws. The catch below then shows the
                        // raw format instead.
                        textBlock.Inlines.Add(hyperlinks.ElementAt(index));
                    }
                    else
                    {
                        textBlock.Inlines.Add(word);
                    }
                }
            }
            catch (Exception e)
            {
                textBlock.Text = stringFormat;
                _logger.Info($"{nameof(StringFormatProperty)} has invalid value: {stringFormat}");
                _logger.Error(e, nameof(TextBlockProperties));
            }
        }

        public static string GetStringFormat(UIElement element)
        {
            return (string) element.GetValue(StringFormatProperty);
        }

        public static void SetStringFormat(UIElement element, string value)
        {
            element.SetValue(StringFormatProperty, value);
        }

        public static readonly DependencyProperty HyperlinkArgsProperty =
            DependencyProperty.RegisterAttached("HyperlinkArgs", typeof(IEnumerable<Hyperlink>), typeof(TextBlock),
                new PropertyMetadata(Enumerable.Empty<Hyperlink>(),
                    (o, _) => ApplyStringFormat((TextBlock) o)));

        public static IEnumerable<Hyperlink> GetHyperlinkArgs(UIElement element)
        {
            return (IEnumerable<Hyperlink>) element.GetValue(HyperlinkArgsProperty);
        }

        public static void SetHyperlinkArgs(UIElement element, IEnumerable<Hyperlink> value)
        {
            element.SetValue(HyperlinkArgsProperty, value);
        }
    }
}
