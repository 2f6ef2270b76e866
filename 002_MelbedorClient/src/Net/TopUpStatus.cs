using System;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Localization;

namespace Melbedor.Client.Net
{
    /// <summary>
    /// Kept separate so the poll/expiry/error logic is testable without a scene.
    /// </summary>
    public static class TopUpStatus
    {
        public const float PollSeconds=3f;

        /// <summary>
        /// `secondsLeft` is stamped at fetch and counts down on the client. Polling continues
        /// for this long past zero, since the server may still confirm after the local expiry.
        /// </summary>
        public const int PollGraceSeconds=600;

        public static bool IsFinal(string status)
        {
            // `expired` is deliberately not final: a late transfer can still be confirmed, so
            // polling goes on through the grace period.
            return status=="delivered"||status=="on_hold";
        }

        public static int SecondsLeftNow(int secondsLeftAtFetch,float secondsSinceFetch)
        {
            // Floored, then clamped at 0: 300 s at fetch with 0.6 s elapsed shows 299.
            var left=(int)Math.Floor(secondsLeftAtFetch-secondsSinceFetch);
            return left<0?0:left;
        }

        public static bool ShouldPoll(string status,float secondsSinceFetch,int secondsLeftAtFetch)
        {
            if(IsFinal(status))
                return false;
            // With 900 s left at fetch, polling stops once more than 1500 s have passed since that
            // fetch.
            return secondsSinceFetch<=secondsLeftAtFetch+PollGraceSeconds;
        }

        public static string Describe(string status,int secondsLeftNow)
        {
            switch(status)
            {
                case "pending":
                    // Shown as mm:ss, so 125 s reads "02:05"; minutes take a third digit from 6000
                    // s up.
                    var left=secondsLeftNow<0?0:secondsLeftNow;
                    return Loc.T("Quét mã để chuyển khoản — còn ")+(left/60).ToString("00")+":"+
                        (left%60).ToString("00");
                case "delivered":
                    return Loc.T("Thành công! Ngọc đã gửi vào Hộp thư");
                case "expired":
                    return Loc.T("Mã đã hết hạn. Nếu bạn ĐÃ chuyển đúng số tiền, ngọc vẫn sẽ về Hộp thư.");
                case "on_hold":
                    return Loc.T("Đơn đang được kiểm tra — liên hệ hỗ trợ kèm mã đơn.");
                default:
                    return Loc.T("Đang kiểm tra…");
            }
        }

        public static string AmountLine(long amountVnd)
        {
            return Loc.T("Số tiền: ")+Money.Format(amountVnd)+Loc.T(" đ (chuyển ĐÚNG số này)");
        }

        public static string ContentLine(string payCode)
        {
            return Loc.T("Nội dung: ")+payCode+Loc.T(" (nhập ĐÚNG, không thêm bớt)");
        }

        /// <summary>
        /// Maps the server's rejection codes so each 4xx reads by what the player should DO,
        /// not by its HTTP status.
        /// </summary>
        public static string ErrorText(long httpStatus,string code)
        {
            // Status 0 means no HTTP response at all, so there is no code to map and it is checked
            // first.
            if(httpStatus==0)
                return Loc.T("Không kết nối được máy chủ. Thử lại sau.");

            // The codes are the `error` field that `AuthApi.ErrorCodeOf` extracts; "" or an
            // unknown code falls through.
            switch(code)
            {
                case "payments_disabled":
                    return Loc.T("Cổng nạp tạm đóng");
                case "too_many_open":
                    return Loc.T("Bạn đang có quá nhiều đơn chưa thanh toán. Đợi đơn cũ hết hạn rồi tạo đơn mới.");
                case "rate_limited":
                    return Loc.T("Bạn thao tác quá nhanh. Đợi một lát rồi thử lại.");
                case "no_character":
                    return Loc.T("Không tìm thấy nhân vật ở máy chủ này.");
                case "unknown_pack":
                    return Loc.T("Gói nạp không còn. Mở lại màn nạp để lấy bảng mới.");
                case "not_found":
                    return Loc.T("Không tìm thấy đơn này.");
                case "missing_server":
                    return Loc.T("Chưa chọn máy chủ.");
            }

            // 503 is the server's own "currently closed".
            return httpStatus==503
                ?Loc.T("Cổng nạp tạm đóng")
                :Loc.T("Có lỗi xảy ra. Thử lại sau.");
        }
    }
}
