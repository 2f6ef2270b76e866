/*
 * Computes HUD rectangles and sizes from the safe area, switching between touch and desktop
 * layouts through TouchMenu.Wanted. Most rectangles are chained. The money rows sit at the top
 * right and the minimap below them, the top button row grows leftward from the minimap, and the
 * experience bar defines BottomOfContent, which the joystick ring and touch combat scale hang
 * from. Every property is recomputed on each access, so results follow the current screen height
 * and safe area.
 */
using UnityEngine;

namespace Melbedor.Client.View.Framework;

public static class HudLayout
{
   public const float Gutter = 2f;
   public const float Line = 22f;
   public const float ReadoutWidth = 220f;
   public const float ExperienceBarHeight = 6f;
   private const float SideButtonGap = 6f;
   public const float VipBadgeSize = 40f;
   public const float PartyScale = 1f, PartyRowHeight = 34f, PartyWidth = 210f,
      PartyHeaderHeight = 22f;
   public const int PartyRowsPerColumn = 5;
   public const float MobileSkillGap = 6f;
   public const float MobileActionInset = 24f;
   public const float DesktopSkillSize = 52f;
   public const float DesktopSkillGap = 6f;
   public const float QuickUseGap = 6f;
   public const int SkillBarPositions = 5;
   public const float SkillArcStart = 155f;
   public const float SkillArcEnd = 285f;

   /// <summary>
   /// Touch shrink factor from screen height: 0.7 at 500 or less, 0.92 at 700 or more, linear
   /// between, so height 600 gives 0.81; desktop always uses 1.
   /// </summary>
   public static float Compact => TouchMenu.Wanted
      ? Mathf.Lerp(0.7f, 0.92f, Mathf.InverseLerp(500f, 700f, UiScale.Height))
      : 1f;

   /// <summary>
   /// On touch the minimap equals two side buttons plus 6 px, so a button size of 55 gives 116.
   /// </summary>
   public static float MiniMapSize => TouchMenu.Wanted ? SideButtonHeight * 2f + 6f : 120f;
   public static float ExperienceBarGap => 5f;
   public static Rect Safe => UiScale.SafeArea;

   public static Rect NetworkReadout(Rect safe) =>
      new(safe.xMax - Gutter - ReadoutWidth, safe.y + Gutter, ReadoutWidth, Line);

   public static float MoneyRowHeight => TouchMenu.Wanted
      ? Mathf.Max(28f, Mathf.Round(36f * Compact)) : 26f;
   public static float MoneyRowGap => Mathf.Round(20f * Compact);
   public static float MoneyCellWidth => TouchMenu.Wanted
      ? Mathf.Max(133f, Mathf.Round(161f * Compact)) : 150f;
   private static float MoneyBlock => MoneyRowHeight + 4f;

   /// <summary>
   /// Index 1 ends flush with the right gutter and index 0 sits one cell plus the row gap to its
   /// left; on desktop with safe.xMax 1000 that is x 848 and x 678.
   /// </summary>
   public static Rect MoneyRow(Rect safe, int index) => new(
      safe.xMax - Gutter - (2 - index) * MoneyCellWidth - (1 - index) * MoneyRowGap,
      safe.y + Gutter, MoneyCellWidth, MoneyRowHeight);

   public static Rect MiniMap(Rect safe) =>
      new(safe.xMax - Gutter - MiniMapSize, safe.y + Gutter + MoneyBlock,
         MiniMapSize, MiniMapSize);

   public static float SideButtonWidth => TouchMenu.Wanted
      ? Mathf.Max(48f, Mathf.Round(68f * Compact)) : 42f;
   public static float SideButtonHeight => SideButtonWidth;

   /// <summary>
   /// The top row grows leftward from the minimap top: toggle, then News, Mail and Quest, each one
   /// width plus SideButtonGap further left.
   /// </summary>
   public static Rect TopButtonsToggle(Rect safe)
   {
      var m = MiniMap(safe);
      var w = TopToggleWidth;
      return new Rect(m.x - w - SideButtonGap, m.y, w, SideButtonHeight);
   }

   public static float TopToggleWidth => Mathf.Round(SideButtonWidth * 0.6f);

   public static Rect NewsButton(Rect safe)
   {
      var t = TopButtonsToggle(safe);
      return new Rect(t.x - SideButtonWidth - SideButtonGap, t.y,
         SideButtonWidth, SideButtonHeight);
   }

   public static Rect MailButton(Rect safe)
   {
      var news = NewsButton(safe);
      return new Rect(news.x - SideButtonWidth - SideButtonGap, news.y,
         SideButtonWidth, SideButtonHeight);
   }

   public static Rect QuestButton(Rect safe)
   {
      var mail = MailButton(safe);
      return new Rect(mail.x - SideButtonWidth - SideButtonGap, mail.y,
         SideButtonWidth, SideButtonHeight);
   }

   /// <summary>
   /// Touch layouts add the Quest button, so anything continuing the row starts from it instead of
   /// from Mail.
   /// </summary>
   public static Rect MailRowStart(Rect safe) => TouchMenu.Wanted
      ? QuestButton(safe) : MailButton(safe);

   public static Rect RankButton(Rect safe)
   {
      var news = NewsButton(safe);
      return new Rect(news.x, news.yMax + SideButtonGap,
         SideButtonWidth, SideButtonHeight);
   }

   public static float ZoneLabelHeight => TouchMenu.Wanted ? 22f : 18f;

   public static Rect ZoneLabel(Rect safe)
   {
      var map = MiniMap(safe);
      return new Rect(map.x + 2f, map.y + 2f, map.width - 4f, ZoneLabelHeight);
   }

   /// <summary>
   /// Centred in the safe area but moved left so its right edge stays 8 px clear of money row 0,
   /// then kept 2 px inside the left edge; on desktop with safe 0..800, row 0 at 478 gives a limit
   /// of 210, which beats the centred 270.
   /// </summary>
   public static Rect TargetPlate(Rect safe)
   {
      var width = Mathf.Round(260f * Compact);
      var height = TouchMenu.Wanted ? 44f : 50f;

      var clusterLeft = MoneyRow(safe, 0).x - 8f - width;
      var x = Mathf.Min(safe.center.x - width * 0.5f, clusterLeft);
      return new Rect(Mathf.Max(safe.x + 2f, x), safe.y + 2f, width, height);
   }

   public static Rect PlayerLine(Rect safe, int index)
   {
      var top = safe.y + 2f + Melbedor.Client.View.Panels.PlayerHud.Height + 4f
         + index * 22f;
      return new Rect(safe.x + 2f + 6f, top, 620f, 22f);
   }

   /// <summary>
   /// Sits 5 px right of the name plate; when that would reach past the target plate's left edge,
   /// it drops to 5 px below the target plate.
   /// </summary>
   public static Rect VipBadge(Rect safe)
   {
      var plate = Melbedor.Client.View.Panels.PlayerHud.NamePlateRect(safe);
      var target = TargetPlate(safe);
      var sideX = plate.xMax + 5f ;
      var overflows = sideX + VipBadgeSize > target.x;
      var x = overflows ? sideX : plate.xMax + 5f;
      var y = overflows ? target.yMax + 5f : plate.y;
      return new Rect(x, y, VipBadgeSize, VipBadgeSize);
   }

   public static Rect FirstTopUpButton(Rect safe)
   {
      var row = MailRowStart(safe);
      return new Rect(row.x - SideButtonWidth - SideButtonGap, row.y,
         SideButtonWidth, SideButtonHeight);
   }

   public static Rect PartyHeader(Rect safe, int playerLines) => new(safe.x + 2f,
      safe.y + 2f + Melbedor.Client.View.Panels.PlayerHud.Height + 4f
      + playerLines * 22f + 6f,
      PartyWidth, 22f);

   /// <summary>
   /// Rows fill columns of five with a 38 px stride and columns step 214 px right; index 7 lands in
   /// column 1, row 2, 76 px below the first row.
   /// </summary>
   public static Rect PartyRow(Rect safe, int playerLines, int index)
   {
      var header = PartyHeader(safe, playerLines);
      var column = index / PartyRowsPerColumn;
      var row = index % PartyRowsPerColumn;
      return new Rect(safe.x + 2f + column * (PartyWidth + 4f),
         header.yMax + 2f + row * 38f, PartyWidth, PartyRowHeight);
   }

   public static Rect PartyFollowButton(Rect safe, int playerLines, int mateCount)
   {
      var rows = System.Math.Min(mateCount, PartyRowsPerColumn);
      var header = PartyHeader(safe, playerLines);
      return new Rect(safe.x + 2f, header.yMax + 2f + rows * 38f, PartyWidth, 26f);
   }

   /// <summary>
   /// Taking the larger of safe.yMax and the screen height keeps the bar on the true bottom edge
   /// when the safe area is inset there.
   /// </summary>
   public static Rect ExperienceBar(Rect safe)
   {
      var viewportBottom = Mathf.Max(safe.yMax, UiScale.Height);
      return new Rect(safe.x, viewportBottom - ExperienceBarHeight,
         safe.width, ExperienceBarHeight);
   }

   /// <summary>
   /// Touch only: the height between the minimap bottom and BottomOfContent, less 8 px, is divided
   /// by 407 and clamped to 0.5..Compact; 300 px available gives about 0.74, making ActionSize 111
   /// and MobileSkillSize 53.
   /// </summary>
   public static float CombatScale
   {
      get
      {
         if (!TouchMenu.Wanted) return 1f;
         var safe = Safe;
         var available = BottomOfContent(safe) - MiniMap(safe).yMax - 8f;
         return Mathf.Clamp(available / 407f, 0.5f, Compact);
      }
   }

   public static float ActionSize => Mathf.Round(150f * CombatScale);
   public static float MobileSkillSize => Mathf.Round(72f * CombatScale);
   public static float MobileActionLift =>
      MountButtonSize + 12f;
   public static float MountButtonSize => MobileSkillSize;
   public static float QuickUseSize => TouchMenu.Wanted
      ? MobileSkillSize : PartyRowHeight;

   /// <summary>
   /// Larger of two limits: adjacent skills one button plus gap apart along the chord of the 32.5°
   /// step, and clearance from the action button. At scale 1 that is 78 / (2 sin 16.25°) ≈ 139.4
   /// against 75 + 36 + 6 = 117.
   /// </summary>
   public static float SkillArcRadius()
   {
      var step = (SkillArcEnd - SkillArcStart) / (SkillBarPositions - 1);
      var chord = (MobileSkillSize + MobileSkillGap)
         / (2f * Mathf.Sin(step * 0.5f * Mathf.Deg2Rad));
      var clearsAction =
         ActionSize * 0.5f + MobileSkillSize * 0.5f + MobileSkillGap;
      return Mathf.Max(chord, clearsAction);
   }

   /// <summary>
   /// In GUI coordinates y grows downward, so position 0 at 155° lies left and slightly below the
   /// action centre, and position 4 at 285° lies above and slightly right.
   /// </summary>
   public static Vector2 SkillArcOffset(int position)
   {
      var step = (SkillArcEnd - SkillArcStart) / (SkillBarPositions - 1);
      var radius = SkillArcRadius();
      var angle = (SkillArcStart + position * step) * Mathf.Deg2Rad;
      return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
   }

   public static float JoystickRadius => Mathf.Round(90f * Compact);

   public static void BottomLane(Rect safe, out float left, out float right)
   {
      left = JoystickRing(safe).xMax + QuickUseGap;
      var actionCenter = safe.xMax - MobileActionInset - ActionSize * 0.5f;
      var rightmost = float.MaxValue;
      for (var p = 0; p < SkillBarPositions; p++)
         rightmost = Mathf.Min(rightmost, actionCenter + SkillArcOffset(p).x
            - MobileSkillSize * 0.5f);
      right = rightmost - Gutter * 9f - QuickUseSize * 2f - QuickUseGap;
   }

   /// <summary>
   /// The centre rises above BottomOfContent by the radius, the badge size and a share of
   /// radius·cos 45° growing from 0.3 to 1 over heights 500–700; horizontally it sits radius + 46
   /// px + that diagonal from the left edge.
   /// </summary>
   public static Rect JoystickRing(Rect safe)
   {
      var radius = JoystickRadius;
      var spread = radius * 0.7071f;
      var my = BottomOfContent(safe) - radius - VipBadgeSize - spread * Mathf.Lerp(0.3f, 1f,
         Mathf.InverseLerp(500f, 700f, UiScale.Height));
      var mx = safe.x + Gutter + radius + Gutter * 22f + spread;
      return new Rect(mx - radius, my - radius, radius * 2f, radius * 2f);
   }

   public static float BottomOfContent(Rect safe) =>
      ExperienceBar(safe).y - ExperienceBarGap;
}
