/*
 * Unit tests for the client's rule classes, run without a server or screen. Each test builds its
 * own ChatLog, MoveTrail or ScreenFlow, so no state carries from one test to the next.
 * ReconnectPolicy and TopUpStatus are checked through static calls. The MoveTrail expectations are
 * worked from the fixed times and positions that WalkedTrail lays down.
 */
using Melbedor.Client.Core;
using Melbedor.Client.Net;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Panels;
using Melbedor.Shared.Protocol;

namespace Melbedor.Tests;

public class ClientRulesTests
{
    // ---- ChatLog ----

    [Fact]
    public void ChatUnreadIsCountedPerChannelWithoutSeenLinesOrOwnWhispers()
    {
        var log = new ChatLog();
        log.Add(ChatChannel.World, "An", "", "a", seen: false);
        log.Add(ChatChannel.World, "Binh", "", "b", seen: false);
        log.Add(ChatChannel.Guild, "Chi", "", "c", seen: false);
        log.Add(ChatChannel.Guild, "Chi", "", "d", seen: true);
        // Only this line has a non-empty third argument; the test name calls it an own whisper,
        // and Unread(Whisper) expects 0 even though it is unseen.
        log.Add(ChatChannel.Whisper, "Me", "Dung", "sent", seen: false);

        // World counts An and Binh, Guild counts c but not the seen d, and the total of 3 is their
        // sum.
        Assert.Equal(2, log.Unread(ChatChannel.World));
        Assert.Equal(1, log.Unread(ChatChannel.Guild));
        Assert.Equal(0, log.Unread(ChatChannel.Whisper));
        Assert.Equal(3, log.UnreadTotal());

        log.MarkRead(ChatChannel.World);
        Assert.Equal(0, log.Unread(ChatChannel.World));
        Assert.Equal(1, log.UnreadTotal());
    }

    [Fact]
    public void WhisperUnreadIsKeptPerPartnerAndClearedWhenRead()
    {
        var log = new ChatLog();
        log.Add(ChatChannel.Zone, "Chi", "", "z", seen: false);
        log.Add(ChatChannel.Whisper, "An", "", "1", seen: false);
        log.Add(ChatChannel.Whisper, "An", "", "2", seen: false);
        log.Add(ChatChannel.Whisper, "Binh", "", "3", seen: false);
        // Lowercase "an" still finds sender An, so the partner match is expected to ignore case.
        Assert.Equal(2, log.UnreadFrom("an"));
        Assert.Equal(3, log.Unread(ChatChannel.Whisper));

        // Opening one conversation reads only that partner's lines.
        log.MarkReadFrom("AN");
        Assert.Equal(0, log.UnreadFrom("An"));
        Assert.Equal(1, log.Unread(ChatChannel.Whisper));

        // The whisper tab leaves the other partners unread; the All tab reads everything.
        log.MarkRead(ChatChannel.Whisper);
        Assert.Equal(1, log.UnreadFrom("Binh"));
        // A null channel clears every channel, the Zone line included, which is why the total then
        // drops to 0.
        log.MarkRead(null);
        Assert.Equal(0, log.UnreadFrom("Binh"));
        Assert.Equal(0, log.UnreadTotal());
    }

    [Fact]
    public void ABusyChannelDropsOnlyItsOwnOldestLines()
    {
        var log = new ChatLog();
        log.Add(ChatChannel.Guild, "Chi", "", "g", seen: true);
        // Runs 101 times, w0 to w100; with g that makes 102 lines, and 101 come back, so only w0
        // is dropped, consistent with World keeping 100 lines while the older guild line stays
        // first.
        for (int i = 0; i <= 100; i++)
            log.Add(ChatChannel.World, "An", "", "w" + i, seen: true);

        var lines = new List<ChatLog.Line>();
        log.CopyTo(lines, null, "", "Me");
        Assert.Equal(101, lines.Count);
        Assert.Equal("g", lines[0].Text);
        Assert.Equal("w1", lines[1].Text);
    }

    // ---- MoveTrail ----

    // 150 sends at 20 a second walking along x, 0.1 a send; now (t 7.475) standing at x 15.
    private static MoveTrail WalkedTrail()
    {
        var trail = new MoveTrail();
        // Send i is at time 0.05·i and x 0.1·i, so the last one, i 149, is at t 7.45 and x 14.9.
        for (int i = 0; i < 150; i++)
            trail.Add(i * 0.05f, i * 0.1f, 0f);
        return trail;
    }

    [Fact]
    public void ServerPositionOnTheRecentPathIsLagAndOffItIsACorrection()
    {
        var trail = WalkedTrail();
        // x 14 lies on the walked path, and 14.95 lies between the last send and where we stand,
        // so both give 0; y 2 at x 14 is 2 off the path.
        Assert.Equal(0.0, trail.DistanceTo(7.475f, 14f, 0f, 15f, 0f), 3);
        Assert.Equal(0.0, trail.DistanceTo(7.475f, 14.95f, 0f, 15f, 0f), 3);
        Assert.Equal(2.0, trail.DistanceTo(7.475f, 14f, 2f, 15f, 0f), 3);
        // Before any send only where we stand counts.
        Assert.Equal(5.0, new MoveTrail().DistanceTo(1f, 3f, 4f, 0f, 0f), 3);
    }

    [Fact]
    public void TrailIsSearchedBackOnlyOneRoundTripPlusSlack()
    {
        var trail = WalkedTrail();
        // Default 0.2 s round trip + 0.5 s slack: the path from x 13.5 on.
        Assert.Equal(3.5, trail.DistanceTo(7.475f, 10f, 0f, 15f, 0f), 3);
        trail.SetRoundTrip(-1);
        // A negative round trip is expected to search exactly as far back as the default, giving
        // the same 3.5.
        Assert.Equal(3.5, trail.DistanceTo(7.475f, 10f, 0f, 15f, 0f), 3);
        trail.SetRoundTrip(1000);
        // The longer window reaches back to x 8.1, so server x 10 is 1.9 off.
        Assert.Equal(1.9, trail.DistanceTo(7.475f, 10f, 0f, 15f, 0f), 3);
        // However long the round trip, only the last 120 sends are kept (from x 3).
        trail.SetRoundTrip(100000);
        // The kept sends are i 30 to 149, at x 3.0 to 14.9, so server x 1 is 2.0 before the
        // oldest.
        Assert.Equal(2.0, trail.DistanceTo(7.475f, 1f, 0f, 15f, 0f), 3);
    }

    // ---- ReconnectPolicy ----

    [Theory]
    [InlineData(0, 0.5f)]
    [InlineData(3, 6f)]
    [InlineData(9, 10f)]
    public void ReconnectDelayGrowsLinearlyUpToTheCap(int attempt, float seconds)
    {
        Assert.Equal(seconds, ReconnectPolicy.DelayBefore(attempt));
    }

    /// <summary>
    /// Running totals of the delays are 0.5, 2.5, 6.5, 12.5, 20.5, 30.5, 40.5, 50.5. A total equal
    /// to the grace covers it, so 40.5 needs 7 and 45 needs the 8th; the count is held to 3..12.
    /// </summary>
    [Theory]
    [InlineData(45f, 8)]   // 0.5+2+4+6+8+10+10 = 40.5 < 45 <= 50.5
    [InlineData(40.5f, 7)]
    [InlineData(1f, 3)]    // never fewer than 3
    [InlineData(1000f, 12)] // never more than 12
    public void ReconnectAttemptsAreTheFewestThatCoverTheGrace(float grace, int attempts)
    {
        Assert.Equal(attempts, ReconnectPolicy.AttemptsToCover(grace));
    }

    // ---- ScreenFlow ----

    [Fact]
    public void FatalKickGoesStraightToLogin()
    {
        var reason = DisconnectReason.BadTicket;
        var flow = new ScreenFlow();
        flow.ToPlaying();
        // A BadTicket kick is expected to skip the Disconnected screen and set Fatal.
        flow.Kicked(reason);
        Assert.Equal(AppScreen.Login, flow.Screen);
        Assert.True(flow.Fatal);
        Assert.Equal(ScreenFlow.Describe(reason), flow.Message);
    }

    /// <summary>
    /// The cast 200 names no reason; it must still take the non-fatal path and get a text from
    /// Describe.
    /// </summary>
    [Theory]
    [InlineData(DisconnectReason.Maintenance)]
    [InlineData((DisconnectReason)200)]
    public void OtherKickShowsTheDisconnectedScreenThenLoginWithTheSameText(DisconnectReason reason)
    {
        var flow = new ScreenFlow();
        flow.ToPlaying();
        flow.Kicked(reason);
        Assert.Equal(AppScreen.Disconnected, flow.Screen);
        Assert.False(flow.Fatal);
        Assert.Equal(ScreenFlow.Describe(reason), flow.Message);

        flow.Acknowledge();
        Assert.Equal(AppScreen.Login, flow.Screen);
        Assert.Equal(ScreenFlow.Describe(reason), flow.Message);
    }

    // ---- TopUpStatus ----

    [Theory]
    [InlineData("pending", 0f, 300, true)]
    [InlineData("pending", 900f, 300, true)]    // 600 s grace past the local expiry
    [InlineData("pending", 900.5f, 300, false)]
    [InlineData("expired", 600f, 0, true)]
    [InlineData("expired", 601f, 0, false)]
    [InlineData("delivered", 0f, 300, false)]
    public void TopUpPollsUntilFinalOrPastTheGrace(string status, float sinceFetch, int leftAtFetch, bool poll)
    {
        // Pending with 300 s left at fetch keeps polling until 300 + 600 = 900 s after the fetch,
        // 900 included, and stops at 900.5. Expired with 0 left polls until 600 s. Delivered never
        // polls.
        Assert.Equal(poll, TopUpStatus.ShouldPoll(status, sinceFetch, leftAtFetch));
    }

    [Fact]
    public void TopUpDescribeShowsTheCountdownWhilePendingAndOneTextPerOutcome()
    {
        // 300 − 174.5 leaves 125.5 s, shown as 02:05, so the half second is dropped.
        Assert.EndsWith("02:05", TopUpStatus.Describe("pending", TopUpStatus.SecondsLeftNow(300, 174.5f)));
        // A negative count shows 00:00, and SecondsLeftNow clamps to 0 once the elapsed time
        // passes the starting amount.
        Assert.EndsWith("00:00", TopUpStatus.Describe("pending", -5));
        Assert.Equal(0, TopUpStatus.SecondsLeftNow(300, 400f));

        string[] texts =
        {
            TopUpStatus.Describe("pending", 0), TopUpStatus.Describe("delivered", 0),
            TopUpStatus.Describe("expired", 0), TopUpStatus.Describe("on_hold", 0),
            TopUpStatus.Describe("unknown", 0),
        };
        // Each of the five statuses, the unknown one included, must map to a text of its own.
        Assert.Equal(texts.Length, texts.Distinct().Count());
    }
}
