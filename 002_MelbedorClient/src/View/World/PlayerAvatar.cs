/*
 * Draws a layered player character in Unity and bakes still portraits from the same data. Resolve
 * turns an AvatarLook into up to thirteen sheet sources, one per layer slot. Build wraps them in
 * child SpriteRenderers under one root, while Bake composites frames straight into textures
 * without creating that root or its children. Each frame Animate maps the character state and
 * eight-way facing onto an action, a four-way direction and a draw-order row, asks AnimationOf for
 * each layer's animation, then rotates, scales and lifts the root. SetMount swaps the mount layer
 * in and out; for winged mounts it also swaps the leg sheet and adds a ground shadow that Animate
 * keeps under the avatar, and Destroy removes both the root and that shadow.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Client.Simulation;
using Melbedor.Shared.Art;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Ids;
using CharacterState = Melbedor.Client.Simulation.CharacterState;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace Melbedor.Client.View.World;

/// <summary>a player, drawn as a parent that holds the body scale, billboard rotation and ground lift,
/// and 13 layer children that carry, per frame, a sprite and a local offset.</summary>
public sealed class PlayerAvatar
{
    /// <summary>
    /// Layer slots: indices into _renderers, _players and the sources array, and the values stored
    /// in the Layers draw-order rows.
    /// </summary>
    private const int Head = 0;
    private const int Hair = 1;
    private const int Armor = 2;
    private const int Leg = 3;
    private const int Weapon = 4;
    private const int Mount = 5;
    private const int ArmorGlow = 6;
    private const int WeaponTrail = 8;
    /// <summary>a weapon's glow, drawn in step with the weapon's own frames.</summary>
    private const int WeaponGlow = 9;
    private const int Dead = 12;

    /// <summary>
    /// Actions: Layers holds five rows per action starting at action * 5, and most sheets index
    /// their animations from the action too (see AnimationOf).
    /// </summary>
    private const int Stand = 0;
    private const int Walk = 1;
    private const int Slash = 3;
    private const int RideStand = 5;
    private const int RideWalk = 6;
    private const int Stab = 7;
    private const int Shoot = 8;
    private const int Cast = 9;
    private const int Die = 11;

    private const int HeadSprite = 351;
    private const int HeadAnim = 351;
    private const int LegMale = 353;
    private const int LegFemale = 354;
    /// <summary>
    /// Both leg sheets are loaded with the male animation key, so LegAnim serves either sex.
    /// </summary>
    private const int LegAnim = LegMale;
    /// <summary>the legs worn on a winged mount.</summary>
    private const int FlyLegMale = 356;
    private const int FlyLegFemale = 357;
    private const int FlyLegAnim = FlyLegMale;
    private const int HairAnim = 301;
    private const int DefaultArmorSprite = 352;
    private const int DefaultArmorAnim = 1025;
    private const int DeadSprite = 330;
    private const int DeadAnim = 330;
    /// <summary>the headware sprite that stands for no hat at all.</summary>
    private const int NoHat = 7001;

    /// <summary>
    /// Parents every layer child; Bake builds instances with a null root, which SetMount checks
    /// for.
    /// </summary>
    private readonly GameObject _root;
    /// <summary>
    /// Indexed by layer slot; a slot stays null when its layer has no sheet, and Add sets a slot's
    /// renderer and player together.
    /// </summary>
    private readonly SpriteRenderer[] _renderers = new SpriteRenderer[13];
    private readonly SheetPlayer[] _players = new SheetPlayer[13];
    private readonly bool _female;
    /// <summary>the held weapon's type key.</summary>
    private readonly string _weaponType;
    /// <summary>
    /// The parent's scale, undone on the root in Build and Animate and on the shadow's two ground
    /// axes.
    /// </summary>
    private readonly Vector3 _bodyScale;
    /// <summary>
    /// 0 means no mount; otherwise the mount sprite currently shown.
    /// </summary>
    private ushort _mount;
    private bool _wings;
    private GameObject? _shadow;
    /// <summary>
    /// Non-null only while a winged mount has fly legs swapped in; it keeps the ground legs for
    /// SetMount to restore and makes AnimationOf use the wing animations for the legs.
    /// </summary>
    private SheetPlayer? _groundLegs;
    /// <summary>a winged mount's hover above the ground, and its bob up and down, in points.</summary>
    private const float HoverPoints = 10f;
    private const float BobPoints = 2f;
    private const float WorldScale = 0.9f;
    private const float HeightScale = 0.9f;
    private const float SideFaceScale = 1.1f;
    private const float SideHair301StandScale = 0.92f;
    private const float SideHair301WalkScale = 0.9f;
    /// <summary>
    /// Matched against SheetSource.Key, of the form folder/sprite/anim; these weapons are shifted
    /// sideways by NudgeX when standing in a side direction.
    /// </summary>
    private static readonly HashSet<string> SideStandStaffOut = new()
    {
        "Player/Weapon/2901/2901", "Player/Weapon/2902/2901", "Player/Weapon/2903/2901",
        "Player/Weapon/2904/2901", "Player/Weapon/2905/2901", "Player/Weapon/2906/2901",
        "Player/Weapon/2907/2901", "Player/Weapon/2910/2901",
    };
    /// <summary>
    /// Weapons here are raised two sprite pixels by NudgeY when standing sideways; some also appear
    /// in SideStandStaffOut and get both shifts.
    /// </summary>
    private static readonly HashSet<string> SideStandStaffLow = new()
    {
        "Player/Weapon/2902/2901", "Player/Weapon/2903/2901", "Player/Weapon/2905/2901", "Player/Weapon/2908/2901",
    };

    /// <summary>the layers the body's screen rectangle is taken over.</summary>
    private static readonly int[] BodyLayers = { Head, Hair, Armor, Leg, Dead };
    /// <summary>
    /// The current hover in sprite points, written by Animate and read by Height; zero when not on
    /// a winged mount.
    /// </summary>
    private float _liftPoints;

    /// <summary>the weapon glow sheet's type order: sixteen animations a type, four directions each for
    /// stand, walk, ride stand and ride walk.</summary>
    private static readonly string[] GlowTypeOrder =
        { "DaoGam", "Kiem", "Chuy", "Cung", "Truong", "Quat", "Thuong" };

    /// <summary>the fan's spin while it strikes, and its hub in sprite pixels.</summary>
    private const float FanSpinDegreesPerSecond = 900f;
    /// <summary>
    /// Measured from the clip's top-left in sheet pixels; FanSpinCentre mirrors them when the
    /// module is flipped.
    /// </summary>
    private const float FanHubX = 24.5f;
    private const float FanHubY = 24.4f;
    /// <summary>the clip the spinning fan is drawn from.</summary>
    private const int FanOpenClip = 0;

    /// <summary>draw orders with the weapon and its glow moved in front of the body or behind it,
    /// cached per order.</summary>
    private static readonly Dictionary<sbyte[], sbyte[]> FanFrontRows = new();
    /// <summary>
    /// Keyed by array reference, since arrays use reference equality; this works because every key
    /// is a row of Layers or _wingsBehind, which are built once and never replaced.
    /// </summary>
    private static readonly Dictionary<sbyte[], sbyte[]> FanBehindRows = new();
    /// <summary>
    /// Built lazily by WingOrder: every Layers row with Mount prepended.
    /// </summary>
    private static sbyte[][]? _wingsBehind;
    /// <summary>
    /// World units the wing shadow sits above the ground point.
    /// </summary>
    private const float ShadowHeight = 0.02f;
    /// <summary>
    /// Created once by ShadowSprite and shared by every avatar.
    /// </summary>
    private static Sprite? _shadowSprite;

    /// <summary>the layers' draw order, back first, one row per action and facing (action * 5 + row);
    /// -1 entries are skipped.</summary>
    private static readonly sbyte[][] Layers =
    {
        new sbyte[] { 14, 11, 15, 4, 2, 9, 0, 1, -1, 13, 7, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 13, 15, 2, 0, 1, -1, 4, 9, 7, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 13, 15, 2, 0, 1, -1, 4, 9, 7, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 4, 9, 13, 15, 2, 0, 1, -1, 7, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 4, 9, 13, 15, 2, 0, 1, -1, 7, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 15, 2, 0, 1, -1, 13, 4, 9, 7, 7, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 4, 9, 13, 15, 2, 0, 1, -1, 7, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 4, 9, 13, 15, 2, 0, 1, -1, 7, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 4, 9, 0, 1, -1, 13, 15, 2, 7, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 4, 9, 0, 1, -1, 13, 15, 2, 7, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 15, 2, 0, 1, -1, 13, 4, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 4, 13, 15, 2, 0, 1, -1, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 4, 13, 15, 2, 0, 1, -1, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 4, 13, 15, 2, 0, 1, -1, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 4, 13, 15, 2, 0, 1, -1, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 8, 4, 15, 2, 0, 1, -1, 13, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 13, 15, 2, 0, 1, -1, 4, 8, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 13, 15, 2, 0, 1, -1, 4, 8, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 0, 1, -1, 15, 13, 2, 4, 8, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 0, 1, -1, 15, 13, 2, 4, 8, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 8, 4, 15, 2, 0, 1, -1, 13, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 13, 15, 2, 0, 1, -1, 4, 8, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 13, 15, 2, 0, 1, -1, 4, 8, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 0, 1, -1, 15, 13, 2, 4, 8, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 0, 1, -1, 15, 13, 2, 4, 8, 6, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 5, 15, 2, 0, 1, -1, 13, 4, 9, 7, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 4, 9, 15, 2, 0, 1, -1, 7, 5, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 4, 9, 15, 2, 0, 1, -1, 7, 5, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 4, 9, 5, 13, 15, 2, 0, 1, -1, 7, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 4, 9, 5, 13, 15, 2, 0, 1, -1, 7, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 5, 15, 2, 0, 1, -1, 13, 4, 9, 7, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 4, 9, 15, 2, 0, 1, -1, 7, 5, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 4, 9, 15, 2, 0, 1, -1, 7, 5, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 4, 9, 5, 13, 15, 2, 0, 1, -1, 7, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 4, 9, 5, 13, 15, 2, 0, 1, -1, 7, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 8, 4, 15, 2, 0, 1, -1, 13, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 15, 13, 2, 0, 1, -1, 4, 8, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 15, 13, 2, 0, 1, -1, 4, 8, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 8, 4, 0, 1, -1, 15, 13, 2, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 8, 4, 0, 1, -1, 15, 13, 2, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 8, 4, 15, 13, 2, 0, 1, -1, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 15, 13, 2, 0, 1, -1, 4, 8, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 15, 13, 2, 0, 1, -1, 4, 8, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 0, 1, -1, 15, 13, 2, 4, 8, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 0, 1, -1, 15, 13, 2, 4, 8, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 4, 15, 13, 2, 0, 1, -1, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 13, 15, 2, 0, 1, -1, 4, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 13, 15, 2, 0, 1, -1, 4, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 4, 0, 1, -1, 15, 13, 2, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 4, 0, 1, -1, 15, 13, 2, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 15, 2, 0, 1, -1, 13, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 13, 15, 0, 1, -1, 2, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 13, 15, 0, 1, -1, 2, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 0, 1, -1, 15, 13, 2, 10, -1, 5, 3 },
        new sbyte[] { 14, 11, 0, 1, -1, 15, 13, 2, 10, -1, 5, 3 },
        new sbyte[] { Dead },
        new sbyte[] { Dead },
        new sbyte[] { Dead },
        new sbyte[] { Dead },
        new sbyte[] { Dead },
    };

    /// <summary>
    /// Rewrites every Layers row in place before any row is read or cached. When Leg sits at or
    /// after Armor, the entries from Armor up to just before Leg slide one place later, overwriting
    /// Leg's old slot, and Leg takes Armor's index. Row 0, with Armor at index 4 and Leg at 15,
    /// becomes 14, 11, 15, 4, 3, 2, 9, ... with Mount last. Rows where Leg already comes first, or
    /// that lack either layer like the Dead rows, are left alone.
    /// </summary>
    static PlayerAvatar()
    {
        // the legs draw right behind the armour
        foreach (sbyte[] row in Layers)
        {
            int leg = Array.IndexOf(row, (sbyte)Leg);
            int armor = Array.IndexOf(row, (sbyte)Armor);
            if (leg >= 0 && armor >= 0 && leg >= armor)
            {
                for (int i = leg; i > armor; i--)
                {
                    row[i] = row[i - 1];
                }

                row[armor] = Leg;
            }
        }
    }

    /// <summary>
    /// Only stores the look-derived values; Build adds the layer children afterwards, and Bake uses
    /// an instance with no root purely for its order and animation lookups.
    /// </summary>
    private PlayerAvatar(GameObject root, bool female, string weaponType, Vector3 bodyScale)
    {
        _root = root;
        _female = female;
        _weaponType = weaponType ?? "";
        _bodyScale = bodyScale;
    }

    /// <summary>
    /// Turns a missing weapon type key into the empty string, which AttackAction treats as a
    /// slashing weapon.
    /// </summary>
    internal static string MotionKey(string weaponKey) => weaponKey ?? "";

    /// <summary>the look's sheets, one per layer. null when the body sheet is missing.</summary>
    private static SheetSource?[]? Resolve(AvatarLook look, out bool female, out string weaponType)
    {
        female = look.Sex == Sex.Female;
        weaponType = "";
        // The body sheet supplies the head layer and is required: without it nothing is built or
        // baked.
        SheetSource? head = SheetSource.Load("Player/Body", HeadSprite, HeadAnim);
        if (head == null)
        {
            return null;
        }

        // True only when the id catalog is loaded and the look's faction resolves to the key "Ma";
        // it selects the hair variant below.
        bool cat = IdCatalog.IsLoaded && IdCatalog.Current.Factions.TryById(look.Faction, out IdEntry<FactionId> faction) && faction.Key == "Ma";
        ItemDefinition? equipped = null;
        ItemDefinition? hat = null;
        WeaponDefinition? weapon = null;
        // Items are looked up only by non-zero ids and only when the catalog is loaded; otherwise
        // the defaults below apply.
        if (ItemCatalog.IsLoaded)
        {
            if (look.ArmorItemId != 0)
            {
                ItemCatalog.Current.TryGetById(look.ArmorItemId, out equipped);
            }

            if (look.HatItemId != 0)
            {
                ItemCatalog.Current.TryGetById(look.HatItemId, out hat);
            }
        }

        if (WeaponCatalog.IsLoaded && look.WeaponItemId != 0)
        {
            WeaponCatalog.Current.TryGetById(look.WeaponItemId, out weapon);
        }

        weaponType = weapon != null ? MotionKey(weapon.Type.Key) : "";
        SheetSource?[] sources = new SheetSource?[13];
        sources[Head] = head;
        // a man in no armour of his own wears the male legs
        ItemDefinition? cloth = equipped != null && equipped.SpriteId > 0 && equipped.SpriteId != DefaultArmorSprite ? equipped : null;
        sources[Leg] = SheetSource.Load("Player/Body", !female && cloth == null ? LegMale : LegFemale, LegAnim);
        SheetSource? headwear = null;
        // A hat replaces the hair layer outright, sought first among the hair sheets and then the
        // headwear sheets; NoHat and non-positive sprites keep the plain hair.
        if (hat != null && hat.SpriteId > 0 && hat.SpriteId != NoHat)
        {
            headwear = SheetSource.Load("Player/Hair", hat.SpriteId, hat.AnimId) ?? SheetSource.Load("Player/Headwear", hat.SpriteId, hat.AnimId);
        }

        // Plain hair: with the faction flag, 303 for women and sprite HairAnim for men, otherwise
        // 307 or 305; all use HairAnim's animations.
        int hairSprite = cat ? female ? 303 : HairAnim : female ? 307 : 305;
        sources[Hair] = headwear ?? SheetSource.Load("Player/Hair", hairSprite, HairAnim);
        // An equipped armour with a positive sprite is tried first; when it is absent or fails to
        // load, the default armour sheet is used.
        SheetSource? armor = equipped != null && equipped.SpriteId > 0 ? SheetSource.Load("Player/Armor", equipped.SpriteId, equipped.AnimId) : null;
        sources[Armor] = armor ?? SheetSource.Load("Player/Armor", DefaultArmorSprite, DefaultArmorAnim);
        if (weapon != null && weapon.SpriteId > 0)
        {
            sources[Weapon] = SheetSource.Load("Player/Weapon", weapon.SpriteId, weapon.AnimId);
        }

        // The trail's animation id falls back to its light id when none is given.
        if (weapon != null && weapon.LightId > 0)
        {
            sources[WeaponTrail] = SheetSource.Load("Player/WeaponTrail", weapon.LightId, weapon.LightAnimId > 0 ? weapon.LightAnimId : weapon.LightId);
        }

        // The glow is loaded only when the weapon sheet itself loaded, so there is no glow layer
        // without a weapon layer.
        if (sources[Weapon] != null && look.WeaponGlowSprite > 0)
        {
            sources[WeaponGlow] = SheetSource.Load("Player/WeaponGlow", look.WeaponGlowSprite, look.WeaponGlowAnim);
        }

        // equipped armor's wear glow
        if (look.ArmorGlowSprite > 0)
        {
            sources[ArmorGlow] = SheetSource.Load("Player/ArmorGlow", look.ArmorGlowSprite, look.ArmorGlowAnim);
        }

        // Every other slot, including Mount, stays null here; Bake and SetMount fill the mount in.
        sources[Dead] = SheetSource.Load("Player/Body", DeadSprite, DeadAnim);
        return sources;
    }

    /// <summary>
    /// Returns null when Resolve does; otherwise creates the root under parent with a SortingGroup,
    /// so the children's sortingOrder values rank only among themselves, and adds a child for each
    /// loaded layer.
    /// </summary>
    public static PlayerAvatar? Build(Transform parent, Vector3 bodyScale, AvatarLook look)
    {
        SheetSource?[]? sources = Resolve(look, out bool female, out string weaponType);
        if (sources == null)
        {
            return null;
        }

        GameObject root = new("Hình");
        root.transform.SetParent(parent, false);
        // The inverse of the parent's body scale, so the layers start at unit scale in the world;
        // Animate recomputes this each frame.
        root.transform.localScale = new Vector3(1f / bodyScale.x, 1f / bodyScale.y, 1f / bodyScale.z);
        root.AddComponent<UnityEngine.Rendering.SortingGroup>();
        PlayerAvatar avatar = new(root, female, weaponType, bodyScale);
        for (int layer = 0; layer < sources.Length; layer++)
        {
            avatar.Add(layer, sources[layer]);
        }

        return avatar;
    }

    /// <summary>the standing portrait's frames and how long each is shown.</summary>
    public static Texture2D[]? BakePortrait(AvatarLook look, out float[] seconds)
    {
        // The foot row and pixel density are discarded.
        return BakePortrait(look, out seconds, out _, out _);
    }

    /// <summary>BakePortrait, plus the feet's row from the top and the texture's pixels per point.</summary>
    public static Texture2D[]? BakePortrait(AvatarLook look, out float[] seconds, out int footFromTop, out float pixelsPerPoint)
    {
        // The Stand action at direction 1, which Dir4 maps from North, with no mount.
        return Bake(look, Stand, 1, 0, out seconds, out footFromTop, out pixelsPerPoint);
    }

    /// <summary>the riding portrait: a winged mount's flying stand, any other the ride stand.</summary>
    public static Texture2D[]? BakeRiding(AvatarLook look, ushort mount, out float[] seconds, out int footFromTop, out float pixelsPerPoint)
    {
        // Winged mounts fly rather than sit, so they use Stand at direction 1 with the wing
        // animations; other mounts use RideStand at direction 3, a side direction.
        return IsWings(mount)
            ? Bake(look, Stand, 1, mount, out seconds, out footFromTop, out pixelsPerPoint)
            : Bake(look, RideStand, 3, mount, out seconds, out footFromTop, out pixelsPerPoint);
    }

    /// <summary>whether a mount sprite carries wings.</summary>
    private static bool IsWings(ushort mount) => mount != 0 && GoodsCatalog.IsLoaded && GoodsCatalog.Current.IsMountWings(mount);

    /// <summary>the winged-mount legs matching the ground legs' sex; null without ground legs.</summary>
    private static SheetSource? FlyLegsFor(SheetSource? groundLegs)
    {
        if (groundLegs == null)
        {
            return null;
        }

        // The sex is read back from the sheet key: only the male ground legs map to FlyLegMale,
        // and any other leg sheet gets FlyLegFemale. Both use FlyLegMale's animations.
        bool male = groundLegs.Key == $"Player/Body/{LegMale}/{LegAnim}";
        return SheetSource.Load("Player/Body", male ? FlyLegMale : FlyLegFemale, FlyLegMale);
    }

    /// <summary>
    /// Composites one animation of the look into textures centred on the feet. The frame count and
    /// per-frame delays come from the head layer, and each frame stacks every layer's baked frame
    /// in draw order. All frames share one canvas so the sequence stays aligned. Returns null when
    /// the body or the requested mount sheet is missing, or when no layer yields more than a 1x1
    /// image.
    /// </summary>
    private static Texture2D[]? Bake(AvatarLook look, int action, int dir, ushort mount, out float[] seconds, out int footFromTop, out float pixelsPerPoint)
    {
        // Out values are set first so the early null returns leave them defined.
        seconds = null!;
        footFromTop = 0;
        pixelsPerPoint = 1;
        SheetSource?[]? sources = Resolve(look, out bool female, out string weaponType);
        if (sources == null)
        {
            return null;
        }

        bool bentKnees = false;
        // A requested mount that fails to load fails the whole bake rather than drawing the rider
        // on nothing.
        if (mount != 0)
        {
            sources[Mount] = SheetSource.Load("Mount", mount, mount);
            if (sources[Mount] == null)
            {
                return null;
            }

            // Winged mounts swap in fly legs; bentKnees then marks the ground legs as replaced so
            // AnimationOf uses the wing animations for the leg layer.
            SheetSource? flyLegs = IsWings(mount) ? FlyLegsFor(sources[Leg]) : null;
            if (flyLegs != null)
            {
                sources[Leg] = flyLegs;
                bentKnees = true;
            }
        }

        // Every layer is rendered at the densest source's output, never below 1, so mixed sheets
        // line up; the same value is reported as pixels per point.
        double output = 1d;
        foreach (SheetSource? source in sources)
        {
            if (source != null)
            {
                output = Math.Max(output, source.Output);
            }
        }

        pixelsPerPoint = (float)output;

        // A rootless instance serves only OrderFor and AnimationOf, which read _wings,
        // _groundLegs, _female and the weapon type; the leg player only marks the swap, and its
        // state is unused.
        var avatar = new PlayerAvatar(null!, female, weaponType, Vector3.one)
            { _wings = IsWings(mount), _groundLegs = bentKnees ? new SheetPlayer(sources[Leg]!) : null };
        // Maps the direction onto one of five rows: 0 front, 1 back for men, 2 back for women, 3
        // and 4 the sides; a woman at direction 1 gets row 2.
        int row = dir + (dir <= 1 && !(dir == 1 && female) ? 0 : 1);
        sbyte[] order = avatar.OrderFor(action * 5 + row, dir);

        SpriteSheet body = sources[Head]!.Sheet;
        int head = avatar.AnimationOf(Head, action, dir, row);
        // The head animation index is clamped into the sheet and its frame count floored at 1.
        int animation = Mathf.Max(1, body.Animations[Mathf.Clamp(head, 0, body.Animations.Count - 1)].FrameCount);

        // every frame's layers, and the union of their extents around the feet
        List<List<(SpriteSheet.Baked, int)>> frames = new();
        int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
        seconds = new float[animation];
        for (int f = 0; f < animation; f++)
        {
            List<(SpriteSheet.Baked, int)> layers = new();
            int used = 0;
            for (int i = 0; i < order.Length; i++)
            {
                int slot = order[i];
                // Negative entries, slots beyond the thirteen layers and missing sheets are
                // skipped; the bitmask keeps only a slot's first appearance in the order.
                if (slot < 0 || slot >= sources.Length || sources[slot] == null)
                {
                    continue;
                }

                int mask = 1 << slot;
                if ((used & mask) != 0)
                {
                    continue;
                }

                used |= mask;
                int key = avatar.AnimationOf(slot, action, dir, row);
                SheetSource source = sources[slot]!;
                SpriteSheet sheet = source.Sheet;
                // An animation outside the layer's sheet, including AnimationOf's -1, draws
                // nothing.
                if (key < 0 || key >= sheet.Animations.Count)
                {
                    continue;
                }

                // Frame f of the animation is baked at the common density; positions below are in
                // those pixels, relative to the feet at the origin.
                SpriteSheet.Baked baked = sheet.Bake(sheet.FrameOf(key, f), source.Image, source.Scale, output);
                // Images no larger than one pixel each way count as empty and neither draw nor
                // widen the extents.
                if (baked.Image.Width > 1 || baked.Image.Height > 1)
                {
                    // NudgeX is in sprite pixels at density 1, so it is scaled by the output
                    // density; NudgeY and LayerScale are not applied to baked frames.
                    int nudge = Mathf.RoundToInt(NudgeX(slot, female, action, dir, source) * (float)output);
                    layers.Add((baked, nudge));
                    // Each layer reaches OriginX pixels left of the feet and OriginY rows above
                    // them, rows counting down from the top.
                    minX = Mathf.Min(minX, nudge - baked.OriginX);
                    minY = Mathf.Min(minY, -baked.OriginY);
                    maxX = Mathf.Max(maxX, nudge + baked.Image.Width - baked.OriginX);
                    maxY = Mathf.Max(maxY, baked.Image.Height - baked.OriginY);
                }
            }

            frames.Add(layers);
            int delay = body.Frames[body.FrameOf(Mathf.Clamp(head, 0, body.Animations.Count - 1), f)].Delay;
            // Each frame lasts (delay + 1) * 0.06 seconds, at least 0.06; a delay of 2 gives 0.18
            // seconds.
            seconds[f] = Mathf.Max(1, delay + 1) * 0.06f;
        }

        // Still at MaxValue means no frame drew anything.
        if (minX == int.MaxValue)
        {
            return null;
        }

        // centred on the feet, with a two-point margin all round
        int half = Mathf.Max(-minX, maxX);
        minX = -half;
        maxX = half;
        // Two points at the output density: 4 pixels when pixelsPerPoint is 2.
        int margin = Mathf.RoundToInt(2f * pixelsPerPoint);
        // minY is minus the largest OriginY, so the foot row is the margin plus the tallest reach
        // above the feet.
        footFromTop = margin - minY;
        Texture2D[] textures = new Texture2D[animation];
        for (int f = 0; f < animation; f++)
        {
            Pixels frame = new(maxX - minX + margin * 2, maxY - minY + margin * 2);
            foreach ((SpriteSheet.Baked item, int nudge) in frames[f])
            {
                // Each layer is placed so its origin lands on the shared foot point, shifted by
                // its nudge.
                frame.Blit(item.Image, 0, 0, item.Image.Width, item.Image.Height, 0, margin - minX + nudge - item.OriginX, margin - minY - item.OriginY);
            }

            textures[f] = ArtLibrary.ToTexture(frame, output > 1d);
        }

        return textures;
    }

    /// <summary>
    /// A missing sheet gets no child, which leaves that slot's renderer and player null; every draw
    /// loop relies on that null to skip the layer.
    /// </summary>
    private void Add(int layer, SheetSource? source)
    {
        if (source == null)
        {
            return;
        }

        GameObject child = new($"Lớp {layer}");
        child.transform.SetParent(_root.transform, false);
        _renderers[layer] = child.AddComponent<SpriteRenderer>();
        _players[layer] = new SheetPlayer(source);
    }

    /// <summary>the scale on a layer's sprite in the side directions: the head larger, the default hair
    /// smaller while standing or walking; unit otherwise.</summary>
    private static float LayerScale(int layer, int action, int dir, SheetSource? source)
    {
        // Only directions 2 and 3, the sides, are ever scaled.
        if (dir is not (2 or 3))
        {
            return 1f;
        }

        if (layer == Head)
        {
            return SideFaceScale;
        }

        // Only the default hair sheet, HairAnim as both sprite and animation, is shrunk; other
        // hair sheets keep unit scale.
        if (layer == Hair && action is Stand or Walk or RideStand or RideWalk && source != null && SheetSource.Is(source, "Player/Hair", HairAnim, HairAnim))
        {
            return action is Stand or RideStand ? SideHair301StandScale : SideHair301WalkScale;
        }

        return 1f;
    }

    /// <summary>the sprite-pixel nudge for a layer in a few sheets' frames.</summary>
    private static float NudgeX(int layer, bool female, int action, int dir, SheetSource? source)
    {
        // Male ground legs are shifted in every direction: +2 walking at direction 3, -0.5 at
        // direction 0, and -1 otherwise.
        if (layer == Leg && !female && source != null && SheetSource.Is(source, "Player/Body", LegMale, LegAnim))
        {
            if (action == Walk && dir == 3)
            {
                return 2f;
            }

            return dir == 0 ? -.5f : -1f;
        }

        if (layer == Armor && dir == 0 && source != null && SheetSource.Is(source, "Player/Armor", DefaultArmorSprite, DefaultArmorAnim))
        {
            return .5f;
        }

        // An armour sheet matched by its sprite and animation numbers gets the same half-pixel
        // shift facing direction 1.
        if (layer == Armor && dir == 1 && source != null && SheetSource.Is(source, "Player/Armor", 2001, 1001))
        {
            return .5f;
        }

        // Listed staves move four pixels outward: -4 at direction 2 and +4 at direction 3.
        if (layer == Weapon && action == Stand && dir is 2 or 3 && source != null && SideStandStaffOut.Contains(source.Key))
        {
            return dir == 2 ? -4f : 4f;
        }

        return 0f;
    }

    /// <summary>
    /// The vertical counterpart of NudgeX in sprite pixels, positive upward once Animate divides by
    /// 16; only Animate uses it.
    /// </summary>
    private static float NudgeY(int layer, bool female, int action, int dir, SheetSource? source)
    {
        if (layer == Leg && !female && action == Walk && dir == 3 && source != null && SheetSource.Is(source, "Player/Body", LegMale, LegAnim))
        {
            return -1f;
        }

        if (layer == Weapon && action == Stand && dir is 2 or 3 && source != null && SideStandStaffLow.Contains(source.Key))
        {
            return 2f;
        }

        return 0f;
    }

    /// <summary>
    /// Does nothing for a rootless avatar or an unchanged sprite. It first tears down all the
    /// previous mount added (its layer, the shadow, the fly legs) and resets the lift, so a sprite
    /// of 0, or one whose sheet fails to load, leaves the avatar unmounted. A winged mount then
    /// swaps the leg player for fly legs, keeping the ground legs to restore, and adds a shadow.
    /// </summary>
    public void SetMount(ushort sprite)
    {
        if (_root == null || sprite == _mount)
        {
            return;
        }

        if (_renderers[Mount] != null)
        {
            Object.Destroy(_renderers[Mount].gameObject);
            // Object.Destroy acts only at the end of the frame, so the slot is cleared at once for
            // the draw loops' null checks.
            _renderers[Mount] = null!;
            _players[Mount] = null!;
        }

        if (_shadow != null)
        {
            Object.Destroy(_shadow);
            _shadow = null;
        }

        if (_groundLegs != null)
        {
            // Restoring first means FlyLegsFor below always reads the ground legs' key.
            _players[Leg] = _groundLegs;
            _groundLegs = null;
        }

        _liftPoints = 0f;
        _mount = 0;
        _wings = false;
        if (sprite == 0)
        {
            return;
        }

        SheetSource? source = SheetSource.Load("Mount", sprite, sprite);
        if (source == null)
        {
            return;
        }

        Add(Mount, source);
        _mount = sprite;
        _wings = IsWings(sprite);
        // The leg renderer stays; only its player is replaced.
        if (_wings && _players[Leg] != null && FlyLegsFor(_players[Leg].Source) is { } flyLegs)
        {
            _groundLegs = _players[Leg];
            _players[Leg] = new SheetPlayer(flyLegs);
        }

        // a winged mount casts a dark oval shadow on the ground beneath it
        if (_wings && _root.transform.parent != null)
        {
            _shadow = new GameObject("WingShadow");
            // Parented to the avatar's parent rather than the root, so it escapes the root's
            // billboard rotation and lift; Animate moves and sizes it.
            _shadow.transform.SetParent(_root.transform.parent, false);
            // A 90-degree turn about X lays the sprite flat on the ground plane.
            _shadow.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            SpriteRenderer renderer = _shadow.AddComponent<SpriteRenderer>();
            renderer.sprite = ShadowSprite;
            renderer.sortingOrder = -1;
        }
    }

    /// <summary>the avatar's standing height, for hanging damage numbers above the head, with the
    /// mount's hover added.</summary>
    public float Height
    {
        get
        {
            // Takes the highest top edge of any visible layer's sprite in its own units, ignoring
            // layer offsets and scales, adds the hover at 16 points per unit, then applies the
            // height and world scales: a span of 3 with a 10-point hover gives (3 + 0.625) * 0.81,
            // about 2.94.
            float span = 0f;
            for (int layer = 0; layer < _renderers.Length; layer++)
            {
                if (_renderers[layer] != null && _renderers[layer].enabled && _renderers[layer].sprite != null)
                {
                    span = Mathf.Max(span, _renderers[layer].sprite.bounds.max.y);
                }
            }

            float pixelsPerPoint = 16f;
            return (span + _liftPoints / pixelsPerPoint) * HeightScale * WorldScale;
        }
    }

    /// <summary>the body's screen rectangle: the union of the drawn body layers' projected bounds.</summary>
    public bool TryScreenRect(Camera camera, out Rect rect)
    {
        // Only the body layers count, so weapons, glows and the mount do not widen the rectangle;
        // false when none is visible or each visible one has a corner behind the camera.
        rect = default;
        bool found = false;
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        foreach (int layer in BodyLayers)
        {
            SpriteRenderer renderer = _renderers[layer];
            if (renderer == null || !renderer.enabled || renderer.sprite == null)
            {
                continue;
            }

            if (ScreenRectOf(camera, renderer.bounds, out Rect bounds))
            {
                minX = Mathf.Min(minX, bounds.xMin);
                minY = Mathf.Min(minY, bounds.yMin);
                maxX = Mathf.Max(maxX, bounds.xMax);
                maxY = Mathf.Max(maxY, bounds.yMax);
                found = true;
            }
        }

        if (found)
        {
            rect = Rect.MinMaxRect(minX, minY, maxX, maxY);
        }

        return found;
    }

    /// <summary>a world bounds's screen rectangle over its eight corners; false when a corner is
    /// behind the camera.</summary>
    public static bool ScreenRectOf(Camera camera, Bounds bounds, out Rect rect)
    {
        // Bits 0, 1 and 2 of the corner index pick the maximum x, y and z; any corner with
        // negative depth from WorldCamera.ToScreen aborts with false.
        rect = default;
        if (camera == null)
        {
            return false;
        }

        Vector3 lower = bounds.min;
        Vector3 upper = bounds.max;
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        for (int corner = 0; corner < 8; corner++)
        {
            Vector3 world = new Vector3((corner & 1) == 0 ? lower.x : upper.x, (corner & 2) == 0 ? lower.y : upper.y, (corner & 4) == 0 ? lower.z : upper.z);
            Vector3 screen = WorldCamera.ToScreen(camera, world);
            if (screen.z < 0f)
            {
                return false;
            }

            minX = Mathf.Min(minX, screen.x);
            minY = Mathf.Min(minY, screen.y);
            maxX = Mathf.Max(maxX, screen.x);
            maxY = Mathf.Max(maxY, screen.y);
        }

        rect = Rect.MinMaxRect(minX, minY, maxX, maxY);
        return true;
    }

    public void Destroy()
    {
        // The shadow lives beside the root rather than under it, so it is destroyed separately.
        // Unparenting the root first takes it out of its parent's hierarchy at once, since
        // Object.Destroy acts only at the end of the frame.
        if (_shadow != null)
        {
            Object.Destroy(_shadow);
        }

        if (_root != null)
        {
            _root.transform.SetParent(null, false);
            Object.Destroy(_root);
        }
    }

    /// <summary>the wings' own animations: walk by direction, stand with its side directions two on.
    /// -1 marks a combination not in the sheet.</summary>
    private static int WingAnimation(int action, int dir) => action switch
    {
        Walk => dir,
        Stand when dir >= 2 => dir + 2,
        Stand => dir,
        _ => -1,
    };

    /// <summary>the eight facings onto the sheets' four directions: front, back and the two sides.</summary>
    private static int Dir4(Direction8 facing) => facing switch
    {
        Direction8.South => 0,
        Direction8.North => 1,
        Direction8.Southwest or Direction8.West or Direction8.Northwest => 2,
        _ => 3,
    };

    /// <summary>
    /// A dead character always shows Die, whatever its state. Winged riders use the ground actions
    /// and other mounts the ride actions; attacks and skills ignore the mount, and a skill with the
    /// Truong type casts.
    /// </summary>
    private int ActionFor(CharacterState state, bool alive)
    {
        if (!alive)
        {
            return Die;
        }

        switch (state)
        {
            case CharacterState.Run:
                return _mount == 0 || _wings ? Walk : RideWalk;
            case CharacterState.Attack:
                return AttackAction;
            case CharacterState.Skill:
                return _weaponType == "Truong" ? Cast : AttackAction;
            default:
                return _mount == 0 || _wings ? Stand : RideStand;
        }
    }

    /// <summary>the weapon's strike motion.</summary>
    private int AttackAction => _weaponType switch
    {
        "DaoGam" => Stab,
        "Cung" => Shoot,
        _ => Slash,
    };

    /// <summary>the last action the weapon sheet has animations for.</summary>
    private int WeaponLastAction => _weaponType switch
    {
        "DaoGam" => 7,
        "Cung" => 8,
        "Quat" or "Thuong" => 6,
        _ => 9,
    };

    /// <summary>loads every layer's stand and walk animations in all four directions ahead of their
    /// first draw.</summary>
    public void WarmUp()
    {
        for (int layer = 0; layer < _players.Length; layer++)
        {
            SheetPlayer? player = _players[layer];
            if (player == null)
            {
                continue;
            }

            // Only actions 0 and 1, Stand and Walk, are warmed, using the same row rule as
            // Animate; a layer with no animation for a pair is skipped.
            for (int action = 0; action <= Walk; action++)
            {
                for (int dir = 0; dir < 4; dir++)
                {
                    int row = dir + (dir <= 1 && !(dir == 1 && _female) ? 0 : 1);
                    int index = AnimationOf(layer, action, dir, row);
                    if (index >= 0)
                    {
                        player.Source.WarmUp(index);
                    }
                }
            }
        }
    }

    /// <summary>draws one frame: each layer's sprite, offset, scale and draw order for the state and
    /// facing, then the parent's billboard rotation, scale and lift off the ground.</summary>
    public void Animate(CharacterState state, bool alive, Direction8 facing, Quaternion billboard, float deltaTime)
    {
        int action = ActionFor(state, alive);
        int dir = Dir4(facing);
        // Flying mounts have no walk facing front or back, so those facings hover with the stand
        // animations; sideways walking keeps Walk.
        if (_wings && action == Walk && dir < 2)
        {
            action = Stand;
        }

        int row = dir + (dir <= 1 && !(dir == 1 && _female) ? 0 : 1);
        // Clamped so any action maps onto an existing row; Die's rows hold only the Dead layer.
        int orderRow = Mathf.Clamp(action * 5 + row, 0, Layers.Length - 1);
        // Everything starts hidden so layers that draw nothing this frame, such as the weapon on a
        // winged mount, stay off.
        for (int layer = 0; layer < _renderers.Length; layer++)
        {
            if (_renderers[layer] != null)
            {
                _renderers[layer].enabled = false;
            }
        }

        sbyte[] order = OrderFor(orderRow, dir);
        int used = 0;
        // The index i becomes the sorting order, so later entries draw on top within the root's
        // SortingGroup; the mask keeps a layer's first entry, which is how FanBehind and the wing
        // rows override later duplicates.
        for (int i = 0; i < order.Length; i++)
        {
            int layer = order[i];
            if (layer < 0 || layer >= _renderers.Length || _renderers[layer] == null)
            {
                continue;
            }

            int mask = 1 << layer;
            if ((used & mask) != 0)
            {
                continue;
            }

            int animation = AnimationOf(layer, action, dir, row);
            if (animation < 0)
            {
                continue;
            }

            used |= mask;
            SpriteRenderer renderer = _renderers[layer];
            SheetSource source = _players[layer].Source;
            // flying sideways holds the rider still; only the mount moves
            renderer.sprite = _wings && action == Walk && layer != Mount
                ? source.Frame(source.Sheet.FrameOf(Mathf.Clamp(animation, 0, source.Sheet.Animations.Count - 1), 0))
                : _players[layer].Tick(animation, deltaTime);
            // Nudges are in sprite pixels, 16 to a local unit.
            Vector3 nudge = new(NudgeX(layer, _female, action, dir, source) / 16f, NudgeY(layer, _female, action, dir, source) / 16f, 0f);
            float scale = LayerScale(layer, action, dir, source);
            if (scale != 1f && renderer.sprite != null)
            {
                // scaled about the sprite's bottom centre
                Bounds bounds = renderer.sprite.bounds;
                Vector3 foot = new(bounds.center.x, bounds.min.y, 0f);
                renderer.transform.localScale = new Vector3(scale, scale, 1f);
                // Moving by foot * (1 - scale) keeps that point fixed: a foot at (0.2, 0) scaled
                // by 1.1 shifts the layer by (-0.02, 0).
                renderer.transform.localPosition = nudge + foot * (1f - scale);
            }
            else
            {
                renderer.transform.localScale = Vector3.one;
                renderer.transform.localPosition = nudge;
            }

            // This must follow Tick, since FanSpinCentre reads the player's current frame.
            if (FanSpinCentre(layer, action, out Vector2 hub))
            {
                // The hub is scaled like the layer, and adding pivot - spin * pivot turns the
                // layer about it without moving it. At 900 degrees a second the fan makes two and
                // a half turns a second, reversed facing direction 3.
                Vector3 pivot = Vector3.Scale(renderer.transform.localScale, new Vector3(hub.x, hub.y, 0f));
                float angle = Mathf.Repeat(Time.time * FanSpinDegreesPerSecond, 360f);
                Quaternion spin = Quaternion.Euler(0f, 0f, dir == 3 ? -angle : angle);
                renderer.transform.localRotation = spin;
                renderer.transform.localPosition += pivot - spin * pivot;
            }
            else
            {
                renderer.transform.localRotation = Quaternion.identity;
            }

            renderer.sortingOrder = i;
            renderer.enabled = renderer.sprite != null;
        }

        _root.transform.rotation = billboard;
        // The root's scale comes from GroundLift.UndoBodyScale, shrunk by WorldScale overall and
        // by HeightScale in height; pointScale takes the same two factors so offsets in points
        // match the drawn size.
        Vector3 rootScale = GroundLift.UndoBodyScale(_bodyScale, billboard, out float pointScale) * WorldScale;
        rootScale.y *= HeightScale;
        _root.transform.localScale = rootScale;
        pointScale *= WorldScale * HeightScale;
        // Starts at zero, so only layers reaching below the origin lower it; the result, scaled by
        // pointScale, goes to GroundLift.Offset.
        float lowest = 0f;
        for (int layer = 0; layer < _renderers.Length; layer++)
        {
            if (_renderers[layer] != null && _renderers[layer].enabled)
            {
                lowest = Mathf.Min(lowest, GroundLift.Lowest(_renderers[layer]));
            }
        }

        float flap = 0f;
        _liftPoints = 0f;
        if (_wings)
        {
            // The mount player's phase drives a cosine bob: flap runs from -1 to 1, so the hover
            // swings between 8 and 12 points.
            flap = Mathf.Cos((_players[Mount] != null ? _players[Mount].Phase : 0f) * 2f * Mathf.PI);
            _liftPoints = HoverPoints + BobPoints * flap;
        }

        if (_root.transform.parent != null)
        {
            Vector3 ground = _root.transform.parent.position;
            // The root sits at the parent's position plus the ground offset, plus the hover along
            // the billboard's up axis at 16 points per unit.
            _root.transform.position = ground + GroundLift.Offset(billboard, lowest * pointScale) + billboard * Vector3.up * (_liftPoints / 16f * pointScale);
            if (_shadow != null)
            {
                // The shadow shrinks as the mount rises: 0.828 at the top of the bob, 0.972 at the
                // bottom.
                float size = WorldScale * (1f - 0.08f * flap);
                _shadow.transform.position = ground + new Vector3(0f, ShadowHeight, 0f);
                // Dividing by the body scale's x and z cancels the parent's scale on the flat
                // shadow's two ground axes.
                _shadow.transform.localScale = new Vector3(size / _bodyScale.x, size / _bodyScale.z, 1f);
            }
        }
    }

    /// <summary>a layer's animation for the action and direction; -1 when it draws nothing.</summary>
    private int AnimationOf(int layer, int action, int dir, int row)
    {
        bool riding = action == RideStand || action == RideWalk;
        // A winged mount hides the weapon, its glow and its trail in every action.
        if (_wings && layer is Weapon or WeaponGlow or WeaponTrail)
        {
            return -1;
        }

        switch (layer)
        {
            case Mount:
                if (_wings)
                {
                    return WingAnimation(action, dir);
                }

                // Ground mounts show only while riding, four animations per ride action: RideWalk
                // at direction 2 is (6 - 5) * 4 + 2 = 6.
                return riding ? (action - RideStand) * 4 + dir : -1;
            case Armor:
                // Armour keeps five rows per action like Layers, so its back view differs by sex.
                return action * 5 + row;
            case Head:
                // Head and legs skip one action slot: actions above 4 move down one, so Stab at
                // direction 2 is 6 * 4 + 2 = 26.
                return (action > 4 ? action - 1 : action) * 4 + dir;
            case Leg:
                if (_groundLegs != null)
                {
                    // Fly legs follow the wing animations, so they draw nothing outside Stand and
                    // Walk.
                    return WingAnimation(action, dir);
                }

                // Legs have five animations per action with a gap before the sides: Walk at
                // direction 3 gives 1 * 5 + 3 + 1 = 9.
                return (action > 4 ? action - 1 : action) * 5 + dir + (dir > 1 ? 1 : 0);
            case Weapon:
                // Actions past the weapon type's last animated action hide the weapon; a Cung
                // weapon shows nothing while casting.
                return action <= WeaponLastAction ? action * 4 + dir : -1;
            case WeaponGlow:
                return WeaponGlowAnimation(action, dir);
            case WeaponTrail:
                return WeaponTrailAnimation(action, dir);
            case ArmorGlow:
            case Dead:
                // These sheets play their first animation whatever the action and direction.
                return 0;
            default:
                // Hair, headwear and any other slot: four animations per action.
                return action * 4 + dir;
        }
    }

    private int WeaponGlowAnimation(int action, int dir)
    {
        // A weapon type outside GlowTypeOrder has no glow.
        int type = Array.IndexOf(GlowTypeOrder, _weaponType);
        if (type < 0)
        {
            return -1;
        }

        // Each type owns sixteen animations: Cung, at index 3, walking at direction 2 gives 48 + 4
        // + 2 = 54. Other actions stay at the type's first animation, except for Thuong, which
        // then shows none.
        int index = type * 16;
        if (action == Stand)
        {
            index += dir;
        }
        else if (action == Walk)
        {
            index += 4 + dir;
        }
        else if (action == RideStand)
        {
            index += 8 + dir;
        }
        else if (action == RideWalk)
        {
            index += 12 + dir;
        }
        else if (_weaponType == "Thuong")
        {
            return -1;
        }

        SheetPlayer? glow = _players[WeaponGlow];
        // Indices past the loaded glow sheet's end draw nothing.
        if (glow != null && index >= glow.Source.AnimationCount)
        {
            return -1;
        }

        return index;
    }

    private int WeaponTrailAnimation(int action, int dir)
    {
        // DaoGam and Cung trail only during their own strike, one animation per direction.
        if (_weaponType == "DaoGam")
        {
            return action == Stab ? dir : -1;
        }

        if (_weaponType == "Cung")
        {
            return action == Shoot ? dir : -1;
        }

        // Other types trail during Slash and action 4, four animations each: action 4 at direction
        // 1 gives 5.
        if (action != Slash && action != 4)
        {
            return -1;
        }

        return (action - Slash) * 4 + dir;
    }

    /// <summary>the fan's spin hub, in the layer's local units, while it strikes.</summary>
    private bool FanSpinCentre(int layer, int action, out Vector2 hub)
    {
        hub = Vector2.zero;
        // Only the Quat type spins, and only during Slash or action 4.
        if (layer != Weapon || _weaponType != "Quat" || action != Slash && action != 4)
        {
            return false;
        }

        SheetPlayer player = _players[layer];
        int frame = player.CurrentFrame;
        SpriteSheet sheet = player.Source.Sheet;
        if (frame < 0 || frame >= sheet.Frames.Count)
        {
            return false;
        }

        // Searches the current frame's module pool for the first image module cut from
        // FanOpenClip; without one there is no spin.
        foreach (SpriteSheet.Module module in sheet.Pools[sheet.Frames[frame].Pool])
        {
            if (!module.IsImage || module.Clip != FanOpenClip)
            {
                continue;
            }

            // bit 1 flips the clip across, bit 2 up and down
            int flip = (module.Flag & 7) >> 1;
            SpriteSheet.Clip clip = sheet.Clips[module.Clip];
            // A flipped clip mirrors the hub within the clip's width or height.
            float x = flip == 1 || flip == 3 ? clip.Width - FanHubX : FanHubX;
            float y = flip == 2 || flip == 3 ? clip.Height - FanHubY : FanHubY;
            // Sheet pixels run downward, so dividing by 16 and negating y gives local units: an
            // unflipped module at (10, -30) puts the hub at (2.15625, 0.35).
            hub = new Vector2((module.X + x) / 16f, -(module.Y + y) / 16f);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Starts from the wing-adjusted row and moves the weapon for two weapon types. For Thuong only
    /// Stand and Walk change: direction 1 puts the weapon behind, direction 0 in front, and the
    /// sides keep the table. For Quat every action changes: behind at direction 0 and when walking
    /// at direction 1, in front otherwise. Other types use the row unchanged.
    /// </summary>
    private sbyte[] OrderFor(int row, int dir)
    {
        sbyte[] order = WingOrder(row, dir);
        if (_weaponType == "Thuong")
        {
            int action = row / 5;
            if (action != Stand && action != Walk)
            {
                return order;
            }

            if (dir == 1)
            {
                return FanBehind(order);
            }

            return dir == 0 ? FanFront(order) : order;
        }

        if (_weaponType != "Quat")
        {
            return order;
        }

        int fanAction = row / 5;
        return dir == 0 || dir == 1 && fanAction == Walk ? FanBehind(order) : FanFront(order);
    }

    /// <summary>the order with the weapon and its glow drawn last, in front of everything.</summary>
    private static sbyte[] FanFront(sbyte[] order)
    {
        // Results are cached per input row, so repeated frames reuse one array.
        if (FanFrontRows.TryGetValue(order, out sbyte[]? front))
        {
            return front;
        }

        // The weapon and glow entries are removed and appended last, keeping the other layers in
        // sequence.
        List<sbyte> rows = new(order.Length);
        foreach (sbyte layer in order)
        {
            if (layer != Weapon && layer != WeaponGlow)
            {
                rows.Add(layer);
            }
        }

        rows.Add(Weapon);
        rows.Add(WeaponGlow);
        front = rows.ToArray();
        FanFrontRows[order] = front;
        return front;
    }

    /// <summary>the order with the weapon and its glow drawn right after the leading back layers.</summary>
    private static sbyte[] FanBehind(sbyte[] order)
    {
        // Cached per input row like FanFront.
        if (FanBehindRows.TryGetValue(order, out sbyte[]? behind))
        {
            return behind;
        }

        // Skips the leading run of slots 14, 11 and Mount, then inserts Weapon and WeaponGlow
        // there; the original later entries remain, but the first-wins mask ignores them. In row 0
        // the run is 14, 11, so they land at index 2.
        int start = 0;
        while (start < order.Length && order[start] is 14 or 11 or Mount)
        {
            start++;
        }

        behind = new sbyte[order.Length + 2];
        Array.Copy(order, 0, behind, 0, start);
        behind[start] = Weapon;
        behind[start + 1] = WeaponGlow;
        Array.Copy(order, start, behind, start + 2, order.Length - start);
        FanBehindRows[order] = behind;
        return behind;
    }

    /// <summary>a winged mount draws behind everything except when facing front.</summary>
    private sbyte[] WingOrder(int row, int dir)
    {
        // Without wings, or facing front, the table row is used as it stands.
        if (!_wings || dir == 0)
        {
            return Layers[row];
        }

        // Built once on first use; with Mount first, its later entries in a row are ignored by the
        // first-wins mask, so the wings draw behind the rest.
        if (_wingsBehind == null)
        {
            _wingsBehind = new sbyte[Layers.Length][];
            for (int i = 0; i < Layers.Length; i++)
            {
                sbyte[] behind = new sbyte[Layers[i].Length + 1];
                behind[0] = Mount;
                Array.Copy(Layers[i], 0, behind, 1, Layers[i].Length);
                _wingsBehind[i] = behind;
            }
        }

        return _wingsBehind[row];
    }

    /// <summary>a soft dark oval, shared by every winged mount's shadow.</summary>
    private static Sprite ShadowSprite
    {
        get
        {
            // Built on first use and reused afterwards.
            if (_shadowSprite != null)
            {
                return _shadowSprite;
            }

            Texture2D texture = new(64, 32, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            Color32[] pixels = new Color32[64 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // u and v map pixel centres onto -1 to 1 across the 64 by 32 texture, so the
                    // ellipse fills it; alpha falls as (1 - d)^1.5 from about 0.45 at the centre
                    // to zero at the rim.
                    float u = (x + .5f) / 64f * 2f - 1f;
                    float v = (y + .5f) / 32f * 2f - 1f;
                    float distance = u * u + v * v;
                    float alpha = distance >= 1f ? 0f : Mathf.Pow(1f - distance, 1.5f) * .45f;
                    pixels[y * 64 + x] = new Color32(0, 0, 0, (byte)(alpha * 255f));
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply();
            // At 32 pixels per unit the sprite is 2 by 1 units, pivoted at its centre.
            _shadowSprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 32f), new Vector2(.5f, .5f), 32f);
            return _shadowSprite;
        }
    }
}
