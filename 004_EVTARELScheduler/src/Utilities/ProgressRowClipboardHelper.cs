/*
 * Turns a planned and an actual completion percentage plus an optional day count into one
 * clipboard row and places it on the Windows clipboard. BuildPayload rounds both figures to one
 * decimal, derives the variance through CalculateRoundedVariance and picks the day text. It then
 * renders the same four cells as tab-separated text, as a CF_HTML table via BuildCfHtml and as a
 * preview. TryCopyToClipboard offers the HTML and text formats together and falls back to plain
 * text if that fails.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace EVTAREL.Scheduler.Utilities
{
    /// <summary>
    /// Holds one row built by BuildPayload: the four cell texts, plus the same cells as
    /// tab-separated text, as CF_HTML and as a preview joined by " | ".
    /// </summary>
    public sealed class ProgressRowClipboardPayload
    {
        public string PlannedText { get; set; }
        public string ActualText { get; set; }
        public string VarianceText { get; set; }
        public string NumDaysText { get; set; }
        public string TsvText { get; set; }
        public string CfHtmlText { get; set; }
        public string PreviewText { get; set; }
    }

    /// <summary>
    /// Formaterar plan/utfall/avvikelse och antal dagar för kopiering till urklipp.
    /// </summary>
    public static class ProgressRowClipboardHelper
    {
        /// <summary>
        /// Rounds each input before subtracting, so the variance matches the displayed figures.
        /// Planned 10.04 and actual 10.06 show as 10.0% and 10.1% and give 0.1, not the 0.0 that
        /// rounding 0.02 would give. Planned 12.34 and actual 15.06 give 15.1 − 12.3 = 2.8.
        /// </summary>
        public static double CalculateRoundedVariance(double plannedPercent, double actualPercent)
        {
            double plannedRounded = Math.Round(plannedPercent, 1, MidpointRounding.AwayFromZero);
            double actualRounded = Math.Round(actualPercent, 1, MidpointRounding.AwayFromZero);
            double variance = Math.Round(actualRounded - plannedRounded, 1, MidpointRounding.AwayFromZero);
            // The result is a multiple of 0.1, so this test catches only zero, and it returns a
            // plain 0 for negative zero as well.
            return Math.Abs(variance) < 0.05 ? 0 : variance;
        }

        public static ProgressRowClipboardPayload BuildPayload(
            double plannedPercent,
            double actualPercent,
            double? aheadDelayDays)
        {
            double plannedRounded = Math.Round(plannedPercent, 1, MidpointRounding.AwayFromZero);
            double actualRounded = Math.Round(actualPercent, 1, MidpointRounding.AwayFromZero);
            double variance = CalculateRoundedVariance(plannedPercent, actualPercent);

            string plannedText = plannedRounded.ToString("0.0", CultureInfo.InvariantCulture) + "%";
            string actualText = actualRounded.ToString("0.0", CultureInfo.InvariantCulture) + "%";

            string varianceText;
            // Because the variance is a multiple of 0.1, the ±0.05 thresholds split it cleanly
            // into positive, negative and zero. Negative values already carry their minus sign
            // from ToString.
            if (variance > 0.05)
            {
                varianceText = "+" + variance.ToString("0.0", CultureInfo.InvariantCulture) + "%";
            }
            else if (variance < -0.05)
            {
                varianceText = variance.ToString("0.0", CultureInfo.InvariantCulture) + "%";
            }
            else
            {
                varianceText = "0.0%";
            }

            string numDays;
            // A zero variance gives "pa ratt atg" whatever the day count. Otherwise the days are
            // rounded away from zero: 2.5 gives "+3 dagar", −1.4 gives "-1 dag", 0.4 gives "pa
            // ratt atg", and a missing count gives "n/a".
            if (Math.Abs(variance) < 0.05)
            {
                numDays = "pa ratt atg";
            }
            else if (aheadDelayDays.HasValue)
            {
                int rounded = (int)Math.Round(aheadDelayDays.Value, 0, MidpointRounding.AwayFromZero);
                if (rounded > 0)
                {
                    numDays = "+" + rounded.ToString(CultureInfo.InvariantCulture) + (rounded == 1 ? " dag" : " dagar");
                }
                else if (rounded < 0)
                {
                    int magnitude = Math.Abs(rounded);
                    numDays = rounded.ToString(CultureInfo.InvariantCulture) + (magnitude == 1 ? " dag" : " dagar");
                }
                else
                {
                    numDays = "pa ratt atg";
                }
            }
            else
            {
                numDays = "n/a";
            }

            string tsv = plannedText + "\t" + actualText + "\t" + varianceText + "\t" + numDays;
            string cfHtml = BuildCfHtml(plannedText, actualText, varianceText, numDays);
            string preview = plannedText + " | " + actualText + " | " + varianceText + " | " + numDays;

            return new ProgressRowClipboardPayload
            {
                PlannedText = plannedText,
                ActualText = actualText,
                VarianceText = varianceText,
                NumDaysText = numDays,
                TsvText = tsv,
                CfHtmlText = cfHtml,
                PreviewText = preview,
            };
        }

        /// <summary>
        /// Returns false without touching the clipboard for a null payload or empty tab-separated
        /// text. Returns true once either the full multi-format copy or the text-only fallback
        /// succeeds.
        /// </summary>
        public static bool TryCopyToClipboard(ProgressRowClipboardPayload payload)
        {
            if (payload == null || string.IsNullOrEmpty(payload.TsvText))
            {
                return false;
            }

            try
            {
                DataObject dataObject = new DataObject();

                // CF_HTML först för formaterad inklistring i Outlook/Word.
                if (!string.IsNullOrEmpty(payload.CfHtmlText))
                {
                    dataObject.SetData(DataFormats.Html, true, payload.CfHtmlText);
                }

                // Tabbseparerad text för övriga applikationer.
                dataObject.SetData(DataFormats.UnicodeText, true, payload.TsvText);
                // The tab-separated text goes into both the Unicode and the ANSI text formats, so
                // a paste target that reads either one gets a single row of four cells.
                dataObject.SetData(DataFormats.Text, true, payload.TsvText);

                // copy=true, retries=10, delayMs=100 - robust mot låst urklipp.
                Clipboard.SetDataObject(dataObject, true, 10, 100);
                return true;
            }
            catch
            {
                // Fallback: bara som unicode-text.
                try
                {
                    Clipboard.SetText(payload.TsvText);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Bygger CF_HTML enligt Windows-specifikationen med byte-offsets i headern.
        /// </summary>
        private static string BuildCfHtml(string plannedText, string actualText, string varianceText, string numDaysText)
        {
            string sourceHtml = "<table border=\"1\" cellpadding=\"6\" cellspacing=\"0\">"
                + "<tr>"
                + "<td>" + EncodeHtml(plannedText) + "</td>"
                + "<td>" + EncodeHtml(actualText) + "</td>"
                + "<td>" + EncodeHtml(varianceText) + "</td>"
                + "<td>" + EncodeHtml(numDaysText) + "</td>"
                + "</tr>"
                + "</table>";

            // The header is measured with ten-digit zero placeholders, exactly the width the D10
            // format writes, so its size is fixed at 13 + 22 + 20 + 26 + 24 = 105 bytes.
            int startHtmlByteOffset = Encoding.UTF8.GetByteCount("Version:0.9\r\n"
                + "StartHTML:0000000000\r\n"
                + "EndHTML:0000000000\r\n"
                + "StartFragment:0000000000\r\n"
                + "EndFragment:0000000000\r\n");

            // Offsets count UTF-8 bytes, not characters, so non-ASCII cell text still lines up.
            // StartHTML is 105 and StartFragment is 105 + 20 = 125, just past the start marker.
            int startFragmentByteOffset = startHtmlByteOffset + Encoding.UTF8.GetByteCount("<!--StartFragment-->");
            int endFragmentByteOffset = startFragmentByteOffset + Encoding.UTF8.GetByteCount(sourceHtml);
            int endHtmlByteOffset = endFragmentByteOffset + Encoding.UTF8.GetByteCount("<!--EndFragment-->");

            // StartHTML and EndHTML span the markers and the table, while StartFragment and
            // EndFragment span the table alone.
            return string.Format(CultureInfo.InvariantCulture,
                "Version:0.9\r\n"
                + "StartHTML:{0:D10}\r\n"
                + "EndHTML:{1:D10}\r\n"
                + "StartFragment:{2:D10}\r\n"
                + "EndFragment:{3:D10}\r\n",
                startHtmlByteOffset,
                endHtmlByteOffset,
                startFragmentByteOffset,
                endFragmentByteOffset) + "<!--StartFragment-->" + sourceHtml + "<!--EndFragment-->";
        }

        /// <summary>
        /// Escapes the five characters that are special in HTML text and attributes and passes all
        /// others through unchanged. Null or empty input gives an empty string.
        /// </summary>
        private static string EncodeHtml(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            StringBuilder encoded = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                switch (ch)
                {
                    case '&':
                        encoded.Append("&amp;");
                        break;
                    case '<':
                        encoded.Append("&lt;");
                        break;
                    case '>':
                        encoded.Append("&gt;");
                        break;
                    case '\"':
                        encoded.Append("&quot;");
                        break;
                    case '\'':
                        encoded.Append("&#39;");
                        break;
                    default:
                        encoded.Append(ch);
                        break;
                }
            }

            return encoded.ToString();
        }
    }
}
