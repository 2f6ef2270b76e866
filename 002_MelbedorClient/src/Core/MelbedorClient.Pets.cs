using Melbedor.Client.View.Panels;
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Pets;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.Core
{
    /// <summary>
    /// The player's pets (Dị Thú): the roster and fragment counts the server sends, the pet
    /// window's requests, pet goods used from the bag, and the pets' strikes in the world. The
    /// server owns every rule; this side only shows and asks.
    /// </summary>
    public sealed partial class MelbedorClient
    {
        void ClearPets()
        {
            _pets.Clear();
            _fragmentCounts.Clear();
        }

        void ApplyPetState(PetStatePacket packet)
        {
            // Every state packet is the whole roster, so pets absent from it are gone.
            _pets.Clear();
            _pets.AddRange(packet.Pets);
            _fragmentCounts.Clear();
            for (int i = 0; i < packet.FragmentSpecies.Length; i++)
                _fragmentCounts[packet.FragmentSpecies[i]] = packet.FragmentCounts[i];

            // A refused request and a change the server made on its own each get a notice.
            if (packet.Rejection != PetRejection.None) ShowNotice(PetText.Rejection(packet.Rejection));
            if (packet.Notice != PetNotice.None)
            {
                string text = PetText.Notice(packet.Notice, PetById(packet.NoticePet));
                if (text.Length > 0) ShowNotice(text);
            }
        }

        /// <summary>
        /// A pet's swing. The damage was dealt on the server; here the pet lunges at its target,
        /// the target's hp is set, and the number shows like its owner's own hits.
        /// </summary>
        void ApplyPetStrike(PetStrikePacket packet)
        {
            if (_world == null) return;
            _world.ApplyHp(packet.Target, packet.TargetHpAfter);
            EntityView target = _world.Get(packet.Target);
            switch (packet.Kind)
            {
                case PetStrikeKind.HealHp:
                    // Healing shows as a healed number: negative damage.
                    ShowHitNumber(packet.Owner, target, -packet.Amount, 0);
                    break;
                case PetStrikeKind.HealMp:
                    // Mana has no floating number; the owner's next stats carry it.
                    break;
                default:
                    _world.PetStrike(packet.Owner, packet.Target);
                    ShowHitNumber(packet.Owner, target, packet.Amount, packet.Flags);
                    break;
            }
        }

        void TickPetPanel()
        {
            if (_sheet.TakePetPanelRequest()) _petPanel.Toggle();
            if (!_petPanel.Visible) return;
            EntityView me = _world != null ? _world.Get(_myEntityId) : null;
            // The counts are read from the bag every frame, so they follow what the last
            // inventory snapshot holds.
            _petPanel.Bind(_pets,
                CountPetGoods(PetGoodsKind.Food, PetFood.Normal),
                CountPetGoods(PetGoodsKind.Food, PetFood.Growth),
                CountPetGoods(PetGoodsKind.Food, PetFood.Essence),
                CountPetGoods(PetGoodsKind.Revive),
                CountPetGoods(PetGoodsKind.Book),
                CountPetGoods(PetGoodsKind.Reset),
                CountPetGoods(PetGoodsKind.Exp),
                me != null ? me.Level : 0,
                _fragmentCounts);
            if (!_petPanel.TakeRequest(out PetPanel.Request request)) return;
            // Actions that use up an item name the bag slot it is taken from; the rest name none.
            int bagSlot = -1;
            switch (request.Action)
            {
                case PetAction.Feed: bagSlot = PetGoodsSlot(PetGoodsKind.Food, request.Food); break;
                case PetAction.Revive: bagSlot = PetGoodsSlot(PetGoodsKind.Revive); break;
                case PetAction.LearnBook: bagSlot = PetGoodsSlot(PetGoodsKind.Book); break;
                case PetAction.ResetPoints: bagSlot = PetGoodsSlot(PetGoodsKind.Reset); break;
                case PetAction.UseExp: bagSlot = PetGoodsSlot(PetGoodsKind.Exp); break;
            }
            SendPetIntent(request.Action, request.PetId, request.Arg, bagSlot, request.Name);
        }

        /// <summary>
        /// Uses a pet item (not an egg) from the bag on the pet the window has selected, or on the
        /// first carried hatched pet. A fragment opens the window on its species instead.
        /// </summary>
        void UsePetGoods(int bagSlot, GoodsDefinition goods)
        {
            GoodsPetUse use = goods.Use.Pet;
            if (use.Kind == PetGoodsKind.Fragment)
            {
                _petPanel.ShowSpecies(use.FragmentSpecies);
                return;
            }
            PetRecord pet = PetById(_petPanel.SelectedId);
            if (pet == null)
            {
                foreach (PetRecord candidate in _pets)
                {
                    if (candidate.Carried && !candidate.IsEgg) { pet = candidate; break; }
                }
            }
            if (pet == null)
            {
                ShowNotice(Loc.T("Chưa có dị thú nào để dùng ") + goods.DisplayName + ".");
                return;
            }
            switch (use.Kind)
            {
                case PetGoodsKind.Food: SendPetIntent(PetAction.Feed, pet.Id, 0, bagSlot, ""); break;
                case PetGoodsKind.Revive: SendPetIntent(PetAction.Revive, pet.Id, 0, bagSlot, ""); break;
                case PetGoodsKind.Book: SendPetIntent(PetAction.LearnBook, pet.Id, 0, bagSlot, ""); break;
                case PetGoodsKind.Reset: SendPetIntent(PetAction.ResetPoints, pet.Id, 0, bagSlot, ""); break;
                case PetGoodsKind.Exp: SendPetIntent(PetAction.UseExp, pet.Id, 0, bagSlot, ""); break;
                // The equipment slot rides in Arg.
                case PetGoodsKind.Equip: SendPetIntent(PetAction.Equip, pet.Id, (byte)use.Slot, bagSlot, ""); break;
            }
        }

        void SendPetIntent(PetAction action, uint petId, byte arg, int bagSlot, string name)
        {
            if (_myEntityId == 0) return;
            var writer = new PacketWriter(_sendBuffer);
            new PetIntentPacket { Action = action, PetId = petId, Arg = arg, BagSlot = (short)bagSlot, Name = name }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>The pet with this id, or null. Id 0 is never a pet.</summary>
        PetRecord PetById(uint id)
        {
            foreach (PetRecord pet in _pets)
            {
                if (pet.Id == id) return pet;
            }
            return null;
        }

        /// <summary>How many pet goods of this kind (and food, for food) the bag holds.</summary>
        int CountPetGoods(PetGoodsKind kind, PetFood food = PetFood.Normal)
        {
            int total = 0;
            foreach (SlotView slot in _bag)
            {
                if (IsPetGoods(slot, kind, food)) total += slot.Quantity;
            }
            return total;
        }

        /// <summary>The first bag slot holding pet goods of this kind, or -1 when there is none.</summary>
        int PetGoodsSlot(PetGoodsKind kind, PetFood food = PetFood.Normal)
        {
            for (int i = 0; i < _bag.Length; i++)
            {
                if (IsPetGoods(_bag[i], kind, food)) return i;
            }
            return -1;
        }

        static bool IsPetGoods(SlotView slot, PetGoodsKind kind, PetFood food)
        {
            if (slot.IsEquipment || slot.Quantity == 0 || !GoodsCatalog.IsLoaded
                || !GoodsCatalog.Current.TryGetById(slot.Id, out GoodsDefinition goods)
                || goods.Use is null || goods.Use.Pet is null || goods.Use.Pet.Kind != kind)
                return false;
            // Food also has to be the food asked for.
            return kind != PetGoodsKind.Food || goods.Use.Pet.Food == food;
        }
    }
}
