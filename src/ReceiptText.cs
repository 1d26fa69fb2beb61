using System;
using System.Globalization;
using System.Text;

namespace ShiftSlip;

/// <summary>
/// The words of the receipt: labels for the card and the plain text that is copied. Every fixed word
/// keeps to the characters ReceiptArt has glyphs for.
/// </summary>
internal static class ReceiptText
{
    /// <summary>
    /// The same facts as the card, one per line, for the clipboard.
    /// </summary>
    internal static string Format(Shift shift)
    {
        var text = new StringBuilder();
        text.AppendLine("SHIFTSLIP - SALVAGE INCIDENT RECEIPT");
        text.AppendLine("SHIFT " + shift.Floor.ToString("00", CultureInfo.InvariantCulture) + " / " +
            Clock(shift.Seconds) + " - " + Status(shift.End));
        text.AppendLine("SITE: " + shift.Site);
        text.AppendLine("VALUE BANKED: " + Money(shift.Banked));
        text.AppendLine("VALUE LOST: " + Money(shift.Lost));
        text.AppendLine("SHATTERED: " + ReceiptArt.Count(shift.Shattered));
        text.AppendLine("DOWN / REVIVED: " + ReceiptArt.Count(shift.Downs) + " / " +
            ReceiptArt.Count(shift.Revivals));
        text.AppendLine("BIGGEST LOSS: " + (shift.BiggestLoss == null
            ? "NO VALUE LOST" : shift.BiggestLoss.Label + " " + Delta(shift.BiggestLoss)));
        text.AppendLine("INCIDENTS: " + ReceiptArt.Count(shift.IncidentCount) + " RECORDED");
        foreach (var entry in shift.Incidents)
        {
            text.AppendLine((Clock((int)entry.Stamp) + " " + Verb(entry.Kind) + " " + entry.Label + " " +
                Delta(entry)).TrimEnd());
        }

        var hidden = shift.IncidentCount - shift.Incidents.Count;
        if (hidden > 0)
        {
            text.AppendLine("+" + ReceiptArt.Count(hidden) + " EARLIER INCIDENTS NOT KEPT");
        }

        return text.ToString();
    }

    /// <summary>
    /// "Valuable Vase Small(Clone)" reads "Vase Small".
    /// </summary>
    internal static string ItemName(string name)
    {
        const string clone = "(Clone)";
        const string prefix = "Valuable";
        if (name.EndsWith(clone, StringComparison.Ordinal))
        {
            name = name.Substring(0, name.Length - clone.Length);
        }

        if (name.StartsWith(prefix, StringComparison.Ordinal))
        {
            name = name.Substring(prefix.Length);
        }

        return name.Trim();
    }

    /// <summary>
    /// At most 14 characters, the width of the status box at scale 2.
    /// </summary>
    internal static string Status(ShiftEnd end)
    {
        switch (end)
        {
            case ShiftEnd.Cleared:
                return "CLEARED";
            case ShiftEnd.Wiped:
                return "CREW WIPED";
            case ShiftEnd.Interrupted:
                return "INTERRUPTED";
            default:
                return "ON SHIFT";
        }
    }

    /// <summary>
    /// Minutes and seconds; minutes go on past an hour, so 3725 reads "62:05".
    /// </summary>
    internal static string Clock(int seconds)
    {
        return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", seconds / 60, seconds % 60);
    }

    internal static string Money(int dollars)
    {
        return "$" + dollars.ToString("N0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Losses take a minus and deposits a plus; downs and revivals carry no amount.
    /// </summary>
    internal static string Delta(Incident entry)
    {
        switch (entry.Kind)
        {
            case IncidentKind.Damage:
            case IncidentKind.Shatter:
                return "-" + Money(entry.Amount);
            case IncidentKind.Deposit:
                return "+" + Money(entry.Amount);
            default:
                return "";
        }
    }

    /// <summary>
    /// At most 11 characters, the gap between the verb and the label columns at scale 2.
    /// </summary>
    internal static string Verb(IncidentKind kind)
    {
        switch (kind)
        {
            case IncidentKind.Damage:
                return "DAMAGED";
            case IncidentKind.Shatter:
                return "SHATTERED";
            case IncidentKind.Down:
                return "DOWNED";
            case IncidentKind.Revival:
                return "REVIVED";
            default:
                return "DEPOSITED";
        }
    }
}
