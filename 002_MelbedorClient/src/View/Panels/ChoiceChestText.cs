using System.Collections.Generic;
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;
using UnityEngine;

namespace Melbedor.Client.View.Panels;

/// <summary>The chest's own wording — split out of the window so the row text (singular and
/// multi-item) is checkable without an IMGUI frame.</summary>
public static class ChoiceChestText
{
    /// <summary>One row's label. A row can hold several items, so a row without its own name
    /// shows its first item and how many more come with it.</summary>
    public static string Label(GoodsChoice choice, System.Func<string, string> nameOf)
    {
        // A null or empty row labels as "", never as a bare " (+-1 món)".
        if (choice == null || choice.Items == null || choice.Items.Count == 0) return "";
        if (!string.IsNullOrEmpty(choice.Name)) return choice.Name;
        string first = Line(choice.Items[0], nameOf);
        // Example: three items, the first "Kiếm ×2", with no row name, gives "Kiếm ×2 (+2 món)".
        return choice.Items.Count == 1
            ? first
            : first + " (+" + (choice.Items.Count - 1) + Loc.T(" món)");
    }

    /// <summary>Each row, one per item it grants — the panel draws one line each.</summary>
    public static List<string> Lines(GoodsChoice choice, System.Func<string, string> nameOf)
    {
        var result = new List<string>();
        if (choice == null || choice.Items == null) return result;
        for (int i = 0; i < choice.Items.Count; i++)
            result.Add(Line(choice.Items[i], nameOf));
        return result;
    }

    /// <summary>All the chest's row labels in one line, separated by " / ", with no prefix.</summary>
    public static string Summary(GoodsDefinition chest, System.Func<string, string> nameOf)
    {
        if (chest == null || chest.Use == null || chest.Use.Kind != GoodsUseKind.ChoiceChest)
            return "";
        var parts = new List<string>();
        for (int i = 0; i < chest.Use.Choices.Count; i++)
            parts.Add(Label(chest.Use.Choices[i], nameOf));
        return string.Join(" / ", parts);
    }

    /// <summary>The catalog's display name for a token key, falling back to the key.</summary>
    public static string CatalogName(string key)
    {
        // The catalogs are tried goods, then weapon, then item, so a key in two catalogs takes the
        // first name. With none loaded, the raw key shows.
        if (GoodsCatalog.IsLoaded && GoodsCatalog.Current.TryGet(key, out var goods))
            return goods.DisplayName;
        if (WeaponCatalog.IsLoaded && WeaponCatalog.Current.TryGet(key, out var weapon))
            return weapon.DisplayName;
        if (ItemCatalog.IsLoaded && ItemCatalog.Current.TryGet(key, out var item))
            return item.DisplayName;
        return key;
    }

    /// <summary>Resolves a choice key to a card-able slot of one piece; equipment comes with its
    /// catalog durability.</summary>
    public static bool TryView(string key, out SlotView slot)
    {
        // The card always shows a single piece, even when the row grants several.
        slot = new SlotView { Quantity = 1 };
        if (GoodsCatalog.IsLoaded && GoodsCatalog.Current.TryGet(key, out var goods))
        {
            slot.Kind = ItemKind.Goods; slot.Id = goods.Id;
            return true;
        }
        if (WeaponCatalog.IsLoaded && WeaponCatalog.Current.TryGet(key, out var weapon))
        {
            slot.Kind = ItemKind.Weapon; slot.Id = weapon.Id;
            // The durability is clamped into ushort range before the cast, so a negative value
            // shows as 0 rather than wrapping.
            slot.Durability = (ushort)System.Math.Max(0, System.Math.Min(65535, weapon.Durability));
            return true;
        }
        if (ItemCatalog.IsLoaded && ItemCatalog.Current.TryGet(key, out var item))
        {
            slot.Kind = ItemKind.Armor; slot.Id = item.Id;
            slot.Durability = (ushort)System.Math.Max(0, System.Math.Min(65535, item.Durability));
            return true;
        }
        return false;
    }

    private static string Line(GoodsChoiceItem item, System.Func<string, string> nameOf)
    {
        string name = nameOf != null ? nameOf(item.Key) : item.Key;
        // "×N" appears only for counts above 1, so a single item shows its bare name.
        if (item.Count > 1) name += " ×" + item.Count;
        return name + PresetHoles(item.Holes);
    }

    /// <summary>The item's preset holes, spelled for the row: all filled with the sparkling gem,
    /// some filled, or only opened.</summary>
    public static string PresetHoles(sbyte[] holes)
    {
        if (holes == null || holes.Length == 0) return "";
        int gems = 0; bool allPrecious = true;
        for (int i = 0; i < holes.Length; i++)
        {
            // Any positive value counts as a filled hole; 0 or below is only opened.
            if (holes[i] > 0) gems++;
            if (holes[i] != 3) allPrecious = false;
        }
        // Examples: {3,3} gives " (khảm sẵn 2 ngọc Lấp Lánh)", {1,0,0} gives " (3 lỗ, khảm sẵn 1
        // ngọc)", {0,0} gives " (đục sẵn 2 lỗ)".
        if (allPrecious)
            return Loc.T(" (khảm sẵn ") + holes.Length + Loc.T(" ngọc Lấp Lánh)");
        return gems > 0
            ? " (" + holes.Length + Loc.T(" lỗ, khảm sẵn ") + gems + Loc.T(" ngọc)")
            : Loc.T(" (đục sẵn ") + holes.Length + Loc.T(" lỗ)");
    }
}
