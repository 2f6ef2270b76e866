/*
 * Shows the player's pets and every catalog species in one window, and turns button presses into
 * one pending request that the caller collects. Bind copies in the roster, item counts, owner
 * level and fragment counts. Draw then lays out the gallery on the left and, on the right, the
 * selected pet's page, a species page or a hint. The selection is either a pet id or a species
 * byte, and choosing one clears the other. Each button goes through Send, which overwrites any
 * unread request, so the caller should drain TakeRequest after every Draw.
 */
using System.Collections.Generic;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Pets;
using Melbedor.Shared.Protocol;
using UnityEngine;

namespace Melbedor.Client.View.Panels
{
   public sealed class PetPanel : IPanel
   {
	 /// <summary>
	 /// Arg carries the ability index for AddPoint, the slot for Unequip, and the species for
	 /// Fuse. Fuse sends PetId 0 because no pet exists yet. Name is only filled for Rename.
	 /// </summary>
	 public struct Request
	 {
 public PetAction Action;
 public uint PetId;
 public byte Arg;
 public PetFood Food;
 /// <summary>
 /// Send defaults this to an empty string, so requests built by this panel never carry a null name.
 /// </summary>
 public string Name;
	 }

	 public const int WindowId = 9141;
	 private const float Width = 650f;
	 private const float Height = 470f;
	 private const float Pad = 10f;
	 private const float Top = 26f;
	 private const float ListWidth = 200f;
	 private const float RowHeight = 40f;
	 private const float Line = 20f;
	 private const float Cell = 48f;
	 private const float ButtonHeight = 28f;
	 /// <summary>
	 /// Length of the window after a first Release press during which a second press on the same
	 /// pet confirms it.
	 /// </summary>
	 private const float ConfirmSeconds = 4f;

	 /// <summary>
	 /// Localised on every read; DrawDetail indexes it by equipment slot 0 to 3, so the order must
	 /// match pet.Equip.
	 /// </summary>
	 private static string[] SlotNames
	 {
 get { return Loc.Array(SlotNamesVi); }
	 }

	 private static readonly string[] SlotNamesVi =
	 {
 Loc.N("Đầu"),
 Loc.N("Thân"),
 Loc.N("Vuốt"),
 Loc.N("Đuôi"),
	 };

	 /// <summary>
	 /// Indexed by quality through QualityColor, which clamps, so quality 9 gets the last entry and
	 /// a negative quality gets the first.
	 /// </summary>
	 private static readonly Color[] QualityColors =
	 {
 new Color32(0x80, 0x80, 0x80, 0xFF),
 new Color32(0x09, 0x83, 0x0C, 0xFF),
 new Color32(0x00, 0x70, 0xC0, 0xFF),   // navy
 new Color32(0xC8, 0x00, 0xC8, 0xFF),   // magenta
 new Color32(0xF0, 0x9A, 0x00, 0xFF),   // #F09A00 orange
 new Color32(0xD3, 0x0E, 0x17, 0xFF),   // #D30E17 red
	 };

	 private readonly UiWindow _window = new UiWindow(WindowId, Width, Height);
	 /// <summary>
	 /// Refilled by Bind with Clear and AddRange, so adding to or removing from the caller's list
	 /// changes nothing here until the next Bind.
	 /// </summary>
	 private readonly List<PetRecord> _pets = new List<PetRecord>();
	 /// <summary>
	 /// Text field buffer while renaming; it is seeded when the rename starts and sent as-is on
	 /// save.
	 /// </summary>
	 private string _nameDraft = "";

	 // Fragment counts per species for the fusion costs.
	 private readonly Dictionary<byte, int> _fragments = new Dictionary<byte, int>();

	 public string Name
	 {
 get { return "pet"; }
	 }

	 public bool Visible
	 {
		 get { return _window.Visible; }
		 set { _window.Visible = value; }
	 }

	 /// <summary>
	 /// Zero means no pet is selected; SelectSpecies sets it to zero so the species page can show.
	 /// </summary>
	 public uint SelectedId { get; private set; }

	 public void Toggle()
	 {
		 Visible = !Visible;
		 // Clearing the rename flag means reopening the window never shows a half-typed name
		 // field.
		 _renaming = false;
	 }

	 public void Close()
	 {
		 Visible = false;
		 _renaming = false;
	 }

	 public bool ContainsMouse(Vector2 mouse)
	 {
		 return _window.ContainsMouse(mouse);
	 }

	 public void BringToFront()
	 {
		 _window.BringToFront();
	 }

	 /// <summary>
	 /// Replaces fragments and roster wholesale. The current selection survives if the selected pet
	 /// is still in the new roster or a species page is open. Otherwise a new pet is picked, for
	 /// example after the selected pet was released and is missing from the new list.
	 /// </summary>
	 public void Bind(List<PetRecord> pets, int normalFood, int growthFood,
   int essence, int revives, int books, int resets, int expPills, int ownerLevel,
   Dictionary<byte, int> fragments)
	 {
 _fragments.Clear();
 foreach (KeyValuePair<byte, int> pair in fragments)
 {
	 _fragments[pair.Key] = pair.Value;
 }

		 _pets.Clear();
		 _pets.AddRange(pets);
		 _normalFood = normalFood;
		 _growthFood = growthFood;
		 _essence = essence;
		 _revives = revives;
		 _books = books;
		 _resets = resets;
		 _expPills = expPills;
		 _ownerLevel = ownerLevel;
		 if (_selectedSpecies == 0 && Selected() == null)
		 {
 // Pick indexes _pets[0] as a fallback, so it is only called when the roster is non-empty.
 SelectedId = _pets.Count > 0 ? Pick() : 0u;
		 }
	 }

	 /// <summary>
	 /// Prefers the first carried, hatched pet; if none is carried, the first record in list order
	 /// is chosen, egg or not.
	 /// </summary>
	 private uint Pick()
	 {
 foreach (PetRecord pet in _pets)
 {
	 if (pet.Carried && !pet.IsEgg)
	 {
		 return pet.Id;
	 }
 }
 return _pets[0].Id;
	 }

	 /// <summary>
	 /// Hands out the pending request once. Later calls return false until another Send, even
	 /// though the old value is still copied out.
	 /// </summary>
	 public bool TakeRequest(out Request request)
	 {
		 request = _request;
		 bool had = _hasRequest;
		 _hasRequest = false;
		 return had;
	 }

	 /// <summary>
	 /// There is a single slot, so two Sends in one frame keep only the last.
	 /// </summary>
	 private void Send(PetAction action, uint petId, byte arg = 0, PetFood food = PetFood.Regular, string name = "")
	 {
		 _hasRequest = true;
		 _request = new Request { Action = action, PetId = petId, Arg = arg, Food = food, Name = name };
	 }

	 // Opens the window on one species — the Sổ Dị Thú item entry.
	 public void ShowSpecies(byte species)
	 {
 Visible = true;
 SelectSpecies(species);
	 }

	 // Fragment progress + the fuse button for one species.
	 // Returns false for species with no fusion cost — they have no
	 // fragment mechanism at all.
	 private bool FragmentRow(Rect row, byte species, PetCatalog catalog)
	 {
 // A species missing from _fragments reads as zero through TryGetValue. With cost 30 and 12
 // fragments, the bar fills 40% and the fuse button is disabled; it enables at 30 fragments while
 // the roster is below RosterSize.
 int cost = catalog.FusionCost(species);
 if (cost <= 0)
 {
	 return false;
 }

 int have;
 _fragments.TryGetValue(species, out have);
 GUI.Label(new Rect(row.x, row.y, 44f, row.height), Loc.T("Mảnh"), _text);
 FragmentBar(new Rect(row.x + 46f, row.y + 3f, row.width - 46f - 106f, row.height - 6f), have, cost);
 GUI.enabled = have >= cost && _pets.Count < catalog.Rules.RosterSize;
 if (UiButton.Draw(new Rect(row.xMax - 96f, row.y, 96f, row.height), Loc.T("Dung Hợp")))
 {
	 // PetId is 0 and the species travels in Arg, as the Request comment describes.
	 Send(PetAction.Fuse, 0, species);
 }
 // Re-enabling here stops the disabled state from leaking into every control drawn after this row.
 GUI.enabled = true;
 return true;
	 }

	 /// <summary>
	 /// Linear search by id; returns null for SelectedId 0 unless a record actually has id 0.
	 /// </summary>
	 private PetRecord Selected()
	 {
 foreach (PetRecord pet in _pets)
 {
	 if (pet.Id == SelectedId)
	 {
		 return pet;
	 }
 }
 return null;
	 }

	 public void Draw()
	 {
		 if (!_window.Visible)
		 {
 return;
		 }

		 // Placement and clamping run before the window is drawn, so it never opens off-screen
		 // after a resolution change.
		 _window.PlaceCentredOnce();
		 _window.ClampToScreen();
		 _window.Draw(Loc.T("Dị Thú"), DrawBody);
	 }

	 private void DrawBody(int id)
	 {
		 // Styles are built here, inside the window callback, because EnsureStyles reads GUI.skin.
		 EnsureStyles();
		 PetCatalog catalog = PetCatalog.IsLoaded ? PetCatalog.Current : null;

 DrawGallery(new Rect(Pad, Top, ListWidth, Height - Top - Pad), catalog);

 PetRecord pet = Selected();
 var area = new Rect(220f, Top, Width - 220f - Pad, Height - Top - Pad);
 // A missing catalog wins over everything. A selected pet takes priority over a species page, and
 // the hint shows only when neither applies.
 if (catalog == null)
 {
	 GUI.Label(area, Loc.T("Chưa nạp được bảng dị thú."), _dim);
 }
 else if (pet != null)
 {
	 DrawDetail(area, pet, catalog);
 }
 else if (_selectedSpecies != 0 && catalog.TryGetSpecies(_selectedSpecies, out PetSpecies entry))
 {
	 DrawSpecies(area, entry, catalog);
 }
 else
 {
	 GUI.Label(area, Loc.T("Chọn một dị thú bên trái để xem.\nDị thú có từ Hỗn Độn Hư Không: tìm ra nguyên con, hoặc gom đủ mảnh rồi Dung Hợp."), _dim);
 }

		 // The close flag is checked after the body has drawn, so this frame's buttons still run
		 // before the window hides.
		 if (_window.TakeClose())
		 {
 Close();
		 }
	 }

	 // Everything you own or can ever own, as one grid of pixel portraits.
	 // Owned individuals lead, framed by quality; a mark shows which of yours
	 // are out (theo: following, ấp: hatching); faded entries are species not
	 // yet owned — tap either to open it.
	 private void DrawGallery(Rect area, PetCatalog catalog)
	 {
		 // With no catalog the ceiling is 0, so the header reads count/0 and the species section
		 // stays empty.
		 int ceiling = catalog != null ? catalog.Rules.RosterSize : 0;
		 GUI.Label(new Rect(area.x, area.y, area.width, Line), Loc.T("Sổ Dị Thú (") + _pets.Count + "/" + ceiling + ")", _text);

		 var all = new List<PetSpecies>();
		 if (catalog != null)
		 {
 all.AddRange(catalog.Species());
		 }

		 // With the 200px list: (200 - 10 + 6) / (58 + 6) = 3.06, giving 3 columns; Max keeps at
		 // least one column on very narrow areas.
		 int columns = Mathf.Max(1, (int)((area.width - Pad + 6f) / (GridCell + GridGap)));
		 // Rounds up: 7 pets in 3 columns need 3 rows.
		 int ownedRows = (_pets.Count + columns - 1) / columns;
		 int speciesRows = (all.Count + columns - 1) / columns;
		 float speciesPitch = SpeciesPitch;
		 // For 7 pets and 12 species in 3 columns: 3 × 78 + 24 + 4 × 98 = 650px, which is taller
		 // than the viewport, so the list scrolls.
		 float content = ownedRows * OwnedPitch
				 + (all.Count > 0 ? 24f + speciesRows * speciesPitch : 0f);

		 var viewport = new Rect(area.x, area.y + Line + 4f, area.width, area.height - Line - 4f);
		 // Begin and End are both guarded by this one flag, so they always pair.
		 bool scroll = content > viewport.height;
		 if (scroll)
		 {
 _listScroll = TouchScroll.Begin(viewport, _listScroll,
	 new Rect(viewport.x, viewport.y, viewport.width - Pad, content));
		 }

		 float top = viewport.y;
		 for (int i = 0; i < _pets.Count; i++)
		 {
 PetRecord pet = _pets[i];
 var rect = new Rect(viewport.x + (i % columns) * (GridCell + GridGap),
	 top + (i / columns) * OwnedPitch, GridCell, GridCell);
 // An owned cell is highlighted only while no species page is open, even if SelectedId still
 // matches.
 bool open = _selectedSpecies == 0 && pet.Id == SelectedId;
		 if (GalleryCell(rect, PetLogic.Sprite(pet, catalog),
		   pet.IsEgg ? EggIcon : 0, pet.Quality, open, 1f))
		 {
				 Select(pet.Id);
		 }

		 // Precedence is egg, then fainted, then baby, and otherwise the level.
		 string plate = pet.IsEgg ? Loc.T("Trứng") :
	 pet.Fainted ? Loc.T("Ngất") :
	 pet.Stage == PetStage.Baby ? Loc.T("Con") : Loc.T("Cấp ") + pet.Level;
 GUI.Label(new Rect(rect.x - 3f, rect.yMax, rect.width + 6f, CellLabel), plate, _cellText);

 if (pet.Carried)
 {
	 GUI.Label(new Rect(rect.x + 3f, rect.y + 2f, rect.width, CellLabel),
	   pet.IsEgg ? Loc.T("ấp") : "theo", _cellMark);
 }
		 }

		 // The owned block ends here; the species cells start 24px lower, the same 24 that the
		 // content height adds.
		 float divider = top + ownedRows * OwnedPitch;
		 if (all.Count > 0)
		 {
 GUI.Label(new Rect(viewport.x, divider, viewport.width, Line), Loc.T("Tất cả dị thú"), _small);
		 }

 float speciesTop = divider + 24f;
 for (int i = 0; i < all.Count; i++)
 {
	 PetSpecies species = all[i];
	 var rect = new Rect(viewport.x + (i % columns) * (GridCell + GridGap),
		 speciesTop + (i / columns) * speciesPitch, GridCell, GridCell);

	 // The catalog is non-null here because the species list stays empty when it is null.
	 int quality = catalog.SpeciesQuality(species.Id);
	 bool owned = Owns(species.Id);

	 if (GalleryCell(rect, species.AdultSprite, 0, quality,
		 _selectedSpecies == species.Id, owned ? 1f : 0.4f))
	 {
		 SelectSpecies(species.Id);
	 }

	 // The name is tinted by quality, and the previous GUI color is restored so later cells are
	 // unaffected.
	 Color keep = GUI.color;
	 GUI.color = QualityColor(quality);
			 GUI.Label(new Rect(rect.x - 3f, rect.yMax, rect.width + 6f, CellLabel),
		   species.Name, _cellName);
	 GUI.color = keep;

	 var bar = new Rect(rect.x, rect.yMax + CellLabel + 2f, rect.width, CellBar);
	 int cost = catalog.FusionCost(species.Id);

	 int have;
	 _fragments.TryGetValue(species.Id, out have);
	 // There are three cases: no fusion cost shows the event label, enough fragments shows a
	 // compact fuse button, and anything less shows a progress bar.
	 if (cost <= 0)
	 {
			 GUI.Label(bar, Loc.T("Sự kiện"), _cellText);
	 }
	 else if (have >= cost)
	 {
		 // Fusing is blocked while the roster is full, even with enough fragments.
		 GUI.enabled = _pets.Count < ceiling;
		 if (GUI.Button(bar, Loc.T("Dung Hợp"), _fuseButton))
		 {
			 Send(PetAction.Fuse, 0, species.Id);
		 }
		 GUI.enabled = true;
	 }
	 else
	 {
		 FragmentBar(bar, have, cost);
	 }
 }

		 if (scroll)
		 {
 TouchScroll.End(true);
		 }
	 }

	 // One gallery cell: frame tinted by quality (gold thick when it is the
	 // one being read), the portrait, a dim veil when it is not one you own.
	 private bool GalleryCell(Rect rect, ushort sprite, int icon, int quality, bool selected, float alpha)
	 {
 // The gold frame of a selected cell keeps alpha 0.9. Other frames use the quality alpha × 0.6 ×
 // alpha, so owned cells get 0.6 and faded species 0.24.
 Color keep = GUI.color;
 GUI.Box(rect, GUIContent.none);

 Color frame = selected ? new Color(1f, 0.85f, 0.35f, 0.9f) : QualityColor(quality);
 frame.a *= selected ? 1f : 0.6f * alpha;
 GUI.color = frame;
 float thick = selected ? 2f : 1f;
 // The border is four strips of 1px, or 2px when selected, drawn with the white texture tinted by
 // GUI.color.
 GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, thick), Texture2D.whiteTexture);
 GUI.DrawTexture(new Rect(rect.x, rect.yMax - thick, rect.width, thick), Texture2D.whiteTexture);
 GUI.DrawTexture(new Rect(rect.x, rect.y, thick, rect.height), Texture2D.whiteTexture);
 GUI.DrawTexture(new Rect(rect.xMax - thick, rect.y, thick, rect.height), Texture2D.whiteTexture);

 GUI.color = new Color(1f, 1f, 1f, alpha);
 Sprite frameSprite = sprite != 0 ? CellFrame(sprite) : null;
 if (frameSprite != null)
 {
	 DrawFrame(rect, frameSprite, SpeciesScale(sprite), CellCentre(sprite));
 }
 else if (icon != 0)
 {
	 DrawIcon(new Rect(rect.center.x - CellBar, rect.center.y - 22f, 32f, 32f),
	   ArtLibrary.Sprite("Icon/Item", icon));
 }

 GUI.color = keep;
 // An invisible button over the whole cell, drawn last so it sits on top of the art, reports the
 // click.
 return GUI.Button(rect, GUIContent.none, GUIStyle.none);
	 }

	 // Idle frame of a pet's own sheet for the gallery cells, ticked once per
	 // frame per sprite. The detail preview keeps its own player.
	 private Sprite CellFrame(ushort sprite)
	 {
 SheetPlayer player;
 if (!_cellPlayers.TryGetValue(sprite, out player))
 {
	 SheetSource source = SheetSource.Load("Pet", sprite, sprite);
	 player = source != null ? new SheetPlayer(source) : null;
	 _cellPlayers[sprite] = player;
 }

 if (player == null)
 {
	 return null;
 }

 int frame;
 Sprite cached;
 if (_cellTicked.TryGetValue(sprite, out frame) && frame == Time.frameCount
	 && _cellFrames.TryGetValue(sprite, out cached))
 {
	 return cached;
 }

 // Uses animation 1 when the sheet has at least two animations, else animation 0.
 cached = player.Tick(Mathf.Min(1, player.Source.AnimationCount - 1), Time.unscaledDeltaTime);
 _cellTicked[sprite] = Time.frameCount;
 _cellFrames[sprite] = cached;
 return cached;
	 }

	 /// <summary>
	 /// The species page is always cleared. Rename state and skill scroll reset only when the pet
	 /// actually changes, so tapping the open pet keeps a name being typed.
	 /// </summary>
	 private void Select(uint id)
	 {
 _selectedSpecies = 0;
 if (SelectedId == id)
 {
	 return;
 }

 SelectedId = id;
 _renaming = false;
 _skillScroll = Vector2.zero;
	 }

	 /// <summary>
	 /// The fill is clamped, so having more fragments than the cost still shows a full bar; callers
	 /// only pass cost &gt; 0.
	 /// </summary>
	 private void FragmentBar(Rect rect, int have, int cost)
	 {
 Color keep = GUI.color;
 GUI.color = new Color(0f, 0f, 0f, 0.35f);
 GUI.DrawTexture(rect, Texture2D.whiteTexture);
 GUI.color = new Color(0.95f, 0.72f, 0.2f, 0.85f);
 GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width * Mathf.Clamp01(have / (float)cost), rect.height), Texture2D.whiteTexture);
 GUI.color = keep;
 GUI.Label(rect, have + "/" + cost, _barText);
	 }

	 // Whether a hatched pet of this species is owned.
	 private bool Owns(byte species)
	 {
 foreach (PetRecord pet in _pets)
 {
	 if (!pet.IsEgg && pet.Species == species)
	 {
		 return true;
	 }
 }
 return false;
	 }

	 /// <summary>
	 /// Clearing SelectedId is what lets DrawBody fall through to the species page.
	 /// </summary>
	 private void SelectSpecies(byte species)
	 {
 _selectedSpecies = species;
 SelectedId = 0u;
 _renaming = false;
 _skillScroll = Vector2.zero;
	 }

	 // A species you don't own yet: what fragments will buy it, what it is
	 // worth, what it can do. Read straight from the shared catalog.
	 private void DrawSpecies(Rect area, PetSpecies species, PetCatalog catalog)
	 {
 float x = area.x, y = area.y, w = area.width;
 GUI.Label(new Rect(x, y, w, 24f), species.Name, _caption);
 y += Top;

 // Counts hatched pets of this species only, matching Owns.
 int owned = 0;
 foreach (PetRecord pet in _pets)
 {
	 if (!pet.IsEgg && pet.Species == species.Id)
	 {
		 owned++;
	 }
 }

 GUI.Label(new Rect(x, y, w, Line), owned > 0 ? Loc.T("Đã có ") + owned + " con" : Loc.T("Chưa có"), _text);
 y += 22f;

 // The row moves y down only when it drew, so event-only species leave no gap.
 if (FragmentRow(new Rect(x, y, w, 22f), species.Id, catalog))
 {
	 y += 24f;
 }

 // The adult sprite in a box of fixed height.
 var box = new Rect(x, y, 140f, PreviewBox);
 GUI.Box(box, GUIContent.none);
 Sprite portrait = CellFrame(species.AdultSprite);
 if (portrait != null)
 {
	 DrawFrame(box, portrait, (float)species.Scale, CellCentre(species.AdultSprite));
 }

 // The text branches on whether the species has a fusion cost, and the power line for its quality
 // is appended below.
 string origin = catalog.FusionCost(species.Id) > 0
		 ? Loc.T("Phẩm ") + PetText.Quality(catalog.SpeciesQuality(species.Id)) + Loc.T(". Có từ Hỗn Độn Hư Không: tìm ra nguyên con, hoặc gom đủ ") + catalog.FusionCost(species.Id) + Loc.T(" mảnh rồi Dung Hợp. Không bán.")
		 : Loc.T("Phẩm ") + PetText.Quality(catalog.SpeciesQuality(species.Id)) + Loc.T(". Chỉ có từ sự kiện, không bán.");
 origin += "\n" + PetText.Power(catalog.Quality(catalog.SpeciesQuality(species.Id)));
 GUI.Label(new Rect(box.xMax + Pad, y, w - box.width - Pad, box.height), origin, _small);
 y += box.height + 8f;

 GUI.Label(new Rect(x, y, w, Line), Loc.T("Kỹ năng (mức cao nhất)"), _text);
 y += Line;

 // Highest level per skill, with the lowest level it unlocks at.
	 var listed = new List<PetSkillDefinition>();
	 var earliest = new Dictionary<string, int>();
 foreach (PetSkillDefinition skill in catalog.SkillsOf(species.Id))
 {
	 int at;
 if (!earliest.TryGetValue(skill.Name, out at) || skill.NeedLevel < at)
 {
	 earliest[skill.Name] = skill.NeedLevel;
 }

 int index = listed.FindIndex(s => s.Name == skill.Name);
 if (index < 0)
 {
	 listed.Add(skill);
 }
 else if (skill.Level > listed[index].Level)
 {
	 listed[index] = skill;
 }
 }

 foreach (PetSkillDefinition skill in listed)
 {
	 // Stops as soon as another 18px line would overflow the area; there is no scrolling on this
	 // page.
	 if (y > area.yMax - 18f)
	 {
		 break;
	 }
		 GUI.Label(new Rect(x, y, w, 18f), "· " + PetText.Skill(skill, catalog.Rules) + Loc.T(" (mở từ cấp ") + earliest[skill.Name] + ")", _small);
 y += 18f;
 }
	 }

	 private void DrawDetail(Rect area, PetRecord pet, PetCatalog catalog)
	 {
 PetRules rules = catalog.Rules;
 float x = area.x, y = area.y, w = area.width;

 if (_renaming)
 {
	 // The text field is capped at 12 characters; the draft is sent unchanged when saved.
	 _nameDraft = GUI.TextField(new Rect(x, y, w - 150f, 24f), _nameDraft, 12);
	 if (UiButton.Draw(new Rect(x + w - 144f, y, 70f, 24f), Loc.T("Lưu")))
	 {
		 Send(PetAction.Rename, pet.Id, 0, PetFood.Regular, _nameDraft);
		 _renaming = false;
	 }
	 if (UiButton.Draw(new Rect(x + w - 70f, y, 70f, 24f), Loc.T("Huỷ")))
	 {
		 _renaming = false;
	 }
 }
 else
 {
	 Color keep = GUI.color;
		 GUI.color = QualityColor(pet.Quality);
		 GUI.Label(new Rect(x, y, w - 90f, 24f), PetText.Name(pet), _caption);
		 GUI.color = keep;
	 // Eggs cannot be renamed. The draft starts from the custom name, or from the displayed name
	 // when none is set.
	 if (!pet.IsEgg && UiButton.Draw(new Rect(x + w - 84f, y, 84f, 24f), Loc.T("Đổi tên")))
	 {
		 _renaming = true;
		 _nameDraft = pet.Name.Length > 0 ? pet.Name : PetText.Name(pet);
	 }
 }
 y += Top;

 PetSpecies speciesInfo;
 // Unknown species give an empty name; eggs hide the species anyway.
 string speciesName = catalog.TryGetSpecies(pet.Species, out speciesInfo) ? speciesInfo.Name : "";
 GUI.Label(new Rect(x, y, w, Line), (pet.IsEgg ? Loc.T("Loài: chưa rõ") : speciesName) + " · " + PetText.Quality(pet.Quality) + " · " + PetText.Stage(pet), _text);
 y += 22f;

 // Eggs get no fragment row because their species is not shown.
 if (!pet.IsEgg && FragmentRow(new Rect(x, y, w, 22f), pet.Species, catalog))
 {
	 y += 24f;
 }

 var preview = new Rect(x, y, 140f, PreviewBox);
 GUI.Box(preview, GUIContent.none);
 DrawPreview(preview, pet, catalog);

 float sx = preview.xMax + Pad;
 float sw = w - preview.width - Pad;
 float ly = y;

 if (pet.IsEgg)
 {
	 // Hatch progress is in online minutes against the rule total; an egg that is not carried is
	 // not hatching.
	 Bar(new Rect(sx, ly, sw, CellBar), pet.HatchMinutes, rules.HatchMinutes, new Color(0.95f, 0.8f, 0.3f));
	 GUI.Label(new Rect(sx, ly + 18f, sw, Line), Loc.T("Ấp: ") + pet.HatchMinutes + "/" + rules.HatchMinutes + Loc.T(" phút online"), _text);
	 GUI.Label(new Rect(sx, ly + RowHeight, sw, 60f), pet.Carried ? Loc.T("Đang ấp — nở thành pet con khi đủ phút.") : Loc.T("Chưa ấp — bấm \"Mang theo\" để đặt trứng vào ô ấp."), _small);
 }
 else
 {
	 Bar(new Rect(sx, ly, sw, CellLabel), pet.Feeding, rules.FeedMax, FeedColor(pet.Feeding, rules));
	 GUI.Label(new Rect(sx, ly + 15f, sw, Line), "No: " + pet.Feeding + "/" + rules.FeedMax + (pet.Fainted ? Loc.T(" — ngất") : HungerNote(pet, rules)), _text);
	 ly += 38f;

	 if (pet.Stage == PetStage.Baby)
	 {
		 GUI.Label(new Rect(sx, ly, sw, Line), Loc.T("Tăng trưởng: ") + pet.GrowthPoints + "/" + rules.GrowthPointsToEvolve, _text);
		 GUI.Label(new Rect(sx, ly + Line, sw, 44f), Loc.T("Cho ăn Thức Ăn Tăng Trưởng lúc no 151–200 để được 1 điểm. Đủ điểm thì Tiến hoá."), _small);
	 }
	 else
	 {
		 // Adults show time toward the next level and a note once their level reaches the owner's
		 // level.
		 int need = PetLogic.MinutesForNextLevel(pet.Level);
		 Bar(new Rect(sx, ly, sw, 12f), pet.LevelMinutes, need, new Color(0.35f, 0.7f, 1f));
		 GUI.Label(new Rect(sx, ly + 13f, sw, Line), Loc.T("Cấp ") + pet.Level + " — " + pet.LevelMinutes + "/" + need + Loc.T(" phút") + (pet.Level >= _ownerLevel ? Loc.T(" (bằng cấp chủ)") : ""), _text);
		 double pct = PetLogic.DamagePercent(catalog, pet.Quality, pet.Level, 60);
		 GUI.Label(new Rect(sx, ly + 33f, sw, Line), Loc.T("Sức đánh: ") + System.Math.Round(pct, 1) + Loc.T("% công của chủ"), _text);
		 GUI.Label(new Rect(sx, ly + 53f, sw, Line), Loc.T("Điểm chiến đấu ") + pet.FightPoints + Loc.T(" · tiến hoá ") + PetLogic.EvolvePoints(pet, rules) + Loc.T(" (còn ") + PetLogic.FreePoints(pet, rules) + ")", _small);
	 }
 }

 y += preview.height + 6f;

 // Abilities, equipment and skills appear only for adults; babies and eggs go straight to the
 // buttons.
 if (pet.Stage == PetStage.Adult)
 {
	 for (int i = 0; i < 3; i++)
	 {
		 // The loop index is cast to PetAbility and also sent as Arg for AddPoint, so ability
		 // values 0 to 2 must match this order.
		 var ability = (PetAbility)(byte)i;
		 int value = pet.Ability(ability);
		 float cx = x + i * (w / 3f);
		 GUI.Label(new Rect(cx, y, w / 3f - 30f, Line), PetText.AbilityName(ability) + " " + value + "/" + rules.AbilityMax, _text);
		 GUI.Label(new Rect(cx, y + Line - 2f, w / 3f - 4f, Line), PetText.AbilityEffect(ability, value, rules), _small);
		 // The + button is enabled only while free points remain and this ability is below
		 // AbilityMax.
		 GUI.enabled = PetLogic.FreePoints(pet, rules) > 0 && value < rules.AbilityMax;
		 if (UiButton.Draw(new Rect(cx + w / 3f - 30f, y, 24f, Line), "+"))
		 {
			 Send(PetAction.AddPoint, pet.Id, (byte)i);
		 }
		 GUI.enabled = true;
	 }

	 y += 44f;

	 for (int slot = 0; slot < 4; slot++)
	 {
		 var cell = new Rect(x + slot * OwnedPitch, y, Cell, Cell);
		 // A filled slot shows quantity 1 and an empty one quantity 0; clicking an empty slot
		 // sends nothing.
		 var view = new SlotView { Kind = ItemKind.Goods, Id = pet.Equip[slot], Quantity = (ushort)(pet.Equip[slot] != 0 ? 1 : 0) };
		 if (ItemView.DrawCell(cell, view, true, false, SlotNames[slot]) && pet.Equip[slot] != 0)
		 {
			 Send(PetAction.Unequip, pet.Id, (byte)slot);
		 }
		 GUI.Label(new Rect(cell.x, cell.yMax, Cell, CellBar), SlotNames[slot], _small);
	 }

	 GUI.Label(new Rect(x + 312f, y, w - 312f, Cell), Loc.T("Bấm ô để tháo.\nMặc: \"Dùng\" món đồ pet trong túi."), _small);

	 y += Cell + CellBar + 2f;
	 // The skill list takes whatever height is left above the button row and its 8px gap.
	 var list = new Rect(x, y, w, area.height - (y - area.y) - ButtonHeight - 8f);
	 DrawSkills(list, pet, catalog);
 }

 // The button row is pinned to the bottom of the area for every stage, eggs included.
 DrawButtons(new Rect(x, area.yMax - ButtonHeight, w, ButtonHeight), pet, rules);
	 }

	 /// <summary>
	 /// Unknown skill ids are listed as "#" plus the id; the list scrolls only when its 18px rows
	 /// exceed the area.
	 /// </summary>
	 private void DrawSkills(Rect area, PetRecord pet, PetCatalog catalog)
	 {
 if (pet.Skills.Count == 0)
 {
	 GUI.Label(area, Loc.T("Chưa có kỹ năng — kỹ năng tự học khi pet lên tới cấp cần."), _small);
	 return;
 }

 float content = pet.Skills.Count * 18f;
 bool scroll = content > area.height;
 if (scroll)
 {
	 _skillScroll = TouchScroll.Begin(area, _skillScroll,
		 new Rect(area.x, area.y, area.width - Pad, content));
 }

 for (int i = 0; i < pet.Skills.Count; i++)
 {
	 PetSkillDefinition def;
	 string name = catalog.TryGetSkill(pet.Skills[i], out def) ? PetText.Skill(def, catalog.Rules) : "#" + pet.Skills[i];
	 GUI.Label(new Rect(area.x, area.y + i * 18f, area.width - 12f, 18f), "· " + name, _small);
 }

 if (scroll)
 {
	 TouchScroll.End(true);
 }
	 }

	 // Context actions for the selected pet. Releasing asks twice — a dragon
	 // you hatched is not something to lose to a stray tap.
	 private uint _armedRelease;
	 /// <summary>
	 /// A real-time deadline, so the confirm window runs on wall time whatever the game's time
	 /// scale.
	 /// </summary>
	 private float _armedUntil;

	 /// <summary>
	 /// The list is rebuilt every frame. Each lambda captures pet, carried, food and armed as they
	 /// were when it was built, so a click acts on what the button showed. Fainted pets get Revive
	 /// and Release only.
	 /// </summary>
	 private void DrawButtons(Rect row, PetRecord pet, PetRules rules)
	 {
 var buttons = new List<KeyValuePair<string, System.Action>>();

 if (!pet.Fainted)
 {
	 bool carried = pet.Carried;
		 buttons.Add(new KeyValuePair<string, System.Action>(carried ? Loc.T("Thu về") : Loc.T("Mang theo"), () => Send(carried ? PetAction.Uncarry : PetAction.Carry, pet.Id)));
 }

 if (pet.Fainted)
 {
		 buttons.Add(new KeyValuePair<string, System.Action>(Loc.T("Phục sinh (") + _revives + ")", () => Send(PetAction.Revive, pet.Id)));
 }
 else if (pet.Stage == PetStage.Baby)
 {
	 // Growth food gives the evolution points only; regular food keeps the
	 // pet fed. Offer them in that priority — the wrong one is rejected.
	 bool growth = pet.Feeding > rules.FeedMax / 2 || _normalFood == 0;
	 PetFood food = growth ? PetFood.Growth : PetFood.Regular;
	 buttons.Add(new KeyValuePair<string, System.Action>(Loc.T("Cho ăn (") + (growth ? _growthFood : _normalFood) + ")", () => Send(PetAction.Feed, pet.Id, 0, food)));

	 if (PetLogic.CanEvolve(pet, rules))
	 {
		 buttons.Add(new KeyValuePair<string, System.Action>(Loc.T("Tiến hoá"), () => Send(PetAction.Evolve, pet.Id)));
	 }
 }
 else if (pet.Stage == PetStage.Adult)
 {
		 buttons.Add(new KeyValuePair<string, System.Action>(Loc.T("Cho ăn (") + _essence + ")", () => Send(PetAction.Feed, pet.Id, 0, PetFood.Essence)));
		 buttons.Add(new KeyValuePair<string, System.Action>(Loc.T("Linh Đan (") + _expPills + ")", () => Send(PetAction.UseExp, pet.Id)));
		 buttons.Add(new KeyValuePair<string, System.Action>(Loc.T("Học sách (") + _books + ")", () => Send(PetAction.LearnBook, pet.Id)));
	 // Reset is offered only once points have been spent.
	 if (pet.AbilityTotal > 0)
	 {
			 buttons.Add(new KeyValuePair<string, System.Action>(Loc.T("Tẩy điểm (") + _resets + ")", () => Send(PetAction.ResetPoints, pet.Id)));
	 }
 }

 // A first press only arms this pet for ConfirmSeconds. A press within that time sends Release and
 // disarms; arming another pet replaces the armed one.
 bool armed = _armedRelease == pet.Id && Time.realtimeSinceStartup < _armedUntil;
		 buttons.Add(new KeyValuePair<string, System.Action>(armed ? Loc.T("Thả thật?") : Loc.T("Thả"), () =>
 {
	 if (armed)
	 {
		 Send(PetAction.Release, pet.Id);
		 _armedRelease = 0;
	 }
	 else
	 {
		 _armedRelease = pet.Id;
		 _armedUntil = Time.realtimeSinceStartup + ConfirmSeconds;
	 }
 }));

 const float gap = 6f;
 // Buttons split the row equally: with a 420px row and 5 buttons, (420 - 4 × 6) / 5 = 79.2px each.
 float width = (row.width - gap * (buttons.Count - 1)) / buttons.Count;
 for (int i = 0; i < buttons.Count; i++)
 {
	 if (UiButton.Draw(new Rect(row.x + i * (width + gap), row.y, width, row.height), buttons[i].Key))
	 {
		 buttons[i].Value();
	 }
 }
	 }

	 private void DrawPreview(Rect rect, PetRecord pet, PetCatalog catalog)
	 {
 ushort id = PetLogic.Sprite(pet, catalog);
 // Sprite id 0 falls back to the egg item icon.
 if (id == 0)
 {
	 DrawIcon(new Rect(rect.center.x - 24f, rect.center.y - 24f, Cell, Cell), ArtLibrary.Sprite("Icon/Item", EggIcon));
	 return;
 }

 // The sheet reloads only when the sprite id changes, for example on selection or evolution.
 if (_previewSprite != id)
 {
	 _previewSprite = id;
	 _preview = SheetSource.Load("Pet", id, id);
	 _previewPlayer = _preview != null ? new SheetPlayer(_preview) : null;
 }
 if (_previewPlayer == null)
 {
	 return;
 }

 int animation = Mathf.Min(1, _preview.AnimationCount - 1);
 // A fainted pet shows the first frame of the idle animation, still and at 45% alpha, instead of
 // animating.
 Sprite frame = pet.Fainted
	 ? _preview.Frame(_preview.Sheet.FrameOf(animation, 0))
	 : _previewPlayer.Tick(animation, Time.unscaledDeltaTime);
 if (frame == null)
 {
	 return;
 }

 Color keep = GUI.color;
 if (pet.Fainted)
 {
	 GUI.color = new Color(1f, 1f, 1f, 0.45f);
 }
 DrawFrame(rect, frame, SpeciesScale(id), CentreOf(_preview));
 GUI.color = keep;
	 }

	 /// <summary>
	 /// Eggs, a missing catalog and unknown species all fall back to the egg icon.
	 /// </summary>
	 private static Sprite PortraitOf(PetRecord pet, PetCatalog catalog)
	 {
 PetSpecies species;
 if (pet.IsEgg || catalog == null || !catalog.TryGetSpecies(pet.Species, out species))
 {
	 return ArtLibrary.Sprite("Icon/Item", EggIcon);
 }

 return ArtLibrary.Sprite("Icon/Item", species.Portrait);
	 }

	 // Draws a sprite's region of its sheet stretched over the rect.
	 private static void DrawIcon(Rect rect, Sprite sprite)
	 {
 if (sprite == null || sprite.texture == null)
 {
	 return;
 }

 Rect r = sprite.rect;
 var size = new Vector2(sprite.texture.width, sprite.texture.height);
 GUI.DrawTextureWithTexCoords(rect, sprite.texture,
 new Rect(r.x / size.x, r.y / size.y, r.width / size.x, r.height / size.y));
	 }

	 /// <summary>
	 /// Scale 1 is used while the catalog is not loaded.
	 /// </summary>
	 private static float SpeciesScale(ushort sprite)
	 {
 if (!PetCatalog.IsLoaded)
 {
	 return 1f;
 }

 return (float)PetCatalog.Current.SpriteScale(sprite);
	 }

	 // Offset of the pivot from the frame centre, measured once per sheet on
	 // the first frame of the idle animation.
	 private Vector2 CentreOf(SheetSource source)
	 {
 if (source == null)
 {
	 return Vector2.zero;
 }

 Vector2 centre;
 if (_centres.TryGetValue(source, out centre))
 {
	 return centre;
 }

 Sprite frame = source.Frame(source.Sheet.FrameOf(Mathf.Min(1, source.AnimationCount - 1), 0));
 centre = frame == null ? Vector2.zero
	 : new Vector2(frame.rect.width * 0.5f - frame.pivot.x, frame.pivot.y - frame.rect.height * 0.5f);
 _centres[source] = centre;
 return centre;
	 }

	 /// <summary>
	 /// Returns zero until CellFrame has created a player for this sprite.
	 /// </summary>
	 private Vector2 CellCentre(ushort sprite)
	 {
 SheetPlayer player;
 if (!_cellPlayers.TryGetValue(sprite, out player) || player == null)
 {
	 return Vector2.zero;
 }

 return CentreOf(player.Source);
	 }

	 // Screen pixels per sprite pixel at the preview box's full height.
	 private const float PreviewPixels = 1.75f;
	 private const float PreviewBox = 120f;

	 // Scales a frame relative to the box height, centres it on the box and
	 // draws it clipped to the box; the anchor never sinks below 4px above
	 // the box's bottom edge.
	 private static void DrawFrame(Rect box, Sprite frame, float speciesScale, Vector2 centre)
	 {
 float fit = PreviewPixels * box.height / PreviewBox;
 float factor = fit * speciesScale * CellBar / frame.pixelsPerUnit;
 Rect r = frame.rect;
 float width = r.width * factor;
 float height = r.height * factor;

 float cx = box.width * 0.5f - centre.x * factor;
 // Clamping y keeps the pivot at least 4px above the bottom, even when the centre offset would
 // push it lower.
 float cy = Mathf.Min(box.height - 4f, box.height * 0.5f - centre.y * factor);

 float fx = cx - frame.pivot.x * factor;
 float fy = cy - (r.height - frame.pivot.y) * factor;

 GUI.BeginGroup(box);
 DrawIcon(new Rect(fx, fy, width, height), frame);
 GUI.EndGroup();
	 }

	 /// <summary>
	 /// An empty box is drawn when max or value is zero or less; otherwise the fill is inset 1px
	 /// and clamped to full.
	 /// </summary>
	 private static void Bar(Rect rect, int value, int max, Color color)
	 {
 GUI.Box(rect, GUIContent.none);
 if (max <= 0 || value <= 0)
 {
	 return;
 }

 Color keep = GUI.color;
 GUI.color = color;
 GUI.DrawTexture(new Rect(rect.x + 1f, rect.y + 1f, (rect.width - 2f) * Mathf.Clamp01(value / (float)max),
	 rect.height - 2f), Texture2D.whiteTexture);
 GUI.color = keep;
	 }

	 /// <summary>
	 /// The split uses integer thirds: with FeedMax 200, above 133 is green, above 66 is yellow,
	 /// and the rest is red.
	 /// </summary>
	 private static Color FeedColor(int feeding, PetRules rules)
	 {
 if (feeding > rules.FeedMax * 2 / 3) return new Color(0.30f, 0.80f, 0.30f);
 if (feeding > rules.FeedMax / 3) return new Color(0.95f, 0.80f, 0.20f);
 return new Color(0.90f, 0.25f, 0.20f);
	 }

	 /// <summary>
	 /// Only adults get a note, and only when the hunger factor rounds below 100%.
	 /// </summary>
	 private static string HungerNote(PetRecord pet, PetRules rules)
	 {
 if (pet.Stage != PetStage.Adult)
 {
	 return "";
 }

 int percent = (int)System.Math.Round(PetLogic.HungerFactor(rules, pet.Feeding) * 100);
		 return percent < 100 ? Loc.T(" — đánh ") + percent + "%" : "";
	 }

	 public static Color QualityColor(int quality)
	 {
 return QualityColors[Mathf.Clamp(quality, 0, QualityColors.Length - 1)];
	 }

	 /// <summary>
	 /// _caption doubles as the built flag; every style is created in the same pass.
	 /// </summary>
	 private void EnsureStyles()
	 {
 if (_caption != null)
 {
	 return;
 }

 _caption = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, fontSize = 16 };
 _dim = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true, fontSize = 13 };
 _dim.normal.textColor = UiInk.Dim;
 _text = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
 _text.normal.textColor = UiInk.Text;
 _small = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.UpperLeft, wordWrap = true };
 _small.normal.textColor = UiInk.Dim;
 _onRow = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
 _cellText = new GUIStyle(GUI.skin.label) { fontSize = 10, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Clip };
 _cellText.normal.textColor = UiInk.Text;
 _cellMark = new GUIStyle(GUI.skin.label) { fontSize = 10, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperLeft };
 _cellMark.normal.textColor = UiInk.Good;
 _cellName = new GUIStyle(_cellText) { fontStyle = FontStyle.Bold };
 _cellName.normal.textColor = Color.white;
 _barText = new GUIStyle(_cellText) { fontStyle = FontStyle.Bold };
 _barText.normal.textColor = Color.white;
 _fuseButton = new GUIStyle(GUI.skin.button) { fontSize = 10, fontStyle = FontStyle.Bold, padding = new RectOffset(0, 0, 0, 0) };
 _fuseButton.normal.textColor = UiInk.Gold;
 _fuseButton.hover.textColor = Color.white;
	 }

	 private GUIStyle _caption;
	 private GUIStyle _dim;
	 private GUIStyle _text;
	 private GUIStyle _small;
	 private GUIStyle _onRow;
	 private GUIStyle _cellText;
	 private GUIStyle _cellMark;
	 private GUIStyle _cellName;
	 private GUIStyle _barText;
	 private GUIStyle _fuseButton;

	 // The gallery: every owned individual leads, species not yet owned
	 // follow faded; tap one to open its page.
	 private const float GridCell = 58f;
	 private const float GridGap = 6f;
	 private const float CellLabel = 14f;
	 private const float CellBar = 16f;
	 /// <summary>
	 /// 78 is cell 58 + label 14 + gap 6. Species rows use 98 to also fit the 2px gap, the 16px bar
	 /// and a wider margin.
	 /// </summary>
	 private const float OwnedPitch = 78f;
	 private const float SpeciesPitch = 98f;
	 /// <summary>
	 /// Zero means no species page is open.
	 /// </summary>
	 private byte _selectedSpecies;

	 private Vector2 _listScroll;
	 private Vector2 _skillScroll;

	 private bool _hasRequest;
	 private Request _request;
	 private bool _renaming;

	 private int _normalFood;
	 private int _growthFood;
	 private int _essence;
	 private int _revives;
	 private int _books;
	 private int _resets;
	 private int _expPills;
	 private int _ownerLevel;

	 // Item icon shown for eggs.
	 private const int EggIcon = 165;

	 // Animated preview of the selected pet's sheet.
	 private SheetSource _preview;
	 /// <summary>
	 /// The sprite id that _preview was loaded for; zero until a pet with a sheet is previewed.
	 /// </summary>
	 private ushort _previewSprite;
	 private SheetPlayer _previewPlayer;

	 // Idle frames for the portrait cells, keyed by sprite id, kept apart from
	 // _preview so the gallery does not reload it per sprite.
	 private readonly Dictionary<ushort, SheetPlayer> _cellPlayers = new Dictionary<ushort, SheetPlayer>();
	 /// <summary>
	 /// The frame count at which each sprite was last ticked, paired with the frame cached below.
	 /// </summary>
	 private readonly Dictionary<ushort, int> _cellTicked = new Dictionary<ushort, int>();
	 private readonly Dictionary<ushort, Sprite> _cellFrames = new Dictionary<ushort, Sprite>();
	 /// <summary>
	 /// Keyed by source object, so the gallery's and the preview's loads of one sprite are each
	 /// measured once.
	 /// </summary>
	 private readonly Dictionary<SheetSource, Vector2> _centres = new Dictionary<SheetSource, Vector2>();
   }
}
