/*
 * Each test drives one or two client sessions through a social job by clicking, typing and
 * pressing keys on visible text, then asserts that the server printed the intent the client sent.
 * OpenNameMenuOnChat is the shared setup for the chat-speaker tests: both players enter, the
 * speaker posts in zone chat, and the listener clicks that line, leaving a name menu open for the
 * test's next click. Tests after the level-20 marker build sessions from LevelledClient and check
 * PrintedByLevelled, so they read that second server's output instead of using Printed.
 */
using static Melbedor.Tests.GameServerProcess;

namespace Melbedor.Tests;

/// <summary>
/// The social jobs played through the client against the stand-in, which relays chat and invites,
/// answers the guild panel from its settings and prints every other request it gets; the guild's own
/// jobs on the second stand-in (Data/standin-level20.json), whose character presides over a guild.
/// </summary>
public class SocialJobsTests
{
    [Fact]
    public void ChatInTheZoneThenWhisperTheSpeaker()
    {
        // Both sessions are disposed in reverse order when the test ends, even if an assertion
        // throws first.
        using var speaker = new PlayerSession();
        using var listener = new PlayerSession();
        var (_, listenerName) = OpenNameMenuOnChat(speaker, listener);
        listener.Click("Nhắn riêng");
        listener.WaitFor("Riêng ▸");
        // The whisper goes into the chat input that Nhắn riêng opened, and Return sends it; the
        // speaker's line proves the relay, and the printed line proves the Whisper channel.
        listener.Send("type bi mat");
        listener.Send("key Return");
        speaker.WaitFor("[Riêng] " + listenerName + ": bi mat");
        Assert.True(Printed(listenerName + ": chat Whisper \"bi mat\""));
    }

    [Fact]
    public void InviteAChatSpeakerToTheParty()
    {
        using var speaker = new PlayerSession();
        using var listener = new PlayerSession();
        var (speakerName, listenerName) = OpenNameMenuOnChat(speaker, listener);
        listener.Click("Mời vào đội");
        listener.WaitFor("Đã ngỏ lời đi chung đội với " + speakerName);
        // Action=Together with the quoted speaker name is what the chat menu's party entry is
        // expected to send, rather than the Invite that a click on a nameplate sends.
        Assert.True(Printed(listenerName + ": PartyIntent PartyIntentPacket Action=Together Target=\"" + speakerName + "\""));
        speaker.WaitFor(listenerName + " rủ bạn lập tổ đội");           // passed on as an invite
    }

    [Fact]
    public void InspectAChatSpeaker()
    {
        using var speaker = new PlayerSession();
        using var listener = new PlayerSession();
        var (speakerName, listenerName) = OpenNameMenuOnChat(speaker, listener);
        listener.Click("Xem thông tin");
        listener.WaitFor("Thông tin nhân vật");
        // The three spaces between the name and the level word must match the info window's header
        // exactly.
        listener.WaitFor(speakerName + "   cấp");
        // Asked by name, or by entity id when the speaker stands in view.
        Assert.True(Printed(listenerName + ": RequestPlayerInfo RequestPlayerInfoPacket EntityId="));
    }

    [Fact]
    public void BefriendBlockAndListEnemiesInTheFriendsPanel()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        // H opens the friends panel; TypeInto fills its field 0 before each action, and the same
        // field is reused after switching tabs.
        player.Send("key H");
        player.WaitFor("Gõ tên vào ô dưới để mời");
        player.TypeInto(0, "Ban Than");
        player.Click("Mời kết bạn");
        // Opening the block tab with nothing blocked shows the empty-list text, which is awaited
        // before the field is refilled.
        player.Click("Chặn (0)");
        player.WaitFor("Chưa chặn ai");
        player.TypeInto(0, "Ke Xau");
        // Last takes the most recently drawn text that reads exactly Chặn, so an earlier match on
        // screen is not clicked.
        player.Click(player.Screen().Last(t => t.text == "Chặn"));
        // Opening the enemies tab is what sends RequestEnemies, so the three asserts cover the
        // three actions in order.
        player.Click("Kẻ thù (0)");
        Assert.True(Printed(name + ": FriendIntent FriendIntentPacket Action=Invite Target=\"Ban Than\""));
        Assert.True(Printed(name + ": FriendIntent FriendIntentPacket Action=Block Target=\"Ke Xau\""));
        Assert.True(Printed(name + ": FriendIntent FriendIntentPacket Action=RequestEnemies"));
    }

    [Fact]
    public void FoundAGuild()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        player.Send("key G");
        // The hint names the level needed to found a guild, but a Create intent is still expected
        // below for this new character.
        player.WaitFor("Lập bang cần cấp 20");
        player.TypeInto(0, "Thien Ha");
        player.Click(player.Screen().Last(t => t.text == "Lập bang"));
        // Opening the panel requests the guild list, so RequestList is expected alongside Create.
        Assert.True(Printed(name + ": GuildIntent GuildIntentPacket Action=RequestList"));
        Assert.True(Printed(name + ": GuildIntent GuildIntentPacket Action=Create Target=\"Thien Ha\""));
    }

    [Fact]
    public void ApplyToAListedGuild()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        player.Send("key G");
        player.WaitFor("Thiên Hạ Hội");                     // the settings' guilds, the other one full
        player.Click("Xin vào");
        Assert.True(Printed(name + ": GuildIntent GuildIntentPacket Action=Apply Target=\"Thiên Hạ Hội\""));
    }

    // In the level-20 stand-in's guild, as its president

    [Fact]
    public void TheGuildRosterShowsAndAMemberIsPromoted()
    {
        // This character presides over a guild on the second server, which is why the roster and
        // its Phong buttons appear.
        using var player = new PlayerSession(LevelledClient());
        string name = player.EnterNewCharacter();
        player.Send("key G");
        player.WaitFor("A Phuc");                           // the settings' roster: an officer and a member
        // The first Phong on screen is the one the assertion expects to target A Phuc.
        player.Click(player.Screen().First(t => t.text == "Phong"));
        Assert.True(PrintedByLevelled(name + ": GuildIntent GuildIntentPacket Action=Promote Target=\"A Phuc\""));
    }

    [Fact]
    public void TheGuildRegistersForTheGuildWar()
    {
        using var player = new PlayerSession(LevelledClient());
        string name = player.EnterNewCharacter();
        player.Send("key G");
        // The war tab has to be opened before its register button can be clicked.
        player.Click("Bang chiến");
        player.Click("Báo danh bang chiến");
        Assert.True(PrintedByLevelled(name + ": GuildIntent GuildIntentPacket Action=WarRegister"));
    }

    [Fact]
    public void AGuildInviteIsPassedOnAndAnsweredInTheInviteBox()
    {
        using var president = new PlayerSession(LevelledClient());
        // Both sessions use the levelled client, so the invite is relayed through the same server
        // on which both printed lines are checked.
        using var invited = new PlayerSession(LevelledClient());
        string presidentName = president.EnterNewCharacter();
        string invitedName = invited.EnterNewCharacter();
        president.Send("key G");
        president.WaitFor("A Phuc");                        // the roster, under which the invite row sits
        // Field 0 here is the name box of the invite row.
        president.TypeInto(0, invitedName);
        president.Click("Mời vào bang");
        Assert.True(PrintedByLevelled(presidentName + ": GuildIntent GuildIntentPacket Action=Invite Target=\"" + invitedName + "\""));
        invited.WaitFor(presidentName + " mời bạn vào bang Hiệp Nghĩa Đường");
        invited.Send("move 640 540");                       // over the notice button above the chat
        invited.WaitFor("Lời mời vào bang");                // its tip: the invite is offered there too
        // Đồng ý answers the invite from the tip that the hover opened.
        invited.Click("Đồng ý");
        Assert.True(PrintedByLevelled(invitedName + ": GuildIntent GuildIntentPacket Action=Accept"));
        // Hovering again after a short wait checks that the answered invite is gone from the
        // notice tip.
        invited.Send("move 640 540");
        invited.Send("wait 0.3");
        Assert.DoesNotContain(invited.Screen(), t => t.text == "Lời mời vào bang");
    }

    [Fact]
    public void OpenTheMailboxAndDeleteReadMail()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        // Opening the mailbox sends List, and the delete button sends DeleteRead even when the box
        // is empty.
        player.Click(player.Screen().First(t => t.text == "Thư"));
        player.WaitFor("Không có thư");
        player.Click("Xoá thư đã đọc");
        Assert.True(Printed(name + ": Mail MailIntentPacket Action=List"));
        Assert.True(Printed(name + ": Mail MailIntentPacket Action=DeleteRead"));
    }

    [Fact]
    public void ALoudspeakerFromTheBagSendsASpeakerMessage()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        player.Send("key B");
        player.Click("Loa Nhỏ ×5");
        player.Click("Dùng");
        // The emoji title shows that the loudspeaker's input box opened, so the typed text goes
        // there and Gửi sends it on the Speaker channel.
        player.WaitFor("📢 Loa");
        player.Send("type xin chao ca may chu");
        player.Click("Gửi");
        Assert.True(Printed(name + ": chat Speaker \"xin chao ca may chu\""));
    }

    /// <summary>
    /// Two players enter the world; the first says "xin chao" and the second clicks that chat line
    /// for the name menu. Returns both names.
    /// </summary>
    static (string speaker, string listener) OpenNameMenuOnChat(PlayerSession speaker, PlayerSession listener)
    {
        string speakerName = speaker.EnterNewCharacter();
        string listenerName = listener.EnterNewCharacter();
        // The first Return opens the chat input and the second sends the typed line.
        speaker.Send("key Return");
        speaker.Send("type xin chao");
        speaker.Send("key Return");
        // Clicking the exact [Khu] line requires that the message reached the listener through
        // zone chat.
        listener.Click("[Khu] " + speakerName + ": xin chao");
        return (speakerName, listenerName);
    }
}
