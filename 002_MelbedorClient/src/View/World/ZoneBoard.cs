/*
 * Holds the last zone list the server sent for one map, plus the timing the caller needs around
 * it. NeedsRefresh and MarkRequested limit requests to one per RefreshSeconds, and MarkRejected
 * with IsRejected flag a refused zone for RejectHighlightSeconds. Apply replaces the whole
 * snapshot and drops any rejection, while Forget also clears the request time. No clock is read
 * here; every time is passed in by the caller.
 */
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.World
{
    /// <summary>Bang cac khu cua map hien tai theo lan tra loi gan nhat cua server.
    /// Chi hoi lai server sau <see cref="RefreshSeconds"/> giay.</summary>
    public sealed class ZoneBoard
    {
        public const float RefreshSeconds = 5f;
        public const float RejectHighlightSeconds = 3f;

        /// <summary>
        /// One shared empty array, so Rows is never null.
        /// </summary>
        private static readonly ZoneListEntry[] NoRows = new ZoneListEntry[0];

        public string MapKey { get; private set; } = "";
        public string MapDisplayName { get; private set; } = "";
        public int CurrentIndex { get; private set; }
        public bool HasData { get; private set; }
        public ZoneListEntry[] Rows { get { return _rows; } }
        public int Count { get { return _rows.Length; } }

        #region Lifecycle
        /// <summary>True khi bang giu du lieu cua dung map nay.</summary>
        public bool DescribesMap(string mapKey)
        {
            return HasData && MapKey == mapKey;
        }

        /// <summary>
        /// Null strings become empty and null rows become NoRows. _requestedAt is left alone, so
        /// the refresh throttle keeps counting from the last request.
        /// </summary>
        public void Apply(string mapKey, string mapDisplayName, int currentIndex, ZoneListEntry[] rows)
        {
            MapKey = mapKey ?? "";
            MapDisplayName = mapDisplayName ?? "";
            CurrentIndex = currentIndex;
            _rows = rows ?? NoRows;
            HasData = true;
            _rejectedZone = -1;
        }

        /// <summary>Quen sach, de lan mo sau hoi lai tu dau.</summary>
        public void Forget()
        {
            MapKey = "";
            MapDisplayName = "";
            CurrentIndex = 0;
            _rows = NoRows;
            HasData = false;
            _requestedAt = -1f;
            _rejectedZone = -1;
        }
        #endregion

        #region Request
        /// <summary>
        /// True when no request has been made (-1) or 5 s have passed: a request at 10.0 gives
        /// false at 14.9 and true at 15.0.
        /// </summary>
        public bool NeedsRefresh(float now)
        {
            return _requestedAt < 0f || now - _requestedAt >= RefreshSeconds;
        }

        public void MarkRequested(float now)
        {
            _requestedAt = now;
        }

        public void MarkRejected(int zoneIndex, float now)
        {
            _rejectedZone = zoneIndex;
            _rejectedAt = now;
        }

        public bool IsRejected(int zoneIndex, float now)
        {
            // Zone indexes of 0 or less are never highlighted. A rejection at 20.0 stays
            // highlighted until just before 23.0.
            return _rejectedZone > 0 && _rejectedZone == zoneIndex && now - _rejectedAt < RejectHighlightSeconds;
        }

        public bool IsCurrent(int zoneIndex)
        {
            return HasData && zoneIndex == CurrentIndex;
        }

        /// <summary>True khi ngoai khu hien tai con khu khac de den.</summary>
        public bool HasSomewhereToGo
        {
            get
            {
                // False on an empty list; true as soon as any row has an index other than the
                // current one.
                for (int i = 0; i < _rows.Length; i++)
                {
                    if (_rows[i].Index != CurrentIndex) return true;
                }
                return false;
            }
        }
        #endregion

        #region Labels
        /// <summary>Dong tren dau bang: "Cap Duong — 4 khu dang mo".</summary>
        public string Summary
        {
            get
            {
                return HasData ? MapDisplayName + " — " + _rows.Length + Loc.T(" khu đang mở") : Loc.T("đang hỏi server...");
            }
        }

        /// <summary>Loi bao khi map khong co khu nao khac de den.</summary>
        public string NothingElseText
        {
            get
            {
                // Gives text only when data exists and there is nowhere else to go; it then tells
                // an empty list apart from a single open zone.
                if (!HasData) return "";
                if (HasSomewhereToGo) return "";
                return _rows.Length == 0 ? Loc.T("Server chưa báo khu nào — thử lại sau một nhịp.") : Loc.T("Map này chỉ đang mở một khu, nên mọi người ở đây đều gặp được nhau.");
            }
        }
        #endregion

        public static string ZoneName(int index)
        {
            return "khu " + index;
        }

        public static string PlayerText(int playerCount)
        {
            return playerCount + Loc.T(" người");
        }

        public static string DoorLabel(ZoneDoorState door)
        {
            switch (door)
            {
                case ZoneDoorState.Open: return Loc.T("mở");
                case ZoneDoorState.PartyOnly: return Loc.T("chỉ tổ đội");
                case ZoneDoorState.Full: return Loc.T("đầy");
                default: return "?";
            }
        }

        /// <summary>Thong bao khi xac nhan gui di ma server tu choi.</summary>
        public static string Describe(TravelRejection reason, int zoneIndex)
        {
            // A positive index names the zone; any other value uses a generic phrase.
            string zone = zoneIndex > 0 ? Loc.T("Khu ") + zoneIndex : Loc.T("Khu đó");
            switch (reason)
            {
                case TravelRejection.NoSuchZone:
                    return zone + Loc.T(" không còn mở. Bảng vừa rồi đã cũ — thử lại.");
                case TravelRejection.ZoneFull:
                    return zone + Loc.T(" không còn chỗ cho người đi một mình.");
                case TravelRejection.OtherMap:
                    return zone + Loc.T(" thuộc map khác. Sang map khác phải đi qua cổng.");
                case TravelRejection.SameZone:
                    return Loc.T("Bạn đang đứng ở ") + (zoneIndex > 0 ? "khu " + zoneIndex : Loc.T("chính khu đó")) + Loc.T(" rồi.");
                case TravelRejection.LevelTooLow:
                    return Loc.T("Chưa đủ cấp để qua cổng này.");
                case TravelRejection.GateSealed:
                    return Loc.T("Cổng còn đóng — hạ quái giữ cổng trước.");
                case TravelRejection.NeedTicket:
                    return Loc.T("Cần Đá dịch chuyển (mua ở Thần Y) để dịch chuyển.");
                case TravelRejection.NotFromHere:
                    return Loc.T("Bản đồ hiện tại không thể sử dụng tính năng này.");
                case TravelRejection.NoSuchPlace:
                    return Loc.T("Không dịch chuyển tới đó được.");
                default:
                    return Loc.T("Server từ chối lần đi vừa rồi.");
            }
        }

        #region State
        private ZoneListEntry[] _rows = NoRows;
        private float _requestedAt = -1f;
        private int _rejectedZone = -1;
        private float _rejectedAt = -1f;
        #endregion
    }
}
