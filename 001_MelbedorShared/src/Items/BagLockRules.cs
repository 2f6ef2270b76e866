namespace Melbedor.Shared.Items
{
    /// <summary>Khóa rương: mật khẩu 6 chữ số, sai 5 lần thì khóa 15 phút.</summary>
    public static class BagLockRules
    {
        /// <summary>Độ dài mật khẩu khóa rương — luôn 6 chữ số.</summary>
        public const int Length = 6;

        /// <summary>Số lần nhập sai được phép; đến ngưỡng này thì khóa cứng.</summary>
        public const int MaxWrongTries = 5;

        /// <summary>Thời gian khóa sau khi nhập sai đủ số lần (phút).</summary>
        public const int LockoutMinutes = 15;

        /// <summary>Mật khẩu hợp lệ: đúng 6 ký tự, toàn chữ số.</summary>
        public static bool IsValid(string password)
        {
            // Null and the empty string both fail here.
            if (password == null || password.Length != Length)
            {
                return false;
            }

            for (int i = 0; i < password.Length; i++)
            {
                // Compares against '0'..'9' directly; char.IsDigit would also accept other Unicode
                // decimal digits.
                if (password[i] < '0' || password[i] > '9')
                {
                    return false;
                }
            }

            return true;
        }
    }
}
