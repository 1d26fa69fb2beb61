using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace ShiftSlip.Tests;

/// <summary>
/// The rules the jobs rest on that a played floor does not reach.
/// </summary>
public sealed class RuleTests
{
    [Fact]
    public void ShiftKeepsNewestIncidentsAndCountsEveryOne()
    {
        // Worked case: with room for three incidents, five deposits keep amounts 3, 4 and 5, while
        // IncidentCount still counts all five. The text notes the 2 that were dropped.
        var shift = new Shift(1, "Site", 0, 3);
        for (var paid = 1; paid <= 5; paid++)
        {
            shift.Bank(paid, paid);
        }

        Assert.Equal(5, shift.IncidentCount);
        Assert.Equal(new[] { 3, 4, 5 }, shift.Incidents.Select(entry => entry.Amount));
        Assert.EndsWith("+2 EARLIER INCIDENTS NOT KEPT\n", ReceiptText.Format(shift).Replace("\r", ""));
    }

    [Fact]
    public void LossRecordsNothingForZeroOrASecondShatter()
    {
        var shift = new Shift(1, "Site", 0, 180);
        // A zero-dollar loss records nothing. The second shatter of the same item adds neither
        // dollars nor a count.
        shift.Loss(1, "Vase", 0, false, 1);
        shift.Loss(2, "Clock", 500, true, 2);
        shift.Loss(2, "Clock", 500, true, 3);

        Assert.Equal(500, shift.Lost);
        Assert.Equal(1, shift.Shattered);
        Assert.Equal(1, shift.IncidentCount);
    }

    [Fact]
    public void CreditDollarsCountsOnlyARise()
    {
        Assert.Equal(0, Shift.CreditDollars(900, 400));
        Assert.Equal(500, Shift.CreditDollars(400, 900));
        // A fall gives 0. The rise from int.MinValue to int.MaxValue does not fit in an int, so
        // the result is capped at int.MaxValue.
        Assert.Equal(int.MaxValue, Shift.CreditDollars(int.MinValue, int.MaxValue));
    }

    [Fact]
    public void LabelsReadAsTheCardPrintsThem()
    {
        Assert.Equal("Vase Small", ReceiptText.ItemName("Valuable Vase Small(Clone)"));
        // 3725 seconds is 62 minutes 5 seconds, and minutes do not roll over into hours.
        Assert.Equal("62:05", ReceiptText.Clock(3725));
        Assert.Equal("$1,000,000", ReceiptText.Money(1000000));
    }

    [Fact]
    public void IconProgramWritesA256PixelPng()
    {
        var path = Path.GetTempFileName();
        // Runs the icon program's entry point with a temporary path, then deletes the file once it
        // has been decoded.
        Assembly.Load("ShiftSlip.Icon").EntryPoint.Invoke(null, new object[] { new[] { path } });

        var (width, height, pixels) = HostTest.ReadPng(File.ReadAllBytes(path));
        File.Delete(path);
        Assert.Equal((256, 256), (width, height));
        Assert.Equal(ReceiptArt.Icon(), pixels);
    }
}
