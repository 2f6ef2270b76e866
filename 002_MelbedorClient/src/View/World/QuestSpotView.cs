using System.Collections.Generic;
using System.Text;
using Melbedor.Shared.Quests;
using UnityEngine;

namespace Melbedor.Client.View.World
{
	/// <summary>
	/// Draws quest-collectible objects as small green markers in the world.
	/// </summary>
	public sealed class QuestSpotView
	{
		private const float MarkerSize = 0.6f;
		private static readonly Color MarkerColor = new Color(0.4f, 0.95f, 0.5f);

		/// <summary>
		/// One marker per (quest, index) spot on the current map. A picked spot is only hidden
		/// for a while, never removed.
		/// </summary>
		private sealed class Spot
		{
			public ushort QuestId;
			public byte Index;
			public float X;
			public float Y;
			public GameObject Body;
			public SpriteRenderer Sprite;
			public SheetPlayer Player;
		}

		private readonly List<Spot> _spots = new List<Spot>();
		/// <summary>
		/// Survives Clear and Sync, so a picked spot stays hidden across a map rebuild until its
		/// time runs out.
		/// </summary>
		private readonly Dictionary<int, float> _hiddenUntil = new Dictionary<int, float>();
		private string _signature = "";
		private Material _material;

		public int Count { get { return _spots.Count; } }

		/// <summary>Rebuilds the markers when the map or the player's quests change.</summary>
		public void Sync(string mapKey, List<QuestDefinition> quests, Transform root)
		{
			// The signature is the map key plus every quest id in list order. The same map with
			// the same quests in the same order skips the rebuild, but reordering the quests
			// forces one.
			var signature = new StringBuilder(mapKey ?? "");
			for (int i = 0; i < quests.Count; i++) signature.Append('|').Append(quests[i].Id);
			string next = signature.ToString();
			if (next == _signature) return;

			Clear();
			_signature = next;
			for (int q = 0; q < quests.Count; q++)
			{
				QuestDefinition quest = quests[q];
				for (int i = 0; i < quest.Spots.Count; i++)
				{
					QuestSpot spot = quest.Spots[i];
					if (spot.MapKey != mapKey) continue;
					// The index is the spot's position in the quest's full list, spots on other
					// maps included, not its position among this map's markers.
					_spots.Add(Build(quest, (byte)i, (float)spot.X, (float)spot.Y, root));
				}
			}
		}

		/// <summary>Builds one marker: the quest's animated graphic where it has one, else a green cube.</summary>
		private Spot Build(QuestDefinition quest, byte index, float x, float y, Transform root)
		{
			Vector3 position = WorldView.ToWorld(x, y);
			var spot = new Spot { QuestId = quest.Id, Index = index, X = x, Y = y };

			SheetSource animated = quest.SpotImageId > 0
				? SheetSource.Load("Map/QuestObject", quest.SpotImageId, quest.SpotImageId) : null;
			if (animated != null)
			{
				spot.Body = new GameObject("Vật nhiệm vụ " + quest.Id + "/" + index);
				spot.Body.transform.SetParent(root, false);
				spot.Body.transform.position = position;
				spot.Sprite = spot.Body.AddComponent<SpriteRenderer>();
				spot.Player = new SheetPlayer(animated);
				return spot;
			}

			spot.Body = GameObject.CreatePrimitive(PrimitiveType.Cube);
			spot.Body.name = "Vật nhiệm vụ " + quest.Id + "/" + index;
			spot.Body.transform.SetParent(root, false);
			// Lifted by half the 0.6 marker size so the cube's base sits on the ground.
			spot.Body.transform.position = position + Vector3.up * 0.3f;
			spot.Body.transform.localScale = Vector3.one * MarkerSize;
			// Without the collider the marker takes no part in physics or ray hits.
			Object.Destroy(spot.Body.GetComponent<Collider>());

			var renderer = spot.Body.GetComponent<Renderer>();
			// One tinted copy of the cube's default material is shared by every marker; Clear
			// destroys it. Tinting the copy leaves the built-in material untouched.
			if (_material == null && renderer.sharedMaterial != null)
			{
				_material = new Material(renderer.sharedMaterial);
				_material.color = MarkerColor;
			}
			if (_material != null) renderer.sharedMaterial = _material;
			return spot;
		}

		/// <summary>
		/// Shows the available markers, turns the animated ones toward the camera, and hides the
		/// ones the player has already picked up.
		/// </summary>
		public void Animate(float deltaTime, Camera camera)
		{
			// With no camera, sprites use a fixed 50° tilt.
			Quaternion facing = camera != null ? camera.transform.rotation : Quaternion.Euler(50f, 0, 0);
			float now = Time.time;
			for (int i = 0; i < _spots.Count; i++)
			{
				Spot spot = _spots[i];
				if (spot.Body == null) continue;

				bool available = Available(spot, now);
				if (spot.Body.activeSelf != available) spot.Body.SetActive(available);
				if (available && spot.Player != null)
				{
					spot.Sprite.sprite = spot.Player.Tick(0, deltaTime);
					spot.Sprite.transform.rotation = facing;
					// Rest on the ground instead of floating where the sprite's own padding ends.
					spot.Body.transform.position = WorldView.ToWorld(spot.X, spot.Y)
						+ GroundLift.Offset(facing, GroundLift.Lowest(spot.Sprite));
				}
			}
		}

		private bool Available(Spot spot, float now)
		{
			float until;
			// Same key as MarkPicked: quest id above the low 8 bits, index in them. Quest 3, index
			// 5 gives 773.
			return !_hiddenUntil.TryGetValue(spot.QuestId << 8 | spot.Index, out until) || now >= until;
		}

		/// <summary>
		/// The nearest available spot within <paramref name="range"/> of a point on the ground.
		/// </summary>
		public bool Nearest(float x, float z, float range, out ushort questId, out byte index)
		{
			questId = 0;
			index = 0;
			float bestSquared = range * range;
			bool found = false;
			float now = Time.time;
			for (int i = 0; i < _spots.Count; i++)
			{
				Spot spot = _spots[i];
				if (!Available(spot, now)) continue;
				float dx = spot.X - x;
				float dz = spot.Y - z;
				float squared = dx * dx + dz * dz;
				// The range is inclusive, and at an equal distance the later spot wins.
				if (squared > bestSquared) continue;
				bestSquared = squared;
				questId = spot.QuestId;
				index = spot.Index;
				found = true;
			}
			return found;
		}

		/// <summary>Hides a collected object for <paramref name="seconds"/>.</summary>
		public void MarkPicked(ushort questId, byte index, float seconds)
		{
			_hiddenUntil[questId << 8 | index] = Time.time + seconds;
		}

		public void Clear()
		{
			for (int i = 0; i < _spots.Count; i++) if (_spots[i].Body != null) Object.Destroy(_spots[i].Body);
			_spots.Clear();
			_signature = "";
			if (_material != null) Object.Destroy(_material);
			_material = null;
		}
	}
}
