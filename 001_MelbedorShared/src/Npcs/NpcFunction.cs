namespace Melbedor.Shared.Npcs
{
    /// <summary>
    /// Một chức năng NPC mở ra. Tên trong mảng "functions" của npcs.json là đúng tên các giá trị
    /// này (trừ <see cref="None"/> và <see cref="Event"/>).
    /// </summary>
    public enum NpcFunction
    {
        /// <summary>No function; also what a failed parse gives.</summary>
        None = 0,
        ClassAdvance,
        Shop,
        ShopExchange = Shop,
        Blacksmith,
        BlacksmithRepair = Blacksmith,
        RepairAndSkill = Blacksmith,
        Quest,
        QuestAccept = Quest,
        Dungeon,
        RequestDungeon = Dungeon,
        Quiz,
        TestYourWisdom = Quiz,
        Riddle = Quiz,

        /// <summary>A running live event at this NPC; the client adds it, npcs.json never names it.</summary>
        Event,
    }
}
