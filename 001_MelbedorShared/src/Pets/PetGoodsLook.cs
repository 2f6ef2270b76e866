using System.Collections.Generic;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Json;
using Melbedor.Shared.Localization;

namespace Melbedor.Shared.Pets
{
    /// <summary>
    /// The quality a pet item is shown in. An equip with the gold look is
    /// gold; an egg or fragment takes its species' quality when the pet
    /// catalog knows one; everything else keeps the item's own quality.
    /// </summary>
    public static class PetGoodsLook
    {
        /// <summary>The gold quality a pet item may be shown in.</summary>
        public static readonly ItemQuality Gold
            = new ItemQuality("HoangKim", Loc.T("Hoàng Kim"), "#F09A00", 4);

        /// <summary>
        /// Filled from GoodsCatalog on the first call that needs it, then kept for every later
        /// call.
        /// </summary>
        private static Dictionary<string, ItemQuality> _standard;

        public static ItemQuality Quality(GoodsDefinition goods)
        {
            if (goods == null)
            {
                return null;
            }
            GoodsPetUse pet = goods.Use == null ? null : goods.Use.Pet;
            if (pet != null && pet.Kind == PetGoodsKind.Equip
                && pet.Look == PetGoodsLook.Gold.Key)
            {
                return PetGoodsLook.Gold;
            }
            // Species 0 stands for no species; only fragments and eggs carry one, so every other
            // pet item gets 0.
            byte use = pet == null ? (byte)0
                : pet.Kind == PetGoodsKind.Fragment ? pet.FragmentSpecies
                : pet.Kind == PetGoodsKind.Egg ? pet.EggSpecies : (byte)0;
            PetSpecies species;
            // Any gap (no species, pet catalog not loaded, unknown species, empty species quality)
            // falls back to the item's own quality.
            if (use == 0 || !PetCatalog.IsLoaded
                || !PetCatalog.Current.TryGetSpecies(use, out species)
                || species.Quality.Length == 0)
            {
                return goods.Quality;
            }
            if (species.Quality == PetGoodsLook.Gold.Key)
            {
                return PetGoodsLook.Gold;
            }
            if (_standard == null)
            {
                _standard = GoodsCatalog.StandardQualities();
            }
            ItemQuality standard;
            // A species quality key that is neither gold nor a standard quality also falls back to
            // the item's own quality.
            return _standard.TryGetValue(species.Quality, out standard)
                ? standard : goods.Quality;
        }
    }
}
