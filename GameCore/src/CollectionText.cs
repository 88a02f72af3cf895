using System;
using System.Collections.Generic;

namespace GameCore;

/// <summary>
/// Display formatting for the collection UI — one place that spells a count, so the detail card, the
/// tooltip, the filter line and the page header all agree.
/// </summary>
public static class CollectionText
{
    /// <summary>
    /// The "no weight" glyph, shown where an entry has no weight.
    /// </summary>
    public const string NoWeight = "—";

    /// <summary>
    /// A catch count, thousands-separated — 12345 reads "12,345".
    /// Invariant-culture so the text never varies by machine.
    /// </summary>
    public static string Count(int value) => value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A weight in grams as kilograms to two places (“0.60 kg”). “—” when there is none.
    /// </summary>
    public static string Weight(int grams) =>
        grams > 0 ? (grams / 1000.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " kg" : NoWeight;

    /// <summary>
    /// The detail panel's rows — Caught/Biggest for a counted section with catches, else none.
    /// </summary>
    public static StatLine[] CardRows(in CollectionEntry entry)
    {
        // Rods and unknown sections get no rows even when noted, since their count is only a used
        // flag.
        if (!CollectionSections.IsCounted(entry.Section) || entry.Count <= 0) return Array.Empty<StatLine>();
        return new[]
        {
            new StatLine("Caught", Count(entry.Count)),
            new StatLine("Biggest", Weight(entry.BiggestGrams)),
        };
    }

    /// <summary>The single-line detail card: "Not caught yet" / "Not collected yet" / "Collected", else empty.</summary>
    public static string CardLine(in CollectionEntry entry)
    {
        bool counted = CollectionSections.IsCounted(entry.Section);
        // Each zero or negative count reads as not yet, with counted sections saying caught and
        // others saying collected.
        if (entry.Count <= 0) return counted ? "Not caught yet" : "Not collected yet";
        // A caught fish returns empty because its figures go in CardRows, so the line and the rows
        // never repeat each other.
        return counted ? string.Empty : "Collected";
    }

    /// <summary>The hover tooltip's key/value lines, 1..3 lines.</summary>
    public static StatLine[] TipLines(in CollectionEntry entry, string placeName, string soldBy)
    {
        var lines = new List<StatLine>(3);
        if (CollectionSections.IsCounted(entry.Section))
        {
            if (entry.Count > 0)
            {
                lines.Add(new StatLine("Caught", Count(entry.Count)));
                lines.Add(new StatLine("Biggest", Weight(entry.BiggestGrams)));
            }
            else lines.Add(new StatLine("Caught", "Not yet"));
            // The place line is added whether or not the fish was caught, giving one to three
            // lines in the counted branch.
            if (!string.IsNullOrEmpty(placeName)) lines.Add(new StatLine("Caught at", placeName));
        }
        else
        {
            // For rods only presence matters, so a count of 1 or 1000 both read "Yes".
            lines.Add(new StatLine("Collected", entry.Count > 0 ? "Yes" : "Not yet"));
            if (!string.IsNullOrEmpty(soldBy)) lines.Add(new StatLine("Sold by", soldBy));
        }
        return lines.ToArray();
    }

    /// <summary>The per-section filter line: "collected / total".</summary>
    public static string Fraction(int collected, int total) => $"{Count(collected)} / {Count(total)}";

    /// <summary>"Complete · collected / total" when all are collected, else "collected / total collected".</summary>
    public static string Summary(int collected, int total) =>
        total > 0 && collected >= total ? "Complete · " + Fraction(collected, total) : Fraction(collected, total) + " collected";
}
