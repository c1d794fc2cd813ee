/*
 * Builds ADIF text from logged contacts: a fixed header, then one record per entry, each closed by
 * EOR. Every field passes through Field, which skips empty values; name, QTH and notes go through
 * InternationalField, which writes an ASCII copy and adds an _INTL field when the text holds
 * non-ASCII characters.
 */
using System.Globalization;
using System.Text;

namespace qrvCAT.Logbook;

public static class AdifExporter
{
    public static string Export(IEnumerable<QsoEntry> entries)
    {
        var output = new StringBuilder("qrvCAT logbook\n<ADIF_VER:5>3.1.4\n<PROGRAMID:6>qrvCAT\n<EOH>\n\n");
        foreach (var entry in entries)
        {
            var started = entry.StartedUtc.UtcDateTime;
            Field(output, "CALL", entry.Call);
            InternationalField(output, "NAME", entry.Name);
            InternationalField(output, "QTH", entry.Qth);
            Field(output, "QSO_DATE", started.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            Field(output, "TIME_ON", started.ToString("HHmmss", CultureInfo.InvariantCulture));
            // Hertz to megahertz with up to six decimals and no trailing zeros, e.g. 7100000
            // becomes "7.1".
            Field(output, "FREQ", (entry.FrequencyHz / 1_000_000m).ToString("0.######", CultureInfo.InvariantCulture));
            // USB and LSB are written as SSB, with the sideband kept in SUBMODE; other modes pass
            // through unchanged.
            Field(output, "MODE", entry.Mode is "USB" or "LSB" ? "SSB" : entry.Mode);
            if (entry.Mode is "USB" or "LSB")
            {
                Field(output, "SUBMODE", entry.Mode);
            }
            Field(output, "RST_SENT", entry.RstSent);
            Field(output, "RST_RCVD", entry.RstReceived);
            InternationalField(output, "COMMENT", entry.Notes);
            output.Append("<EOR>\n");
        }
        return output.ToString();
    }

    private static void InternationalField(StringBuilder text, string name, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        // Each char above 127 becomes '?', e.g. "Zoë" is written as "Zo?" here.
        Field(text, name, new string(value.Select(c => c <= 127 ? c : '?').ToArray()));
        if (value.Any(c => c > 127))
        {
            Field(text, name + "_INTL", value);
        }
    }

    private static void Field(StringBuilder text, string name, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }
        // The length prefix counts runes, so a surrogate pair counts as one.
        text.Append('<').Append(name).Append(':').Append(value.EnumerateRunes().Count()).Append('>').Append(value).Append(' ');
    }
}
