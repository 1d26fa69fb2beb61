using System;
using System.Collections.Generic;

namespace ShiftSlip;

/// <summary>
/// Running is a shift still open; the others say how it closed.
/// </summary>
internal enum ShiftEnd
{
    Running,
    Cleared,
    Wiped,
    Interrupted,
}

internal enum IncidentKind
{
    Damage,
    Shatter,
    Down,
    Revival,
    Deposit,
}

/// <summary>
/// One row of the receipt. Stamp is seconds from the start of the shift, and Amount is whole
/// dollars, 0 for a down or a revival.
/// </summary>
internal sealed class Incident
{
    internal Incident(IncidentKind kind, double stamp, string label, int amount)
    {
        Kind = kind;
        Stamp = stamp;
        Label = label;
        Amount = amount;
    }

    internal IncidentKind Kind { get; }
    internal double Stamp { get; }
    internal string Label { get; }
    internal int Amount { get; }
}

/// <summary>
/// The record of one salvage floor: totals, the biggest loss, and the newest incidents up to the
/// number it keeps.
/// </summary>
internal sealed class Shift
{
    private readonly double started;
    private readonly int keep;
    private readonly List<Incident> incidents = new();
    private readonly HashSet<int> shatteredKeys = new();
    private readonly List<int> crew = new();

    internal Shift(int floor, string site, double started, int keep)
    {
        Floor = floor;
        Site = site;
        this.started = started;
        this.keep = keep;
    }

    internal int Floor { get; }
    internal string Site { get; }
    internal ShiftEnd End { get; private set; }
    internal int Seconds { get; private set; }
    internal int Revision { get; private set; }
    internal int Banked { get; private set; }
    internal int Lost { get; private set; }
    internal int Shattered { get; private set; }
    internal int Downs { get; private set; }
    internal int Revivals { get; private set; }
    internal Incident BiggestLoss { get; private set; }
    internal int IncidentCount { get; private set; }
    internal IReadOnlyList<Incident> Incidents => incidents;

    /// <summary>
    /// Moves the clock of an open shift; a closed one keeps its closing time.
    /// </summary>
    internal void Tick(double now)
    {
        if (End == ShiftEnd.Running)
        {
            Seconds = (int)(now - started);
        }
    }

    internal void Close(ShiftEnd end, double now)
    {
        Tick(now);
        End = end;
        Revision++;
    }

    /// <summary>
    /// Key is the item's instance id, so an item that shatters twice counts once.
    /// </summary>
    internal void Loss(int key, string label, int amount, bool shattered, double now)
    {
        if (amount <= 0 || (shattered && !shatteredKeys.Add(key)))
        {
            return;
        }

        Lost += amount;
        if (shattered)
        {
            Shattered++;
        }

        var incident = Record(shattered ? IncidentKind.Shatter : IncidentKind.Damage, label, amount, now);
        if (BiggestLoss == null || amount > BiggestLoss.Amount)
        {
            BiggestLoss = incident;
        }
    }

    /// <summary>
    /// Crew members are numbered by the order this shift first saw them change.
    /// </summary>
    internal void Crew(int id, bool downNow, bool downBefore, double now)
    {
        if (downNow == downBefore)
        {
            return;
        }

        var number = crew.IndexOf(id) + 1;
        if (number == 0)
        {
            crew.Add(id);
            number = crew.Count;
        }

        var label = "CREW " + ReceiptArt.Count(number);
        if (downNow)
        {
            Downs++;
            Record(IncidentKind.Down, label, 0, now);
        }
        else
        {
            Revivals++;
            Record(IncidentKind.Revival, label, 0, now);
        }
    }

    internal void Bank(int paid, double now)
    {
        if (paid > 0)
        {
            Banked += paid;
            Record(IncidentKind.Deposit, "EXTRACTION", paid, now);
        }
    }

    private Incident Record(IncidentKind kind, string label, int amount, double now)
    {
        var incident = new Incident(kind, now - started, label, amount);
        incidents.Add(incident);
        if (incidents.Count > keep)
        {
            incidents.RemoveAt(0);
        }

        IncidentCount++;
        Revision++;
        return incident;
    }

    /// <summary>
    /// How far the run's total haul rose, 0 when it did not rise. The difference is taken in long
    /// so that it cannot overflow.
    /// </summary>
    internal static int CreditDollars(int before, int after)
    {
        return after > before ? (int)Math.Min(int.MaxValue, (long)after - before) : 0;
    }

    /// <summary>
    /// A client's outcome for a level change sent by the host: game over or the arena means the
    /// crew was wiped, and a completed count that reached the floor means it was cleared.
    /// </summary>
    internal static ShiftEnd RemoteOutcome(int floor, int levelsCompleted, bool gameOver, bool arena)
    {
        if (gameOver || arena)
        {
            return ShiftEnd.Wiped;
        }

        return levelsCompleted >= floor ? ShiftEnd.Cleared : ShiftEnd.Interrupted;
    }
}
