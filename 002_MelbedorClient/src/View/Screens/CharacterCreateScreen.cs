/*
 * Draws a Unity immediate-mode GUI screen for creating a character. Draw runs on every GUI event:
 * it builds styles once, copies the faction and visible base-class lists from the loaded
 * IdCatalog, then lays out a preview, a name field, three wrap-around selectors and a description
 * box inside a card that shrinks to fit the safe area. Buttons only set latched flags, which the
 * owner reads once each through TakeSubmit, TakeReload and TakeCancel, along with the chosen
 * values. The first full draw picks a random selection. Repaint events then fill the portrait
 * cache one look at a time, starting with the nearest variants.
 */
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Social;

namespace Melbedor.Client.View.Screens
{
    /// Màn tạo nhân vật: tên, phe, giới tính, nghề gốc, kèm ảnh xem trước.
    public sealed class CharacterCreateScreen
    {
        /// <summary>
        /// Width is the widest the card may be. Row is both the row height and the square size of
        /// each arrow button.
        /// </summary>
        private const float Width = 640f;
        private const float Row = 30f;
        private const float Pad = 14f;
        private const float Preview = 200f;
        private const float DescHeight = 112f;
        private const float PreviewScale = 2f;

        /// <summary>
        /// Shared by FieldFocus and SetNextControlName, so GetNameOfFocusedControl can tell when
        /// the name box has keyboard focus.
        /// </summary>
        private const string NameField = "CharacterName";

        private string _name = "";
        private Sex _sex = Sex.Male;
        /// <summary>
        /// Both indices go straight into the lists in Draw and Describe, so they must stay in
        /// range. Randomise and Cycle keep them within 0..Count-1.
        /// </summary>
        private int _factionIndex;
        private int _baseClassIndex;
        /// <summary>
        /// Chooses which text Describe shows in the description box.
        /// </summary>
        private Field _focusRow;
        /// <summary>
        /// Focus state from the previous event, so only the moment the name box gains focus
        /// switches the description.
        /// </summary>
        private bool _nameWasFocused;
        /// <summary>
        /// Set once Randomise has run. Reset and the random button clear it to force a new pick.
        /// </summary>
        private bool _randomised;

        /// <summary>
        /// Latched requests, cleared only when the matching Take method reads them.
        /// </summary>
        private bool _submitted;
        private bool _cancelled;
        private bool _reloadRequested;

        /// <summary>Đang gửi yêu cầu tạo và chờ phản hồi: khoá thao tác.</summary>
        public bool Busy { get; set; }

        private readonly FieldFocus _focus = new FieldFocus(new[] { NameField });

        private readonly CharacterPortrait _portrait = new CharacterPortrait(true);
        /// <summary>
        /// Set when a full sweep finds nothing left to bake. _nextPrebakeAt throttles retries after
        /// a failed bake.
        /// </summary>
        private bool _allPrebaked;
        private float _nextPrebakeAt;

        /// <summary>
        /// Filled once by EnsureCatalog. Hidden base classes are left out.
        /// </summary>
        private readonly List<IdEntry<FactionId>> _factions = new List<IdEntry<FactionId>>();
        private readonly List<IdEntry<BaseClassId>> _baseClasses = new List<IdEntry<BaseClassId>>();

        private GUIStyle _titleStyle, _errorStyle, _labelStyle, _valueStyle, _descStyle, _countStyle;

        private Texture _arrow;
        private Texture _pedestal;

        /// <summary>
        /// Trimmed for the caller, while validation in Draw uses CharacterNameRules.Normalize
        /// instead.
        /// </summary>
        public string CharacterName => _name.Trim();
        public Sex Sex => _sex;
        public string SexKey => SexNames.Key(_sex);

        /// <summary>
        /// Falls back to an empty string while the list is empty, e.g. before the catalog has
        /// loaded.
        /// </summary>
        public string FactionKey => _factionIndex >= 0 && _factionIndex < _factions.Count
            ? _factions[_factionIndex].Key : "";

        public string BaseClassKey => _baseClassIndex >= 0 && _baseClassIndex < _baseClasses.Count
            ? _baseClasses[_baseClassIndex].Key : "";

        /// <summary>
        /// Keeps the typed name, the selections and any pending flags. Clearing _randomised makes
        /// the next full Draw pick a fresh random faction, class and sex.
        /// </summary>
        public void Reset()
        {
            _focus.Reset();
            Busy = false;
            _randomised = false;
            _focusRow = Field.Name;
            _nameWasFocused = false;
        }

        /// <summary>
        /// Frees the cached portraits. Clearing _allPrebaked lets later draws start prebaking
        /// again.
        /// </summary>
        public void Release()
        {
            _portrait.Dispose();
            _allPrebaked = false;
        }

        /// <summary>
        /// Returns true once per press and then clears the flag, so the owner handles each request
        /// only once.
        /// </summary>
        public bool TakeSubmit() { if (!_submitted) { return false; } _submitted = false; return true; }

        public bool TakeReload() { if (!_reloadRequested) { return false; } _reloadRequested = false; return true; }

        public bool TakeCancel() { if (!_cancelled) { return false; } _cancelled = false; return true; }

        /// <summary>
        /// A non-empty message is shown in the error style under the title and adds 40 units to the
        /// card height.
        /// </summary>
        public void Draw(string message)
        {
            EnsureStyles();
            EnsureCatalog();
            UiScale.Apply();
            var safe = UiScale.SafeArea;
            bool hasMessage = !string.IsNullOrEmpty(message);

            // Chiều cao tự nhiên: tiêu đề, thông báo, ảnh xem trước, mô tả, hàng nút.
            float natural = 60f + (hasMessage ? 40f : 0f) + Mathf.Max(Preview, 168f) + 10f + DescHeight + 12f + Row + 6f;
            // Without a message the natural height is 60+200+10+112+12+30+6 = 430. With a safe
            // height of 400, shrink = 392/430 ≈ 0.91. When there is enough room, shrink stays at
            // 1.
            float shrink = Mathf.Min(1f, (safe.height - 8f) / natural);
            // Không đủ chỗ thì thu nhỏ cả màn qua ma trận GUI.
            if (shrink < 1f)
            {
                var combined = UiScale.Factor * shrink;
                // Multiplies in UiScale.Factor because Matrix4x4.Scale replaces the whole GUI
                // matrix.
                GUI.matrix = Matrix4x4.Scale(new Vector3(combined, combined, 1f));
                // Converts the safe area into the shrunken coordinate space so the card still
                // centres on screen.
                safe = new Rect(safe.x / shrink, safe.y / shrink, safe.width / shrink, safe.height / shrink);
            }
            float width = Mathf.Min(Width, safe.width - 20f);
            // The card is centred vertically, but its top is never placed above the safe area.
            var card = new Rect(safe.x + (safe.width - width) * 0.5f, safe.y + Mathf.Max(0f, (safe.height - natural) * 0.5f), width, natural);
            GUI.Box(card, GUIContent.none);
            float x = card.x + Pad, w = card.width - Pad * 2f;
            float y = card.y + Pad;

            GUI.Label(new Rect(x, y, w, 28f), Loc.T("Tạo nhân vật"), _titleStyle);
            y += 32f;
            if (hasMessage)
            {
                GUI.Label(new Rect(x, y, w, 36f), message, _errorStyle);
                y += 40f;
            }

            // Returns before Randomise and the selectors, because an empty list would give invalid
            // indices.
            if (_factions.Count == 0 || _baseClasses.Count == 0)
            {
                GUI.Label(new Rect(x, y, w, 60f), Loc.T("Chưa nạp được bảng nghề từ máy chủ."), _errorStyle);
                y += 66f;
                GUI.enabled = !Busy;
                // Retrying is disabled while Busy and only raises _reloadRequested for the owner.
                if (GUI.Button(new Rect(x, y, w, Row), Busy ? Loc.T("Đang kết nối lại...") : Loc.T("Thử kết nối lại"))) { _reloadRequested = true; }
                GUI.enabled = true;
                if (GUI.Button(new Rect(x, card.yMax - Pad - Row, w, Row), Loc.T("Quay lại"))) { _cancelled = true; }
                return;
            }

            // Does nothing after the first call, so the selection stays stable across events.
            Randomise();
            // Mặc định ngẫu nhiên: vào là đã có hình nhân vật, đổi lựa chọn là ảnh đổi theo ngay
            var previewRect = new Rect(x, y, Preview, Preview);
            GUI.Box(previewRect, GUIContent.none);
            if (_pedestal != null)
            {
                GUI.DrawTexture(new Rect(previewRect.x + 20f, previewRect.yMax - 56f, previewRect.width - 40f, 46f), _pedestal, ScaleMode.ScaleToFit);
            }
            _portrait.Render(AvatarPreview.Look(FactionKey, BaseClassKey, SexKey), true);
            _portrait.DrawAnchored(previewRect, PreviewScale, Row);
            // Prebaking only on Repaint events limits the work to at most one bake per repaint,
            // not one per layout or input event.
            if (Event.current.type == EventType.Repaint) { PrebakeNext(); }

            float infoX = x + Preview + 16f, infoW = w - Preview - 16f;
            float infoY = y;
            _focus.Begin();
            FocusableRow(new Rect(infoX, infoY, infoW, Row), Field.Name, Loc.T("Tên"));
            var nameRect = new Rect(infoX + 90f, infoY, infoW - 90f, Row);
            // A click inside the name box also switches the description to the name hint.
            if (Event.current.type == EventType.MouseDown && nameRect.Contains(Event.current.mousePosition)) { _focusRow = Field.Name; }
            GUI.SetNextControlName(NameField);
            // The 24 here matches the upper length given in the name hint from Describe.
            _name = UiInput.Text(nameRect, _name, 24);
            infoY += 42f;
            _focus.End();
            // Khi ô tên nhận tiêu điểm bàn phím thì phần mô tả chuyển sang dòng tên
            bool nameFocused = GUI.GetNameOfFocusedControl() == NameField;
            // Reacting only when focus arrives lets the player click another label while the name
            // box still holds focus.
            if (nameFocused && !_nameWasFocused) { _focusRow = Field.Name; }
            _nameWasFocused = nameFocused;
            // The value text is read with the old index, so an arrow press shows its new value
            // from the next event on.
            _factionIndex = Cycle(new Rect(infoX, infoY, infoW, Row), Field.Faction, Loc.T("Phe"), _factionIndex, _factions.Count, _factions[_factionIndex].DisplayName);
            infoY += 42f;
            // Sex is mapped to index 0 or 1 so it can reuse Cycle with a count of 2.
            int sexIndex = _sex == Sex.Female ? 1 : 0;
            sexIndex = Cycle(new Rect(infoX, infoY, infoW, Row), Field.Sex, Loc.T("Giới tính"), sexIndex, 2, SexNames.DisplayName(sexIndex == 1 ? Sex.Female : Sex.Male));
            _sex = sexIndex == 1 ? Sex.Female : Sex.Male;
            infoY += 42f;
            _baseClassIndex = Cycle(new Rect(infoX, infoY, infoW, Row), Field.Class, Loc.T("Nghề"), _baseClassIndex, _baseClasses.Count, _baseClasses[_baseClassIndex].DisplayName);
            infoY += 42f;
            // Clears the guard first so Randomise really picks again. The typed name is kept.
            if (GUI.Button(new Rect(infoX + 90f, infoY, infoW - 90f, 24f), Loc.T("Ngẫu nhiên"))) { _randomised = false; Randomise(); }

            // Moves past the taller column: the preview (200) or the four 42-unit info rows (168).
            y += Mathf.Max(Preview, 168f) + 10f;
            var descRect = new Rect(x, y, w, DescHeight);
            GUI.Box(descRect, GUIContent.none);
            GUI.Label(new Rect(descRect.x + 10f, descRect.y + 6f, descRect.width - 20f, descRect.height - 12f), Describe(), _descStyle);
            y += DescHeight + 12f;

            // Create stays disabled while Busy or while the normalized name fails
            // CharacterNameRules. Back is disabled only while Busy.
            bool valid = !Busy && CharacterNameRules.IsValid(CharacterNameRules.Normalize(_name));
            float half = (w - 10f) * 0.5f;
            GUI.enabled = valid;
            if (GUI.Button(new Rect(x, y, half, Row), Loc.T("Tạo nhân vật"))) { _submitted = true; }
            GUI.enabled = !Busy;
            if (GUI.Button(new Rect(x + half + 10f, y, half, Row), Loc.T("Quay lại"))) { _cancelled = true; }
            GUI.enabled = true;

            // Trong lúc chờ máy chủ trả lời thì phủ lớp che để chặn nhấp lặp lại
            if (Busy)
            {
                // Dividing by shrink makes the overlay cover the whole screen even under the extra
                // shrink scale.
                LoadingSpinner.DrawOverlay(new Rect(0, 0, UiScale.Width / shrink, UiScale.Height / shrink), Loc.T("Đang tạo nhân vật..."), true);
            }
        }

        /// <summary>Nhãn dòng có thể nhấp: chọn dòng đó để hiện mô tả, dòng đang chọn được tô màu.</summary>
        private void FocusableRow(Rect row, Field field, string label)
        {
            // The colour is restored so the highlight tints only this label.
            Color saved = GUI.color;
            if (_focusRow == field) { GUI.color = new Color(1.0f, 0.85f, 0.45f); }
            // Drawn as a button in the label style so that clicking the label selects the row.
            if (GUI.Button(new Rect(row.x, row.y, 84f, row.height), label, _labelStyle)) { _focusRow = field; }
            GUI.color = saved;
        }

        /// <summary>Một dòng chọn vòng: nhãn, mũi tên trái/phải, giá trị và số thứ tự trên tổng.</summary>
        private int Cycle(Rect row, Field field, string label, int index, int count, string value)
        {
            FocusableRow(row, field, label);
            var leftRect = new Rect(row.x + 90f, row.y, Row, row.height);
            var rightRect = new Rect(row.xMax - Row, row.y, Row, row.height);
            var valueRect = new Rect(leftRect.xMax + 4f, row.y, rightRect.x - leftRect.xMax - 8f, row.height);
            // Wraps around in both directions: with count 3, left from 0 gives (0+3-1)%3 = 2, and
            // right from 2 gives 0.
            if (ArrowButton(leftRect, true)) { index = (index + count - 1) % count; _focusRow = field; }
            if (ArrowButton(rightRect, false)) { index = (index + 1) % count; _focusRow = field; }
            GUI.Box(valueRect, GUIContent.none);
            if (GUI.Button(valueRect, value, _valueStyle)) { _focusRow = field; }
            // The position counter is 1-based, e.g. "1/3".
            GUI.Label(new Rect(valueRect.xMax - 40f, valueRect.y, 36f, valueRect.height), (index + 1) + "/" + count, _countStyle);
            return index;
        }

        /// <summary>Nút mũi tên: dùng ảnh nếu có, không thì dùng ký tự.</summary>
        private bool ArrowButton(Rect rect, bool pointsLeft)
        {
            // Uses an empty caption when the texture exists, because the texture is drawn over the
            // button.
            bool pressed = GUI.Button(rect, _arrow == null ? (pointsLeft ? "<" : ">") : "");
            if (_arrow != null)
            {
                // A UV rect with width -1 flips the same texture horizontally for the right arrow.
                GUI.DrawTextureWithTexCoords(new Rect(rect.center.x - 5f, rect.center.y - 8f, 10f, 16f), _arrow,
                    pointsLeft ? new Rect(0f, 0f, 1f, 1f) : new Rect(1f, 0f, -1f, 1f));
            }
            return pressed;
        }

        /// <summary>
        /// Builds the description from _focusRow. Name is the default case, covering the row's
        /// initial state.
        /// </summary>
        private string Describe()
        {
            switch (_focusRow)
            {
                // Both faction and class text use the live indices, so the description follows
                // arrow presses immediately.
                case Field.Faction: return _factions[_factionIndex].DisplayName + "\n" + _factions[_factionIndex].Description;
                case Field.Sex: return Loc.T("Mời lựa chọn giới tính. Giới tính chỉ đổi dáng nhân vật, không đổi chỉ số.");
                case Field.Class: return _baseClasses[_baseClassIndex].DisplayName + "\n" + _baseClasses[_baseClassIndex].Description + "\n" + AdvancePreview();
                default:
                    return Loc.T("Tên nhân vật dài ") + 5 + "–" + 24
                        + Loc.T(" ký tự, chỉ gồm chữ, số và dấu cách đơn. Tên không đổi được sau khi tạo.");
            }
        }

        /// <summary>Vũ khí và các nghề cấp sau mà nghề gốc này mở ra; ghi vũ khí riêng từng nghề nếu chúng khác nhau.</summary>
        private string AdvancePreview()
        {
            // Returns an empty string if the faction or base class key is not found in the
            // catalog, or if the pair has no roles.
            IdCatalog catalog = IdCatalog.Current;
            IdEntry<FactionId> faction;
            if (!catalog.Factions.TryByKey(FactionKey, out faction)) { return ""; }
            IdEntry<BaseClassId> baseClass;
            if (!catalog.BaseClasses.TryByKey(BaseClassKey, out baseClass)) { return ""; }
            List<RoleDefinition> roles = catalog.RolesOf(faction.Id, baseClass.Id);
            if (roles.Count == 0) { return ""; }
            // Collects every weapon once, in the order first seen across the roles.
            var weaponList = new List<WeaponType>();
            var perRole = new string[roles.Count];
            bool differs = false;
            for (int i = 0; i < roles.Count; i++)
            {
                IReadOnlyList<WeaponType> weapons = roles[i].Weapons;
                var parts = new string[weapons.Count];
                for (int w = 0; w < weapons.Count; w++)
                {
                    parts[w] = catalog.Weapons.DisplayName(weapons[w]);
                    if (!weaponList.Contains(weapons[w])) { weaponList.Add(weapons[w]); }
                }
                perRole[i] = string.Join(", ", parts);
                // Each role is compared with the first role. For example, A with Sword and B with
                // Sword, Bow sets differs, giving "Sword, Bow" and "A (Sword) · B (Sword, Bow)".
                if (i > 0 && perRole[i] != perRole[0]) { differs = true; }
            }
            var weaponNames = new string[weaponList.Count];
            for (int i = 0; i < weaponList.Count; i++) { weaponNames[i] = catalog.Weapons.DisplayName(weaponList[i]); }
            var roleParts = new string[roles.Count];
            for (int i = 0; i < roles.Count; i++) { roleParts[i] = roles[i].DisplayName + (differs ? " (" + perRole[i] + ")" : ""); }
            return Loc.T("Vũ khí: ") + string.Join(", ", weaponNames)
                + Loc.T("\nCấp ") + catalog.ClassAdvanceLevel + Loc.T(" chọn một trong: ") + string.Join(" · ", roleParts);
        }

        /// <summary>Chọn ngẫu nhiên phe, nghề và giới tính một lần; sau đó giữ nguyên cho tới khi được yêu cầu lại.</summary>
        private void Randomise()
        {
            // Runs once until _randomised is cleared by Reset or the random button.
            if (_randomised) { return; }
            _randomised = true;
            // Random.Range with int bounds excludes the upper bound, so the index is valid
            // whenever the list is non-empty.
            _factionIndex = Random.Range(0, _factions.Count);
            _baseClassIndex = Random.Range(0, _baseClasses.Count);
            _sex = Random.value < 0.5f ? Sex.Male : Sex.Female;
        }

        /// <summary>Dựng trước tối đa một ảnh mỗi lần gọi: ưu tiên các tổ hợp kề lựa chọn hiện tại, rồi lần lượt mọi tổ hợp.</summary>
        private void PrebakeNext()
        {
            // Skips when everything is baked or while waiting after a failed bake.
            if (_allPrebaked || Time.unscaledTime < _nextPrebakeAt) { return; }
            int factionCount = _factions.Count;
            int baseClassCount = _baseClasses.Count;
            int currentSex = _sex == Sex.Female ? 1 : 0;
            // Tries the neighbours first: the other sex, then the next and previous faction, then
            // the next and previous class. TryPrebake returns true whenever it attempted a bake,
            // so each call does at most one.
            if (TryPrebake(_factionIndex, 1 - currentSex, _baseClassIndex)
                || TryPrebake((_factionIndex + 1) % factionCount, currentSex, _baseClassIndex)
                || TryPrebake((_factionIndex + factionCount - 1) % factionCount, currentSex, _baseClassIndex)
                || TryPrebake(_factionIndex, currentSex, (_baseClassIndex + 1) % baseClassCount)
                || TryPrebake(_factionIndex, currentSex, (_baseClassIndex + baseClassCount - 1) % baseClassCount))
            {
                return;
            }
            // Full sweep over every faction, sex and class. Reaching the end means each
            // combination either has no look or is already baked.
            for (int faction = 0; faction < factionCount; faction++)
            {
                for (int sex = 0; sex < 2; sex++)
                {
                    for (int baseClass = 0; baseClass < baseClassCount; baseClass++)
                    {
                        if (TryPrebake(faction, sex, baseClass)) { return; }
                    }
                }
            }
            _allPrebaked = true;
        }

        private bool TryPrebake(int faction, int sex, int baseClass)
        {
            // A combination with no look is skipped, and so is one already in the portrait cache.
            AvatarLook? look = AvatarPreview.Look(_factions[faction].Key, _baseClasses[baseClass].Key, SexNames.Key(sex == 1 ? Sex.Female : Sex.Male));
            if (!look.HasValue || _portrait.IsBaked(look.Value)) { return false; }
            // A failed bake delays the next attempt by 0.5 s of unscaled time but still counts as
            // this call's single attempt.
            if (!_portrait.Prebake(look.Value)) { _nextPrebakeAt = Time.unscaledTime + 0.5f; }
            return true;
        }

        private void EnsureCatalog()
        {
            // Copies the lists only once, and only after the catalog has loaded. While it has not,
            // the retry panel is shown.
            if (_factions.Count > 0 || !IdCatalog.IsLoaded) { return; }
            foreach (IdEntry<FactionId> entry in IdCatalog.Current.Factions.All()) { _factions.Add(entry); }
            foreach (IdEntry<BaseClassId> entry in IdCatalog.Current.BaseClasses.All())
            {
                if (!entry.Hidden) { _baseClasses.Add(entry); }
            }
        }

        private void EnsureStyles()
        {
            // _titleStyle acts as the marker that all styles and textures have been built.
            if (_titleStyle != null) { return; }
            _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            _titleStyle.normal.textColor = new Color(1.0f, 0.86f, 0.5f);
            _errorStyle = new GUIStyle(GUI.skin.label) { wordWrap = true };
            _errorStyle.normal.textColor = new Color(1.0f, 0.55f, 0.5f);
            _labelStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
            _labelStyle.normal.textColor = new Color(0.9f, 0.78f, 0.55f);
            _labelStyle.hover.textColor = Color.white;
            _valueStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            _valueStyle.normal.textColor = Color.white;
            _countStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight, fontSize = 12 };
            _countStyle.normal.textColor = new Color(0.8f, 0.75f, 0.65f);
            _descStyle = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 14 };
            _descStyle.normal.textColor = new Color(0.95f, 0.9f, 0.8f);

            // Both textures are optional. Without them the arrows fall back to "<" and ">" and no
            // pedestal is drawn.
            Sprite triangle = ArtLibrary.Bundled("Ui/Login", "triangle");
            if (triangle != null) { _arrow = triangle.texture; }
            Sprite mirror = ArtLibrary.Bundled("Ui/Login", "mirror");
            if (mirror != null) { _pedestal = mirror.texture; }
        }

        /// <summary>
        /// Rows that can be selected to drive the description text.
        /// </summary>
        private enum Field { Name, Faction, Sex, Class }
    }
}
