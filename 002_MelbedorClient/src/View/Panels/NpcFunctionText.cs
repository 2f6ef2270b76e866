/*
 * Turns server refusal codes, outcome codes and quest definitions into player-facing lines for the
 * NPC panels. Each method is a stateless switch or formatter that keeps no state between calls.
 * Fixed phrases go through Loc.T, while runtime values such as counts and names are concatenated
 * between separately translated fragments. Display names come from the shared weapon, goods, item,
 * map, NPC and dungeon catalogues, but only when that catalogue reports IsLoaded; otherwise the
 * raw key or a generic word is shown. The quest helpers build on each other: Tags uses
 * CategoryName and ShortDate, Objective uses NpcName, and Where uses At, which in turn uses
 * MapName.
 */
using Melbedor.Shared.Combat;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Quests;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// The wording for NPC talking — shops, the blacksmith and quest givers.
    /// </summary>
    public static class NpcFunctionText
    {
        /// <summary> Why a shop trade was refused. </summary>
        public static string ShopRejected(ShopRejection reason)
        {
            // Each listed reason maps to one fixed localized line, and any other value falls
            // through to the generic default line.
            switch (reason)
            {
                case ShopRejection.NotNearNpc:                 return Loc.T("Phải đứng trước người bán hàng.");
                case ShopRejection.NotSold:             return Loc.T("Người này không bán món ấy.");
                case ShopRejection.NotEnoughGold:          return Loc.T("Không đủ vàng.");
                case ShopRejection.NotEnoughGems:          return Loc.T("Không đủ ngọc — ngọc chỉ có khi nạp.");
                case ShopRejection.BagFull:                return Loc.T("Túi không còn chỗ.");
                case ShopRejection.NoItem:          return Loc.T("Ô ấy trống.");
                case ShopRejection.BadQuantity:            return Loc.T("Số lượng không hợp lệ.");
                case ShopRejection.Dead:                   return Loc.T("Đang nằm xuống thì không mua bán được.");
                case ShopRejection.QuestItem:              return Loc.T("Vật phẩm nhiệm vụ không bán được.");
                case ShopRejection.BuybackGone:                   return Loc.T("Món ấy đã quá hạn mua lại.");
                case ShopRejection.NotEnoughMaterial:           return Loc.T("Không đủ nguyên liệu để đổi món này.");
                // The count is an int literal placed between two separately translated fragments,
                // so string concatenation formats it and it is not part of either Loc.T key.
                case ShopRejection.DailyLimit:                 return Loc.T("Hôm nay đã mua đủ ") + 2 + Loc.T(" viên Linh Đan Dị Thú — mai quay lại nhé.");
                case ShopRejection.BagLocked:            return Loc.T("Rương đang khoá — nhập mật khẩu rương để bán / đổi đồ.");
                // The default is also run through Loc.T, so an unmapped reason still reaches the
                // player in the current language.
                default:                                   return Loc.T("Không mua bán được.");
            }
        }

        /// <summary> Why a blacksmith job was refused. </summary>
        public static string BlacksmithRejected(BlacksmithRejection reason)
        {
            // Uses the same pattern as ShopRejected: one localized line per known reason and a
            // generic localized fallback.
            switch (reason)
            {
                case BlacksmithRejection.NoItem:        return Loc.T("Ô ấy không có trang bị.");
                case BlacksmithRejection.NoGem:         return Loc.T("Trong túi không có viên đá ấy.");
                case BlacksmithRejection.BadGem:        return Loc.T("Viên đá này không dùng được cho lỗ ấy.");
                case BlacksmithRejection.NotEnoughGold: return Loc.T("Không đủ vàng.");
                case BlacksmithRejection.NoGemSlotFree: return Loc.T("Món này đã đục hết lỗ.");
                case BlacksmithRejection.NoSocket:      return Loc.T("Lỗ ấy chưa đục.");
                case BlacksmithRejection.SocketOccupied:return Loc.T("Lỗ ấy đã có ngọc — tháo ra trước.");
                case BlacksmithRejection.SocketEmpty:   return Loc.T("Lỗ ấy đang trống, không có gì để tháo.");
                case BlacksmithRejection.NotBroken:     return Loc.T("Món này còn nguyên, không cần sửa.");
                case BlacksmithRejection.Stubborn:      return Loc.T("Ngọc lấp lánh đã gắn chặt, không tháo được.");
                case BlacksmithRejection.TooFar:        return Loc.T("Phải đứng trước thợ rèn.");
                case BlacksmithRejection.Dead:          return Loc.T("Đang nằm xuống thì không rèn được.");
                // The level number is an int literal concatenated between two Loc.T fragments, so
                // translators see the phrase split around it.
                case BlacksmithRejection.NoTopTier:     return Loc.T("Chỉ ghép được đồ Truyền Thuyết cấp ") + 75 + Loc.T("+ ở bậc kề cao nhất.");
                case BlacksmithRejection.NotEnoughShards: return Loc.T("Không đủ Mảnh Thần Binh.");
                case BlacksmithRejection.NotSalvageable: return Loc.T("Chỉ phân giải được trang bị Truyền Thuyết hoặc rương trang bị Truyền Thuyết trong túi.");
                case BlacksmithRejection.BagFull:       return Loc.T("Túi đầy, không còn chỗ cho Mảnh Vỡ Địa Cầu.");
                case BlacksmithRejection.BagLocked:     return Loc.T("Túi đang khoá — mở khoá túi trước khi phân giải.");
                // Any reason without its own case ends up here.
                default:                                return Loc.T("Thợ rèn không làm được.");
            }
        }

        /// <summary> The line for a finished blacksmith job (<paramref name="gemLevel"/> names the tier). </summary>
        public static string BlacksmithDone(BlacksmithAction action, sbyte gemLevel)
        {
            // Of all the actions, only Enhance reads gemLevel; the other cases ignore it.
            switch (action)
            {
                case BlacksmithAction.Repair:   return Loc.T("Đã sửa xong.");
                case BlacksmithAction.RepairAll:return Loc.T("Đã sửa hết đồ đang mặc.");
                case BlacksmithAction.Drill:    return Loc.T("Đã đục thêm một lỗ.");
                // The tier name from GemName is put inside the translated sentence and followed by
                // a period. For example, gemLevel 3 yields the tier-3 name, while an out-of-range
                // level yields "?".
                case BlacksmithAction.Enhance:  return Loc.T("Phụ ma xong: ngọc ") + GemName(gemLevel) + ".";
                case BlacksmithAction.RemoveGem:return Loc.T("Đã tháo ngọc.");
                case BlacksmithAction.ForgeItem:   return Loc.T("Ghép Thần Binh xong: món đã lên bậc chỉ số cao nhất.");
                case BlacksmithAction.SalvageRelic:return Loc.T("Phân giải xong, nhận Mảnh Vỡ Địa Cầu.");
                // This fallback literal is returned as is, without going through Loc.T.
                default:                        return "Xong.";
            }
        }

        /// <summary> A gem tier's name, as the blacksmith speaks it. </summary>
        public static string GemName(sbyte level)
        {
            // Only levels 0 through 3 have names. Negative values and anything above 3 return an
            // untranslated "?".
            switch (level)
            {
                case 0:      return Loc.T("trống");
                case 1:      return Loc.T("mẻ");
                case 2:      return Loc.T("thường");
                case 3:      return Loc.T("lấp lánh");
                default:     return "?";
            }
        }

        /// <summary> Why the quest service refused — naming the quest, not an opaque number. </summary>
        public static string QuestRejected(QuestRejection reason, QuestDefinition? quest)
        {
            // When no definition is passed, a generic localized word stands in for the quest name,
            // so the name-based lines below still read as whole sentences.
            string name = quest == null ? Loc.T("Nhiệm vụ") : quest.DisplayName;
            switch (reason)
            {
                case QuestRejection.UnknownQuest:      return Loc.T("Không có nhiệm vụ ấy.");
                case QuestRejection.NotNearNpc:          return Loc.T("Phải đứng trước đúng người giao / nhận nhiệm vụ.");
                // LevelTooLow needs the definition to quote NeedLevel. Without one it falls back
                // to a line with no level in it.
                case QuestRejection.LevelTooLow:
                    return quest == null ? Loc.T("Chưa đủ cấp.") : Loc.T("Cần đạt cấp ") + quest.NeedLevel + ".";
                case QuestRejection.Outgrown: return name + Loc.T(" đã quá thấp so với cấp của bạn.");
                case QuestRejection.RequiresPrevious:
                    // The null check on quest comes first, so quest.Requires is never read on a
                    // null quest. A quest with no Requires also gets the generic line.
                    return quest == null || quest.Requires == null ? Loc.T("Phải xong nhiệm vụ trước đã.") : Loc.T("Phải xong \"") + quest.Requires.DisplayName + Loc.T("\" trước.");
                case QuestRejection.AlreadyActive:     return name + Loc.T(" đang làm rồi.");
                case QuestRejection.AlreadyCompleted:       return name + Loc.T(" đã xong rồi.");
                case QuestRejection.NotActive:          return Loc.T("Bạn chưa nhận ") + name + ".";
                case QuestRejection.NotFinished:
                    // For example, TargetCount 10 and a TargetName of X give a line ending "10
                    // X.", with a space inserted between the number and the name.
                    return quest == null ? Loc.T("Chưa đủ số.") : Loc.T("Chưa đủ: cần ") + quest.TargetCount + " " + quest.TargetName + ".";
                // The limit shown in parentheses is an int literal concatenated between two
                // translated fragments; it is not read from any quest data.
                case QuestRejection.TooManyActive:       return Loc.T("Đang làm quá nhiều nhiệm vụ (") + 10 + Loc.T("). Trả hoặc bỏ bớt.");
                case QuestRejection.Dead:              return Loc.T("Đang nằm xuống thì không nhận trả nhiệm vụ được.");
                case QuestRejection.BagFull:           return Loc.T("Túi không đủ chỗ cho phần thưởng — dọn túi rồi trả lại.");
                case QuestRejection.NotOpen:        return Loc.T("Sự kiện chưa mở hoặc đã kết thúc.");
                case QuestRejection.DailyLimit:
                    // The quoted number is quest.RepeatPerDay, followed by the quest's name.
                    return quest == null ? Loc.T("Hôm nay đã làm đủ lượt.") : Loc.T("Hôm nay đã làm đủ ") + quest.RepeatPerDay + Loc.T(" lượt ") + name + ".";
                case QuestRejection.EscortBusy:        return Loc.T("Đang hộ tống người khác — mỗi lúc chỉ hộ tống một người.");
                case QuestRejection.ChoiceInvalid:        return Loc.T("Chọn một món thưởng trước đã.");
                case QuestRejection.WrongFaction:      return Loc.T("Nhiệm vụ của phe khác.");
                case QuestRejection.NotHere:  return Loc.T("Đứng sát vật cần nhặt hơn.");
                case QuestRejection.SpotEmpty:      return Loc.T("Chỗ này vừa nhặt — chờ một lát.");
                // Reasons without a case of their own get this generic localized line.
                default:                               return Loc.T("Không làm được.");
            }
        }

        /// <summary> A quest's line kind, in words. </summary>
        public static string CategoryName(QuestCategory category)
        {
            // An unmapped category returns an empty string, so Tags then starts with nothing
            // before its first separator.
            switch (category)
            {
                case QuestCategory.Main:    return Loc.T("Chính tuyến");
                case QuestCategory.Side:    return Loc.T("Nhánh");
                case QuestCategory.Daily:   return Loc.T("Hằng ngày");
                case QuestCategory.Event: return Loc.T("Sự kiện");
                default:                    return "";
            }
        }

        /// <summary> A day sent as the server counts it (yyyymmdd) reading as day/month: 17/05. </summary>
        public static string ShortDate(int day) => day <= 0 ? "" : (day % 100).ToString("00") + "/" + (day / 100 % 100).ToString("00");

        /// <summary> The quick badges beside a quest's kind — repeating, counted, dated. </summary>
        public static string Tags(QuestDefinition quest, int timesToday)
        {
            // A null quest yields no badges rather than an exception.
            if (quest == null)
                return "";
            // The category word always comes first; every other badge is appended after a " · "
            // separator.
            string tags = CategoryName(quest.Category);
            // Repeatable quests show today's count against RepeatPerDay. For example, timesToday 1
            // and RepeatPerDay 3 append "1/3" between the translated words. The count is not
            // clamped, so a value past the limit prints as is.
            if (quest.Repeatable)
                tags += Loc.T(" · hôm nay ") + timesToday + "/" + quest.RepeatPerDay + Loc.T(" lượt");
            // The window appears when either end is nonzero. ShortDate takes the two low digits as
            // the day and the next two as the month, and it returns an empty string for any value
            // of zero or below, so a window with only one end set prints a blank on that side of
            // the dash.
            if (quest.WindowFrom != 0 || quest.WindowTo != 0)
                tags += " · " + ShortDate(quest.WindowFrom) + " – " + ShortDate(quest.WindowTo);
            return tags;
        }

        /// <summary>
        /// One reward's name — the catalogue's when the client has it loaded, else the key.
        /// </summary>
        public static string RewardName(QuestRewardItem? reward)
        {
            // A null reward prints as an empty string.
            if (reward == null)
                return "";
            // The raw key is the fallback whenever the matching catalogue is not loaded or has no
            // entry for the key.
            string name = reward.Key;
            switch (reward.Kind)
            {
                // Weapon rewards resolve against WeaponCatalog.
                case ItemKind.Weapon:
                    if (WeaponCatalog.IsLoaded && WeaponCatalog.Current.TryGet(reward.Key, out var weapon))
                        name = weapon.DisplayName;
                    break;
                // Goods rewards resolve against GoodsCatalog.
                case ItemKind.Goods:
                    if (GoodsCatalog.IsLoaded && GoodsCatalog.Current.TryGet(reward.Key, out var goods))
                        name = goods.DisplayName;
                    break;
                // Every other kind resolves against the general ItemCatalog.
                default:
                    if (ItemCatalog.IsLoaded && ItemCatalog.Current.TryGet(reward.Key, out var item))
                        name = item.DisplayName;
                    break;
            }
            // A count of 1 or less, including 0 and negatives, shows the bare name. Larger counts
            // get a multiplier, so a Count of 5 becomes "name ×5".
            return reward.Count <= 1 ? name : name + " ×" + reward.Count;
        }

        /// <summary> Why an item use was refused. </summary>
        public static string ItemUseRejected(ItemUseRejection reason, float secondsLeft)
        {
            // The parameter secondsLeft is used only by the Cooldown case; every other reason maps
            // to a fixed localized line.
            switch (reason)
            {
                case ItemUseRejection.SlotChanged:         return Loc.T("Món ấy không còn ở chỗ cũ.");
                case ItemUseRejection.NotUsable:       return Loc.T("Món này không dùng được.");
                case ItemUseRejection.LevelTooLow:          return Loc.T("Chưa đủ cấp để dùng món này.");
                case ItemUseRejection.Dead:            return Loc.T("Đang nằm xuống thì không dùng được.");
                // Math.Ceiling rounds any fraction up, so 2.3 seconds shows as 3 and 0.2 shows as
                // 1. A remaining time above zero therefore never displays as 0.
                case ItemUseRejection.Cooldown:        return Loc.T("Còn ") + System.Math.Ceiling(secondsLeft) + Loc.T(" giây nữa mới dùng lại được.");
                case ItemUseRejection.AlreadyFull:   return Loc.T("Máu và mana đang đầy.");
                case ItemUseRejection.LevelCapped:       return Loc.T("Đã đạt cấp tối đa — đan không cộng thêm được.");
                case ItemUseRejection.BagFull:    return Loc.T("Túi không đủ ô — dọn túi rồi mở lại (rương vẫn còn nguyên).");
                case ItemUseRejection.NothingToReset:  return Loc.T("Bạn chưa học chiêu nào — không có gì để tẩy.");
                case ItemUseRejection.Stunned:         return Loc.T("Đang bị choáng — không uống bình được.");
                case ItemUseRejection.Silenced:        return Loc.T("Đang bị câm lặng — không uống bình được.");
                case ItemUseRejection.PetRosterFull:        return Loc.T("Sổ Pet đã đầy — thả bớt một con rồi mở trứng (trứng vẫn còn nguyên).");
                case ItemUseRejection.LevelRaceRunning:     return Loc.T("Đang có sự kiện đua top cấp — tạm không dùng được Kinh Nghiệm Đan.");
                case ItemUseRejection.MountBookFull:      return Loc.T("Sổ toạ kỵ đã đầy — không nhận thêm con mới được (thẻ vẫn còn nguyên).");
                default:                               return Loc.T("Không dùng được.");
            }
        }

        /// <summary> How a hộ tống ended. </summary>
        public static string EscortOutcomeText(EscortOutcome outcome, string npcName)
        {
            // The NPC name is placed into the lines that mention who was escorted, and an unmapped
            // outcome yields an empty string.
            switch (outcome)
            {
                case EscortOutcome.Delivered:    return npcName + Loc.T(" đã tới nơi an toàn — về trả nhiệm vụ.");
                case EscortOutcome.NpcDied:      return Loc.T("Hộ tống thất bại: ") + npcName + Loc.T(" đã ngã xuống.");
                case EscortOutcome.Expired:      return Loc.T("Hộ tống thất bại: quá giờ.");
                case EscortOutcome.TooFarApart:  return Loc.T("Hộ tống thất bại: bạn bỏ ") + npcName + Loc.T(" lại quá xa.");
                case EscortOutcome.OwnerDied:    return Loc.T("Hộ tống thất bại: bạn đã ngã xuống.");
                case EscortOutcome.Abandoned:    return Loc.T("Đã bỏ hộ tống.");
                case EscortOutcome.Left:         return Loc.T("Hộ tống thất bại: bạn đã rời đi.");
                default:                         return "";
            }
        }

        /// <summary> The line a dungeon answers its request with (<paramref name="seconds"/> rides along where there's a number). </summary>
        public static string Dungeon(DungeonNotice notice, ushort dungeonId, int seconds)
        {
            // The dungeon's DisplayName is used only when DungeonCatalog is loaded and has the id;
            // otherwise a generic localized word is used, so the name-based lines below always
            // have a subject.
            string name = Melbedor.Shared.Dungeons.DungeonCatalog.IsLoaded && Melbedor.Shared.Dungeons.DungeonCatalog.Current.TryGetById(dungeonId, out var def)
                ? def.DisplayName : Loc.T("phó bản");
            switch (notice)
            {
                case DungeonNotice.NoSuchDungeon:   return Loc.T("Dữ liệu phó bản lỗi.");
                case DungeonNotice.TooFar:          return Loc.T("Đứng gần người đưa vào phó bản hơn.");
                case DungeonNotice.TooLow:          return Loc.T("Chưa đủ cấp để vào ") + name + ".";
                case DungeonNotice.NeedsParty:      return Loc.T("Cần tổ đội để vào phó bản.");
                case DungeonNotice.PartyFull:       return name + Loc.T(" của đội đã đủ người.");
                case DungeonNotice.WrongDifficulty: return Loc.T("Đội đang có người trong ") + name + Loc.T(" ở độ khó kia.");
                case DungeonNotice.OutOfAttempts:   return Loc.T("Hôm nay bạn đã hết lượt ") + name + Loc.T(" ở độ khó này (bản dễ 5 lượt, bản khó 3 lượt mỗi ngày).");
                case DungeonNotice.Dead:            return Loc.T("Đang nằm xuống thì không vào phó bản được.");
                case DungeonNotice.Busy:            return Loc.T("Đang hộ tống thì không vào phó bản được.");
                // In this case, seconds is shown directly as the countdown before leaving.
                case DungeonNotice.Cooldown:        return seconds + Loc.T(" giây sau rời khỏi phó bản.");
                case DungeonNotice.BossGateClosed:  return Loc.T("Cổng còn đóng — hạ quái giữ cổng trước.");
                case DungeonNotice.NoDifficulty:    return name + Loc.T(" không có bản khó.");
                // Here the seconds argument carries the number of attempts left today, not a time.
                case DungeonNotice.StageClear:      return name + Loc.T(": đã hạ hết quái — nhận thưởng. Hôm nay còn ") + seconds + Loc.T(" lượt ở độ khó này.");
                // (seconds + 59) / 60 is integer division that rounds up to whole minutes. For
                // example, 61 seconds gives 2, 60 gives 1, and 0 gives 0.
                case DungeonNotice.AttemptDone:     return name + Loc.T(": vừa xong một lượt — chờ ") + ((seconds + 59) / 60) + Loc.T(" phút nữa mới vào lượt kế ở độ khó này.");
                // Notices without a case produce an empty string.
                default:                            return "";
            }
        }

        /// <summary> One line of a quest's task, with where it stands. </summary>
        public static string Objective(QuestDefinition quest, int progress)
        {
            if (quest == null)
                return "";
            // Progress is capped at TargetCount, so progress 12 against a target of 10 displays
            // 10/10. Values below zero are not raised.
            int shown = progress > quest.TargetCount ? quest.TargetCount : progress;
            switch (quest.Kind)
            {
                case QuestKind.Collect:
                    return Loc.T("Nhặt ") + quest.TargetName + " " + shown + "/" + quest.TargetCount;
                // Escort, like Explore, treats progress as a done flag: anything below 1 shows the
                // pending line with EscortMinutes, and 1 or more shows the finished line.
                case QuestKind.Escort:
                    return shown < 1
                        ? Loc.T("Hộ tống ") + quest.TargetName + " (" + quest.EscortMinutes + Loc.T(" phút)")
                        : Loc.T("Đã hộ tống ") + quest.TargetName + Loc.T(" tới nơi");
                case QuestKind.Talk:
                    // A Talk quest names its hand-in NPC through NpcName, which falls back to
                    // SubmitKey itself when the NPC catalogue can't resolve it.
                    return Loc.T("Gặp ") + NpcName(quest.SubmitKey);
                case QuestKind.Explore:
                    return shown < 1 ? Loc.T("Tới ") + quest.TargetName : Loc.T("Đã tới ") + quest.TargetName;
                default:
                    // Any kind other than Collect, Escort, Talk and Explore is worded as a kill
                    // count, using the capped progress.
                    return Loc.T("Giết ") + quest.TargetName + " " + shown + "/" + quest.TargetCount;
            }
        }

        /// <summary> A map key's name as the client knows it, else the key itself. </summary>
        public static string MapName(string? mapKey)
        {
            // A null or empty key gives an empty string rather than an empty lookup.
            if (string.IsNullOrEmpty(mapKey))
                return "";
            // The null-forgiving operators rely on the IsNullOrEmpty guard above. An unknown key,
            // or a catalogue that is not loaded, shows the key itself.
            return Melbedor.Shared.Maps.MapCatalog.IsLoaded && Melbedor.Shared.Maps.MapCatalog.Current.TryGet(mapKey!, out var def)
                ? def.DisplayName : mapKey!;
        }

        /// <summary> A map's name with a spot's whole coordinates. </summary>
        private static string At(string? mapKey, double x, double y) =>
            MapName(mapKey) + " (" + (int)x + ", " + (int)y + ")";

        /// <summary> Where a quest tells the hero to go. </summary>
        public static string Where(QuestDefinition quest)
        {
            // A null quest gives no location line.
            if (quest == null)
                return "";
            switch (quest.Kind)
            {
                case QuestKind.Collect:
                    // For Collect quests, ground spots take priority over monster drops, and drops
                    // take priority over a bare hint; the first branch that has data returns.
                    if (quest.Spots != null && quest.Spots.Count > 0)
                    {
                        var nodes = new System.Text.StringBuilder();
                        string mapKey = quest.Spots[0].MapKey;
                        bool oneMap = true;
                        // Every spot's MapKey is compared with the first one using ordinal string
                        // inequality; any mismatch switches the output to per-spot map names.
                        for (int i = 1; i < quest.Spots.Count; i++)
                            if (quest.Spots[i].MapKey != mapKey) oneMap = false;
                        for (int i = 0; i < quest.Spots.Count; i++)
                        {
                            if (i > 0) nodes.Append(" · ");
                            // When every spot shares one map, that map is named once in the header
                            // and each spot lists only its coordinates. Coordinates are cast to
                            // int, which truncates toward zero, so 12.9 becomes 12 and -3.7
                            // becomes -3.
                            nodes.Append(oneMap
                                ? "(" + (int)quest.Spots[i].X + ", " + (int)quest.Spots[i].Y + ")"
                                : At(quest.Spots[i].MapKey, quest.Spots[i].X, quest.Spots[i].Y));
                        }
                        // The respawn note is appended only when SpotRespawnSeconds is above zero.
                        return Loc.T("Nhặt dưới đất") + (oneMap ? Loc.T(" ở ") + MapName(mapKey) : "")
                             + " — " + quest.Spots.Count + Loc.T(" chỗ: ") + nodes
                             + (quest.SpotRespawnSeconds > 0 ? Loc.T(" (nhặt xong ") + quest.SpotRespawnSeconds + Loc.T(" giây mọc lại)") : "");
                    }
                    if (quest.Drops != null && quest.Drops.Count > 0)
                    {
                        // Only the first drop's Odds is shown, scaled to a whole percent. For
                        // example, Odds 0.3 gives 30.
                        int pct = (int)System.Math.Round(quest.Drops[0].Odds * 100);
                        return Loc.T("Đánh quái") + (quest.HasHint ? Loc.T(" ở ") + At(quest.HintMap, quest.HintX, quest.HintY) : "")
                            + Loc.T(" để rơi ") + quest.TargetName + Loc.T(" (tỉ lệ rơi ") + pct + "%)";
                    }
                    return quest.HasHint ? Loc.T("Nhặt ở ") + At(quest.HintMap, quest.HintX, quest.HintY) : "";
                case QuestKind.Escort:
                    // With no EscortMap set, no destination line is shown.
                    return string.IsNullOrEmpty(quest.EscortMap) ? "" : Loc.T("Đưa tới ") + At(quest.EscortMap, quest.EscortX, quest.EscortY);
                case QuestKind.Talk:
                {
                    // Unlike NpcName, this path returns an empty string when the NPC can't be
                    // resolved, because the line needs the NPC's map and coordinates.
                    if (!Melbedor.Shared.Npcs.NpcCatalog.IsLoaded || !Melbedor.Shared.Npcs.NpcCatalog.Current.TryGet(quest.SubmitKey, out var npc))
                        return "";
                    return Loc.T("Gặp ") + npc.DisplayName + Loc.T(" ở ") + At(npc.MapKey, npc.X, npc.Y);
                }
                case QuestKind.Explore:
                    // Explore quests show the hint location only when HasHint is set.
                    return quest.HasHint ? Loc.T("Đi tới ") + At(quest.HintMap, quest.HintX, quest.HintY) : "";
                default:
                    // Kill-type and unmapped kinds point to the hinted monster area, or show
                    // nothing when there is no hint.
                    return quest.HasHint ? Loc.T("Bãi quái ở ") + At(quest.HintMap, quest.HintX, quest.HintY) : "";
            }
        }

        /// <summary> A key's name as the catalogue gives it, else the key itself. </summary>
        public static string NpcName(string key)
        {
            // The NPC's catalogue name is returned when the catalogue is loaded and has the key;
            // in every other case the key itself is returned.
            return Melbedor.Shared.Npcs.NpcCatalog.IsLoaded && Melbedor.Shared.Npcs.NpcCatalog.Current.TryGet(key, out var def)
                ? def.DisplayName
                : key;
        }
    }
}
