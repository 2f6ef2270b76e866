/*
 * Drives AutoFight directly with explicit times, calling Start in each test, and checks the
 * target, potion and bar slot it chooses. Asserts sit either side of its waits, so each pair
 * brackets how long a memory, a busy spell or a refusal lasts. The skill tests use a four-skill
 * catalog that Bar puts in slots 0 to 3, and At builds the situation around the target's distance.
 */
using Melbedor.Client.Simulation;
using Melbedor.Client.View.Panels;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Skills;

namespace Melbedor.Tests;

public class AutoFightTests
{
    static AutoFight.Candidate Mob(int id, float x, float y, float cost = 0f) => new() { EntityId = id, X = x, Y = y, Cost = cost };

    // ---- Target choice

    [Fact]
    public void TheCheapestWalkWinsAndAnUnreachableMobWaitsOutItsMemory()
    {
        var fight = new AutoFight();
        fight.Start();
        // 1 stands behind a wall: near as the crow flies, a long walk. 3 is unmeasured: straight distance.
        var mobs = new List<AutoFight.Candidate> { Mob(1, 2, 0, cost: 12f), Mob(2, 6, 0, cost: 6f), Mob(3, 0, 5) };
        // Mob 3's straight distance, 5, beats the walks of 6 and 12.
        Assert.Equal(3, fight.PickNextTarget(mobs, 0, 0, now: 0f));

        fight.NoteUnreachable(3, now: 0f);
        Assert.Equal(2, fight.PickNextTarget(mobs, 0, 0, now: 1f));
        Assert.True(fight.IsUnreachable(3, now: 14f));
        // Barred at 14 and back at 16: the memory ends between the two.
        Assert.Equal(3, fight.PickNextTarget(mobs, 0, 0, now: 16f));
    }

    [Fact]
    public void AChaseThatStopsClosingInIsGivenUpAndRemembered()
    {
        var fight = new AutoFight();
        fight.Start();
        Assert.False(fight.NoteChase(7, 10f, reachable: false, now: 0f));
        Assert.False(fight.NoteChase(7, 8f, reachable: false, now: 3f));    // closing in: the clock restarts
        Assert.False(fight.NoteChase(7, 8f, reachable: false, now: 7f));
        // 8.5 is 5.5 after the last gain at 3, and the mob is farther off; at 7, 4 without gain
        // was not yet enough.
        Assert.True(fight.NoteChase(7, 8.2f, reachable: false, now: 8.5f));
        Assert.True(fight.IsUnreachable(7, now: 9f));
    }

    // ---- Avenging the last attacker

    [Fact]
    public void AFoeWhoHitsUsIsFoughtBackUntilClearedAndASecondOneWaits()
    {
        var fight = new AutoFight();
        fight.Start();
        Assert.True(fight.NoteAttackedBy(40));
        Assert.Equal(40, fight.AvengeId);
        // A second attacker returns false and the target stays 40; PlayerFocus stays false.
        Assert.False(fight.NoteAttackedBy(41));
        Assert.Equal(40, fight.AvengeId);
        Assert.False(fight.PlayerFocus);

        fight.ClearAvenge();
        Assert.True(fight.NoteAttackedBy(41));
    }

    [Fact]
    public void AMonsterThatHitsUsIsTakenUnlessWeAreBusyHittingOurTarget()
    {
        var fight = new AutoFight();
        fight.Start();
        Assert.True(fight.ShouldTurnOn(5, currentTargetId: 0, now: 0f));
        Assert.True(fight.ShouldTurnOn(5, currentTargetId: 9, now: 0f));     // still walking to 9

        fight.NoteHit(attackerId: 1, targetId: 9, myEntityId: 1, now: 10f);
        // Our hit on 9 at 10 (the attacker equals my entity) keeps us on 9 at 11, but not at 14.
        Assert.False(fight.ShouldTurnOn(5, currentTargetId: 9, now: 11f));
        Assert.True(fight.ShouldTurnOn(5, currentTargetId: 9, now: 14f));
    }

    // ---- Potions

    [Fact]
    public void PotionsAreDrunkBelowTheFilterThresholdsHpFirst()
    {
        var fight = new AutoFight();
        fight.Start();
        fight.SetPotionThresholds(50, 20);
        // Exactly at both thresholds nothing is needed; a potion is asked for only below them.
        Assert.Equal(PotionNeed.None, fight.NeedPotion(50, 100, 20, 100, 0f, 0f, 0f));
        Assert.Equal(PotionNeed.Mp, fight.NeedPotion(50, 100, 19, 100, 0f, 0f, 0f));
        Assert.Equal(PotionNeed.Hp, fight.NeedPotion(49, 100, 19, 100, 0f, 0f, 0f));
        // The HP potion is cooling until 2, so at 0 the MP one is asked for instead.
        Assert.Equal(PotionNeed.Mp, fight.NeedPotion(49, 100, 19, 100, 0f, hpCooldownEnd: 2f, mpCooldownEnd: 0f));

        fight.NotePotion(PotionNeed.Hp, 0f, used: false);                   // none in the bag: not every frame
        // A failed HP attempt at 0 holds HP back until somewhere between 5 and 11.
        Assert.Equal(PotionNeed.None, fight.NeedPotion(49, 100, 50, 100, 5f, 0f, 0f));
        Assert.Equal(PotionNeed.Hp, fight.NeedPotion(49, 100, 50, 100, 11f, 0f, 0f));

        fight.SetPotionThresholds(0, 20);                                    // 0 = off
        // MP 50 is above its 20 and HP is off, so even 1 HP asks for nothing.
        Assert.Equal(PotionNeed.None, fight.NeedPotion(1, 100, 50, 100, 20f, 0f, 0f));
    }

    // ---- Skills from the bar

    static readonly IdCatalog Ids = IdCatalog.Build("""
    {
      "factions": [ { "key": "Tien", "id": 1, "name": "Tiên" } ],
      "baseClasses": [ { "key": "Warrior", "id": 1, "name": "Chiến" } ],
      "weapons": [ { "key": "Kiem", "id": 1, "name": "Kiếm" } ],
      "roles": [ { "key": "KiemKhach", "id": 1, "name": "Kiếm khách", "faction": "Tien", "baseClass": "Warrior", "weapons": [ "Kiem" ] } ],
      "classAdvanceLevel": 40
    }
    """);

    static readonly SkillCatalog Skills = SkillCatalog.Parse("""
    { "skills": [
      { "key": "Chem", "id": 1, "name": "Chém", "active": true, "roles": [ "KiemKhach" ],
        "levels": [ { "level": 1, "cooldownSeconds": 4, "targetType": "Enemy", "physicalDamage": 10 } ] },
      { "key": "Phong", "id": 2, "name": "Phóng", "active": true, "roles": [ "KiemKhach" ],
        "levels": [ { "level": 1, "distance": 3, "targetType": "Enemy", "physicalDamage": 10 } ] },
      { "key": "Dam", "id": 3, "name": "Đâm", "active": true, "roles": [ "KiemKhach" ],
        "levels": [ { "level": 1, "distance": 8, "targetType": "Enemy", "physicalDamage": 10 } ] },
      { "key": "HoiMau", "id": 4, "name": "Hồi máu", "active": true, "roles": [ "KiemKhach" ],
        "levels": [ { "level": 1, "targetType": "Self", "healHp": 100 } ] }
    ] }
    """, Ids);

    /// <summary>
    /// Slot i holds skill i+1; each listed skill is put on cooldown (called with 0 and 4), and
    /// Refresh gives every skill level 1 at the time given.
    /// </summary>
    static IReadOnlyList<SkillBar.Slot> Bar(float now, params int[] onCooldown)
    {
        var bar = new SkillBar();
        for (int i = 0; i < 4; i++) bar.Assign(i, i + 1);
        foreach (int id in onCooldown) bar.StartCooldown(Skills, id, 0f, 4f);
        bar.Refresh(Skills, new Dictionary<int, int> { [1] = 1, [2] = 1, [3] = 1, [4] = 1 }, 100, now);
        return bar.All;
    }

    static AutoFight.Situation At(float distance, int hp = 100) => new()
    {
        TargetDistance = distance, AttackRange = 1.5f, Hp = hp, MaxHp = 100,
        HasEffect = _ => false, IsAura = _ => false,
    };

    [Fact]
    public void TheFirstReadySkillInRangeIsCastAndAHealComesFirstWhenHpIsLow()
    {
        var fight = new AutoFight();
        fight.Start();
        // Slot 0 cools down, slot 1 reaches 3 of the 5 to the target: slot 2 it is.
        Assert.Equal(2, fight.PickSlot(Bar(1f, onCooldown: 1), Skills, At(5f), 1f));
        // With nothing cooling and the target 1 away, inside the 1.5 attack range, slot 0's skill,
        // which has no distance of its own, is cast.
        Assert.Equal(0, fight.PickSlot(Bar(5f), Skills, At(1f), 5f));
        // At 30 of 100 HP the self-heal in slot 3 comes before slot 0.
        Assert.Equal(3, fight.PickSlot(Bar(5f), Skills, At(1f, hp: 30), 5f));
        // At 9 nothing reaches, skill 3's 8 included, and at full HP the heal is not cast.
        Assert.Equal(-1, fight.PickSlot(Bar(5f), Skills, At(9f), 5f));
    }

    [Fact]
    public void ASkillTheServerRefusedIsSkippedForTheNextRung()
    {
        var fight = new AutoFight();
        fight.Start();
        Assert.Equal(2, fight.PickSlot(Bar(0f), Skills, At(5f), 0f));
        fight.NoteCast(3, 0f);
        // The cast noted at 0 counts as AutoFight's own at 0.2; skill 1, never noted, does not.
        Assert.True(fight.SentByAuto(3, 0.2f));
        Assert.False(fight.SentByAuto(1, 0.2f));

        fight.NoteRejected(3, 0.2f);
        Assert.Equal(1, fight.PickSlot(Bar(1f), Skills, At(3f), 1f));
        // Skill 3, the only one that reaches 5, is skipped after its refusal, so nothing is cast.
        Assert.Equal(-1, fight.PickSlot(Bar(1f), Skills, At(5f), 1f));
        Assert.Equal(2, fight.PickSlot(Bar(6f), Skills, At(5f), 6f));
    }
}
