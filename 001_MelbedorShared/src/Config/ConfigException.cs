using System;
using Melbedor.Shared.Localization;

namespace Melbedor.Shared.Config
{
    /// <summary>Lỗi nạp file cấu hình. Luôn mang tên file và số dòng (1-based, 0 nếu không rõ).</summary>
    public sealed class ConfigException : Exception
    {
        public string FileName { get; private set; }
        public int Line { get; private set; }

        public ConfigException(string fileName, string message, int line)
            : base(line > 0
                ? fileName + Loc.T(" dòng ") + line + " — " + message
                : fileName + " — " + message)
        {
            FileName = fileName;
            Line = line;
        }

        public ConfigException(string fileName, string message)
            : this(fileName, message, 0)
        {
        }
    }
}
