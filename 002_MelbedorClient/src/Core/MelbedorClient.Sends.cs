using UnityEngine;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.Core
{
    /// <summary>
    /// The bag, zone and inspect requests: equip, take off, throw away, ask for an item's detail,
    /// change zone, list the zones, look a player up by name. Each one is an intent; the server
    /// checks everything.
    /// </summary>
    public sealed partial class MelbedorClient
    {
        /// <summary>Wears the item in this bag slot.</summary>
        private void SendEquip(int bagSlot)
        {
            if (_myEntityId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new EquipIntentPacket { BagSlot = (byte)bagSlot }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>Takes the piece worn in this slot back into the bag.</summary>
        private void SendUnequip(int wornSlot)
        {
            if (_myEntityId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new UnequipIntentPacket { EquipSlot = (byte)wornSlot }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>Throws away the whole stack in this bag slot.</summary>
        private void SendDropItem(int bagSlot)
        {
            if (_myEntityId == 0)
            {
                return;
            }
            // The whole stack goes: the quantity is what the bag shows in that slot now.
            ushort quantity = (uint)bagSlot < (uint)_bag.Length ? _bag[bagSlot].Quantity : (ushort)0;
            var writer = new PacketWriter(_sendBuffer);
            new DropItemIntentPacket { BagSlot = (byte)bagSlot, Quantity = quantity }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>
        /// Queues a detail request for a bag slot (equipped false) or a worn slot (equipped true).
        /// Panels ask for every slot at once when they open, so the request only joins the queue,
        /// once; FlushItemDetailRequests sends it at the allowed rate.
        /// </summary>
        private void SendRequestItemDetail(byte slot, bool equipped)
        {
            if (_myEntityId == 0)
            {
                return;
            }
            // One key per slot and side: bag slot 3 is 3, worn slot 3 is 259.
            int key = slot | (equipped ? 0x100 : 0);
            if (_itemDetailQueued.Add(key))
            {
                _itemDetailQueue.Add(key);
            }
        }

        /// <summary>
        /// Sends queued detail requests, at most ItemDetailPerSecond on average with bursts of up
        /// to ItemDetailBurst, oldest first. Called once a frame.
        /// </summary>
        private void FlushItemDetailRequests()
        {
            // Without a world there is no one to ask; what was queued belongs to the old session.
            if (_myEntityId == 0 || _transport == null)
            {
                _itemDetailQueue.Clear();
                _itemDetailQueued.Clear();
                _itemDetailRefilledAt = Time.time;
                return;
            }
            // The bucket refills with the time since the last flush, up to the burst.
            float now = Time.time;
            _itemDetailTokens = Mathf.Min(ItemDetailBurst, _itemDetailTokens + (now - _itemDetailRefilledAt) * ItemDetailPerSecond);
            _itemDetailRefilledAt = now;
            int sent = 0;
            while (sent < _itemDetailQueue.Count && _itemDetailTokens >= 1f)
            {
                int key = _itemDetailQueue[sent];
                sent++;
                _itemDetailQueued.Remove(key);
                _itemDetailTokens -= 1f;
                var writer = new PacketWriter(_sendBuffer);
                new RequestItemDetailPacket { Slot = (byte)(key & 0xFF), Equipped = key >= 0x100 }.Write(ref writer);
                _transport.SendReliable(writer.Written());
            }
            _itemDetailQueue.RemoveRange(0, sent);
        }

        /// <summary>Asks to move to another zone of this map. Zones count from 1.</summary>
        private void SendChangeZone(int zoneIndex)
        {
            if (_myEntityId == 0)
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new ChangeZoneIntentPacket { ZoneIndex = (ushort)zoneIndex }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>
        /// Asks for the zones of the map we stand on. The board is stamped, so it waits its refresh
        /// time before asking again.
        /// </summary>
        private void SendRequestZoneList()
        {
            if (_myEntityId == 0)
            {
                return;
            }
            _zoneBoard.MarkRequested(Time.time);
            var writer = new PacketWriter(_sendBuffer);
            new RequestZoneListPacket().Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        /// <summary>
        /// Asks for a player's profile by name, for players outside the local world whose entity id
        /// is not known here. The id goes out as 0.
        /// </summary>
        private void SendRequestPlayerInfoByName(string name)
        {
            if (_myEntityId == 0 || string.IsNullOrEmpty(name))
            {
                return;
            }
            var writer = new PacketWriter(_sendBuffer);
            new RequestPlayerInfoPacket { EntityId = 0, Name = name }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }
    }
}
