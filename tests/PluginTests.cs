using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ShiftSlip.Tests;

/// <summary>
/// The plug-in's jobs, played through the stand-in game as BepInEx would load it.
/// </summary>
public sealed class PluginTests : HostTest
{
    [Fact]
    public void SalvageFloorOpensShiftAndShopDoesNot()
    {
        // A shop level is not a salvage floor, so after a frame no shift should be open.
        Game.Generate(RunManager.instance.levelShop);
        Engine.Frame();
        Assert.Null(Active);

        Floor("Headman Manor");
        Assert.Equal(1, Active.Floor);
        Assert.Equal("Headman Manor", Active.Site);
        Assert.Equal(ShiftEnd.Running, Active.End);
    }

    [Fact]
    public void LossesCountOnlyValueTheGameLost()
    {
        Floor();
        // Worked case: the vase's first hit loses value and is recorded as 300 of damage. The
        // second hit has loseValue false, so it adds nothing. The master's destroy then shatters
        // the 900 left, giving 300 + 900 = 1200. The clock was committed to extraction and the
        // lamp's destroy came from another player, and neither shows up in the totals.
        Game.Valuable("Vase Small", 1200);
        Game.Valuable("Clock", 500);
        Game.Valuable("Lamp", 700);
        Game.Hit("Vase Small", 300, true);
        Game.Hit("Vase Small", 100, false);
        Game.Destroy("Vase Small", false);
        Game.Do("commit Clock");
        Game.Destroy("Clock", false);
        Game.Do("host");
        Game.Destroy("Lamp", true);

        Assert.Equal(1200, Active.Lost);
        Assert.Equal(1, Active.Shattered);
        Assert.Equal(new[] { IncidentKind.Damage, IncidentKind.Shatter }, Active.Incidents.Select(entry => entry.Kind));
        Assert.Equal(new[] { 300, 900 }, Active.Incidents.Select(entry => entry.Amount));
        Assert.Equal("Vase Small", Active.BiggestLoss.Label);
        Assert.Equal(900, Active.BiggestLoss.Amount);
    }

    [Fact]
    public void DownsAndRevivalsAreCrewRows()
    {
        Floor();
        // Ana going down twice counts once, so Downs is 2 across Ana and Bo. The labels number
        // players in the order they first appear, CREW 1 for Ana and CREW 2 for Bo, and never use
        // their names.
        Game.Avatar("Ana").PlayerDeathRPC();
        Game.Avatar("Ana").PlayerDeathRPC();
        Game.Avatar("Bo").PlayerDeathRPC();
        Game.Avatar("Ana").ReviveRPC();

        Assert.Equal(2, Active.Downs);
        Assert.Equal(1, Active.Revivals);
        Assert.Equal(new[] { "CREW 1", "CREW 2", "CREW 1" }, Active.Incidents.Select(entry => entry.Label));
    }

    [Fact]
    public void HaulRiseIsBanked()
    {
        Floor();
        Game.Haul(1500);
        // A haul of zero does not raise the total, so it must leave no second Deposit incident.
        Game.Haul(0);

        Assert.Equal(1500, Active.Banked);
        Assert.Equal(IncidentKind.Deposit, Assert.Single(Active.Incidents).Kind);
    }

    [Theory]
    [InlineData(true, false, "Cleared")]
    [InlineData(false, true, "Wiped")]
    [InlineData(false, false, "Interrupted")]
    public void LevelChangeClosesShift(bool completed, bool failed, string end)
    {
        Floor();
        var shift = Active;
        // Completed gives Cleared and failed gives Wiped; with neither set the level change counts
        // as Interrupted. In every case the shift is closed and Active goes back to null.
        Game.LevelEnd(completed, failed);

        Assert.Null(Active);
        Assert.Equal(end, shift.End.ToString());
    }

    [Theory]
    [InlineData(true, false, "Cleared")]
    [InlineData(false, true, "Wiped")]
    public void ClientClosesShiftThroughUpdateLevel(bool completed, bool failed, string end)
    {
        // As a client, Haul goes through SetRunStatRPC and LevelEnd through UpdateLevel, so the
        // shift is closed from the host's message rather than by ChangeLevel.
        Game.Do("client");
        Floor();
        var shift = Active;
        Game.Haul(400);
        Game.LevelEnd(completed, failed);

        Assert.Equal(400, shift.Banked);
        Assert.Equal(end, shift.End.ToString());
    }

    [Fact]
    public void ToggleShowsPromptThenCard()
    {
        Press(Key.F8);
        // With no shift open, the toggle shows a prompt box and not the card. The second F8 hides
        // the overlay again.
        Assert.Equal("box: No shift recorded yet. Start a salvage floor. [F8 to close]", Assert.Single(GUI.Drawn));

        Floor();
        Assert.Equal("texture 960x704", GUI.Drawn[0]);
        Press(Key.F8);
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void CopyPutsReceiptTextOnClipboard()
    {
        Floor();
        Game.Valuable("Vase Small", 1200);
        Game.Hit("Vase Small", 300, true);
        Game.Destroy("Vase Small", false);
        // The damage and the shatter happen before the clock moves, so they read 00:00. The 65
        // seconds after them make the deposit and header read 01:05, and the amounts are printed
        // with thousands separators.
        Engine.Advance(65);
        Game.Haul(2000);
        Press(Key.F8);
        Press(Key.F9);

        var text = GUIUtility.systemCopyBuffer;
        Assert.Contains("SHIFT 01 / 01:05 - ON SHIFT\n", text);
        Assert.Contains("VALUE BANKED: $2,000\nVALUE LOST: $1,200\nSHATTERED: 1\n", text);
        Assert.Contains("BIGGEST LOSS: Vase Small -$900\n", text);
        Assert.Contains("00:00 DAMAGED Vase Small -$300\n00:00 SHATTERED Vase Small -$900\n", text);
        Assert.Contains("01:05 DEPOSITED EXTRACTION +$2,000\n", text);
        // Drawn[0] holds the card, so the copy notice is the second thing drawn.
        Assert.Equal("box: Copied receipt text.", GUI.Drawn[1]);
    }

    [Fact]
    public void SaveWritesCardAsPng()
    {
        Floor();
        Press(Key.F8);
        Press(Key.F10);

        var file = Assert.Single(Directory.GetFiles(Path.Combine(Root, "ShiftSlip"), "shift-01-*.png"));
        var (width, height, pixels) = ReadPng(File.ReadAllBytes(file));
        Assert.Equal((ReceiptArt.Width, ReceiptArt.Height), (width, height));
        Assert.Equal(ReceiptArt.Draw(Active), pixels);
    }

    [Fact]
    public void PagingBrowsesEightNewestClosedShifts()
    {
        // Nine floors are closed and a tenth stays open. The first PageUp shows shift 09, the
        // newest closed one. Only the eight newest, 09 back to 02, are kept, so nine more presses
        // stop at 02 and PageDown steps forward to 03.
        for (var floor = 1; floor <= 9; floor++)
        {
            Floor();
            Game.LevelEnd(true, false);
        }

        Floor();
        Press(Key.F8);
        Press(Key.PageUp);
        Press(Key.F9);
        Assert.Contains("SHIFT 09 /", GUIUtility.systemCopyBuffer);
        for (var press = 0; press < 9; press++)
        {
            Press(Key.PageUp);
        }

        Press(Key.F9);
        Assert.Contains("SHIFT 02 /", GUIUtility.systemCopyBuffer);
        Press(Key.PageDown);
        Press(Key.F9);
        Assert.Contains("SHIFT 03 /", GUIUtility.systemCopyBuffer);
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void OpenAfterShiftShowsReceiptUnlessInterrupted(bool completed, bool shown)
    {
        // With OpenAfterShift on, a cleared floor opens the card by itself; a floor that ends
        // neither completed nor failed is Interrupted and shows nothing.
        Restart("OpenAfterShift = False", "OpenAfterShift = true");
        Floor();
        Game.LevelEnd(completed, false);
        Engine.Frame();

        Assert.Equal(shown, GUI.Drawn.Contains("texture 960x704"));
    }

    [Fact]
    public void ConfigKeyTakesEffectOnNextStart()
    {
        // Once Toggle is set to PageDown, F8 does nothing and the prompt names the new key.
        Restart("Toggle = F8", "Toggle = PageDown");
        Press(Key.F8);
        Assert.Empty(GUI.Drawn);
        Press(Key.PageDown);
        Assert.Contains("[PageDown to close]", Assert.Single(GUI.Drawn));
    }
}
