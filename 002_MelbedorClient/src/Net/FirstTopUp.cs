/*
 * Holds the data shape of the first-top-up reply and pure helpers that turn it into what the UI
 * shows: whether the offer button appears, the reward rows, and the spend threshold line. Every
 * helper accepts a null DTO and returns a hidden button, an empty list, or an empty string.
 */
using System;
using System.Collections.Generic;
using Melbedor.Client.View.Framework;
using Melbedor.Shared;
using Melbedor.Shared.Items;
using Melbedor.Shared.Localization;

namespace Melbedor.Client.Net
{
    /// <summary>
    /// `GET /first-topup` — the advertisement for the one-time first-top-up bundle.
    /// </summary>
    [Serializable]
    public class FirstTopUpItemDto
    {
        public string key;
        public int count;
    }

    [Serializable]
    public class FirstTopUpDto
    {
        /// <summary>
        /// `granted` combines with `enabled` in `ShowButton` to hide the offer once it has been
        /// received.
        /// </summary>
        public bool enabled;
        public bool granted;
        public long minVnd;
        public long gold;
        public long gems;
        public FirstTopUpItemDto[] items;
    }

    /// <summary>
    /// The presentation half, testable without a client.
    /// </summary>
    public static class FirstTopUpState
    {
        /// <summary>
        /// A null DTO, such as one from a failed fetch, hides the button.
        /// </summary>
        public static bool ShowButton(FirstTopUpDto dto)
        {
            return dto!=null&&dto.enabled&&!dto.granted;
        }

        public static List<FirstTopUpRow> Rows(FirstTopUpDto dto)
        {
            var rows=new List<FirstTopUpRow>();
            if(dto==null)
                return rows;

            // Gold leads, then gems, then the items in the order the config gave them.
            if(dto.gold>0)
                rows.Add(new FirstTopUpRow{Kind=FirstTopUpRowKind.Gold,Key="",Count=dto.gold});
            if(dto.gems>0)
                rows.Add(new FirstTopUpRow{Kind=FirstTopUpRowKind.Gems,Key="",Count=dto.gems});

            if(dto.items!=null)
            {
                foreach(var item in dto.items)
                {
                    // Entries that are null, have no key, or have a count of zero or less are
                    // skipped. For example, gold 0, gems 50 and items `[{a,2},{"",1}]` give two
                    // rows: Gems 50, then item `a` ×2.
                    if(item==null||string.IsNullOrEmpty(item.key)||item.count<=0)
                        continue;
                    rows.Add(new FirstTopUpRow
                    {
                        Kind=FirstTopUpRowKind.Item,
                        Key=item.key,
                        Count=item.count,
                    });
                }
            }
            return rows;
        }

        public static string Threshold(FirstTopUpDto dto)
        {
            // Returns an empty string when `minVnd` is zero or negative, so the caller can hide
            // the line.
            return dto!=null&&dto.minVnd>0
                ?Loc.T("Nạp từ ")+Money.Format(dto.minVnd)+
                    Loc.T(" đ — nhận một lần cho nhân vật này")
                :"";
        }
    }
}
