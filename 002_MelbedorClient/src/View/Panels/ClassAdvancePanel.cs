using System.Collections.Generic;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;
using UnityEngine;
using FrameColors = Melbedor.Client.View.Framework.UiInk;

namespace Melbedor.Client.View.Panels;

/// <summary>Nhát chuyển phái — the sub-roles of the player's main class, one button each,
/// nothing from the rest of the tree.
///
/// <para>Nothing here decides, remembers, or retries the gate — the server answers ok or
/// names the no, and the panel shows the server's reason.</para></summary>
public sealed class ClassAdvancePanel : IFramedPanel
{
    private const float Width = 460f;
    private const float Row = 28f;
    private const float Pad = 14f;

    private FactionId _faction;
    private BaseClassId _baseClass;
    private int _level;
    private readonly List<RoleDefinition> _branches = new List<RoleDefinition>();
    private int _picked;

    /// <summary>
    /// Reading resets _picked to 0, so a later call gets the id built from 0 until another branch
    /// is clicked.
    /// </summary>
    public RoleId TakeChoice() { var role = new RoleId((ushort)_picked); _picked = 0; return role; }

    public bool Visible { get; private set; }

    /// <summary>Why the last attempt was refused, in words — "" until a failure; cleared on
    /// open and close.</summary>
    public string Failure { get; set; }
    /// <summary>
    /// Failure must never be null: Bounds and Draw read its Length every frame.
    /// </summary>
    public ClassAdvancePanel() { Failure = ""; }


    /// <param name="faction">The character at the gate — never assumed on this side.</param>
    /// <param name="baseClass">The player's main class, whose branches are offered.</param>
    /// <param name="level">What the gate checked — so the panel never re-derives it either.</param>
    public void Open(FactionId faction, BaseClassId baseClass, int level)
    {
        _faction = faction;
        _baseClass = baseClass;
        _level = level;
        Failure = "";
        // The branches come from the loaded id catalog.
        _branches.Clear();
        // With no catalog loaded, the list stays empty and only "Để sau" is offered.
        if (IdCatalog.IsLoaded) _branches.AddRange(IdCatalog.Current.RolesOf(faction, baseClass));
        Visible = true;
    }

    public void Close() { Visible = false; Failure = ""; }

    /// <summary>The level the gate checks — read from the LOADED chart, 0 while none is loaded.</summary>
    public static int RequiredLevel => IdCatalog.IsLoaded ? IdCatalog.Current.ClassAdvanceLevel : 0;

    /// <summary>Whether a character may advance: no sub-role yet and at least the required level.</summary>
    public static bool Available(RoleId role, int level)
        => role.IsNone && RequiredLevel > 0 && level >= RequiredLevel;

    public Rect Bounds
    {
        get
        {
            var safe = HudLayout.Safe;
            // Each branch takes Row 28 plus 36 for its weapon line, which is 64. Example: 2
            // branches, no failure: 96 + 128 + 28 = 252.
            float height = 96f + _branches.Count * 64f + (Failure.Length > 0 ? 36f : 0f) + Row;
            return new Rect(safe.x + (safe.width - Width) * 0.5f,
                safe.y + Mathf.Max(0f, (safe.height - height) * 0.35f), Width, height);
        }
    }

    public string Name => Loc.T("chuyển phái");
    public bool ContainsMouse(Vector2 mouse) => Visible && Bounds.Contains(mouse);
    public void BringToFront() { }

    public void Draw()
    {
        if (!Visible) return;
        EnsureStyles();
        Rect frame = Bounds;
        UiFrame.Paint(frame, Loc.T("Chuyển phái"), 18f);
        if (UiFrame.Close(frame)) Close();

        float x = frame.x + Pad, w = frame.width - Row, y = frame.y + Pad;

        y += 30f;   // the frame's own title band ends here
        string faction = IdCatalog.IsLoaded ? IdCatalog.Current.Factions.DisplayName(_faction) : "";
        string klass = IdCatalog.IsLoaded ? IdCatalog.Current.BaseClasses.DisplayName(_baseClass) : "";
        GUI.Label(new Rect(x, y, w, Row), faction + " · " + klass + Loc.T(" · cấp ") + _level, _dimStyle); y += 38f;

        if (Failure.Length > 0)
        {
            GUI.Label(new Rect(x, y, w, 32f), Failure, _errorStyle); y += 36f;
        }

        for (int i = 0; i < _branches.Count; i++)
        {
            var role = _branches[i];
            // A click only records the branch and does not close the panel. The last click before
            // TakeChoice wins.
            if (UiButton.Draw(new Rect(x, y, w, Row), role.DisplayName)) _picked = role.Role.Value;
            y += Row;
            // The weapons are the only line shown about the role beyond its name.
            GUI.Label(new Rect(x + 8f, y, w - 8f, 26f), Loc.T("vũ khí: ") + Weapons(role), _dimStyle); y += 36f;
        }

        if (UiButton.Draw(new Rect(x, y, w, Row), Loc.T("Để sau"))) Close();
    }

    private static string Weapons(RoleDefinition role)
    {
        if (!IdCatalog.IsLoaded || role.Weapons.Count == 0) return "—";
        var names = new string[role.Weapons.Count];
        for (int i = 0; i < role.Weapons.Count; i++) names[i] = IdCatalog.Current.Weapons.DisplayName(role.Weapons[i]);
        return string.Join(", ", names);
    }

    /// <summary>The server's written reason for a refusal, in words — one per value, never a number.</summary>
    public static string Describe(ClassAdvanceRejection reason) => reason switch
    {
        ClassAdvanceRejection.LevelTooLow => Loc.T("Chưa đủ cấp ") + RequiredLevel + Loc.T(" để chuyển phái."),
        ClassAdvanceRejection.AlreadyAdvanced => Loc.T("Nhân vật này đã chuyển phái rồi."),
        ClassAdvanceRejection.NotABranchOfTheClass => Loc.T("Phái đó không thuộc phe và nghề chính của bạn."),
        ClassAdvanceRejection.NoNearbyMaster => Loc.T("Phải đứng trước Sứ Giả Chuyển Chức (Minh Sa Địa Thành / Âm Nguyệt Cổ Thành) mới chuyển phái được."),
        _ => Loc.T("Server từ chối."),
    };

    // ---- own GUI styles, built on first use ----

    private GUIStyle _titleStyle, _dimStyle, _errorStyle;

    private void EnsureStyles()
    {
        if (_titleStyle != null) return;
        _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, alignment = TextAnchor.MiddleCenter };
        _dimStyle = new GUIStyle(GUI.skin.label) { fontSize = 13 };
        _dimStyle.normal.textColor = FrameColors.Dim;
        _errorStyle = new GUIStyle(GUI.skin.label) { wordWrap = true };
        _errorStyle.normal.textColor = FrameColors.Bad;
    }
}
