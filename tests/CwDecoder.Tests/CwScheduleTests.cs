using CwDecoder.Core.Tx;

namespace CwDecoder.Tests;

public class CwScheduleTests
{
    [Fact]
    public void ParisAtTwentyWpmLastsFortyThreeDots()
    {
        // PARIS is 50 dots with its word gap; without the trailing 7-dot gap it is 43.
        var plan = CwSchedule.Plan("PARIS", 20);
        Assert.Equal(60, CwSchedule.DotMs(20), 6);
        Assert.Equal(43 * 60, CwSchedule.DurationMs(plan), 6);
        Assert.Equal(14, plan.Count);
        Assert.Equal(new KeyElement(0, 60, 0), plan[0]);          // P: first dot
        Assert.Equal(new KeyElement(120, 300, 0), plan[1]);       // P: dash after a one-dot gap
        Assert.Equal(4, plan[^1].CharIndex);                       // S
    }

    [Fact]
    public void WordGapIsSevenDotsAndProsignsKeyAsOneCharacter()
    {
        var plan = CwSchedule.Plan("E <AR> E", 20);
        // E, then AR (.-.-.) with one-dot gaps only, then E: 7 elements.
        Assert.Equal(7, plan.Count);
        Assert.Equal(60 + 7 * 60, plan[1].OnMs, 6);               // word gap after the first E
        Assert.Equal(new[] { 2, 2, 2, 2, 2 }, plan.Skip(1).Take(5).Select(e => e.CharIndex));
        Assert.Equal(60, plan[2].OnMs - plan[1].OffMs, 6);         // inside the prosign: one dot
    }

    [Fact]
    public void CleanFoldsDiacriticsAndKeepsOnlySendableText()
    {
        Assert.Equal("ZOLW <SK> 73", CwSchedule.Clean("żółw  <SK> 73 ~"));
        Assert.Equal("TU + 73 SK", CwSchedule.PlainProsigns("TU <AR> 73 <SK>"));
    }

    [Fact]
    public void HandRhythmVariesElementsButKeepsTheirOrder()
    {
        var even = CwSchedule.Plan("TEST", 25);
        var hand = CwSchedule.Plan("TEST", 25, 20, new Random(3));
        Assert.Equal(even.Count, hand.Count);
        Assert.NotEqual(even.Select(e => e.OffMs), hand.Select(e => e.OffMs));
        Assert.All(hand.Zip(hand.Skip(1)), p => Assert.True(p.Second.OnMs > p.First.OffMs));
    }
}
