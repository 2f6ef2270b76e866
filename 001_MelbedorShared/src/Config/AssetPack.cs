using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Melbedor.Shared.Config
{
    /// <summary>Gói tài nguyên bản đồ (assets.zip), có mã băm, để client tải một lần.</summary>
    public static class AssetPack
    {
        public const string Route = "assets";
        public const string Extension = ".zip";

        /// <summary>Chỉ các đuôi này được vào gói.</summary>
        private static readonly string[] AllowedExtensions = { ".png", ".bytes" };

        public static bool IsAllowedFile(string path)
        {
            string ext = Path.GetExtension(path);
            foreach (string a in AllowedExtensions)
                if (string.Equals(ext, a, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>File nào vào gói (đường tương đối, dấu '/', sắp xếp Ordinal).</summary>
        public static List<string> Files(string directory)
        {
            List<string> files = new List<string>();
            // Searches recursively. Files without an allowed extension are silently left out.
            foreach (string path in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
                if (IsAllowedFile(path))
                    files.Add(Path.GetRelativePath(directory, path).Replace('\\', '/'));
            files.Sort(StringComparer.Ordinal);     // .zip tái lập được, mã băm không trôi
            return files;
        }

        /// <summary>Ngày của entry phải CỐ ĐỊNH, để cùng nội dung luôn cho cùng mã băm.</summary>
        private static readonly DateTimeOffset FixedTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

        public static byte[] Build(string directory)
        {
            using (MemoryStream mem = new MemoryStream())
            {
                // leaveOpen is true so mem survives disposing the zip. The zip must be disposed
                // before ToArray, because the central directory is written at disposal.
                using (ZipArchive zip = new ZipArchive(mem, ZipArchiveMode.Create, true))
                    foreach (string relative in Files(directory))
                    {
                        // Ảnh PNG đã nén sẵn nên chỉ store; file khác thì deflate.
                        CompressionLevel level = relative.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                            ? CompressionLevel.NoCompression : CompressionLevel.Optimal;
                        // Names come from Files with '/' separators, so entry names are the same
                        // on every OS.
                        ZipArchiveEntry entry = zip.CreateEntry(relative, level);
                        // Without a fixed time, each build would store a different timestamp and
                        // produce a different hash.
                        entry.LastWriteTime = FixedTime;
                        byte[] data = File.ReadAllBytes(Path.Combine(directory, relative));
                        using (Stream s = entry.Open()) s.Write(data, 0, data.Length);
                    }
                return mem.ToArray();
            }
        }

        /// <summary>Băm SHA-256 (hex thường) của nội dung đã gói.</summary>
        public static string Hash(byte[] bytes)
        {
            // The result is 64 lowercase hex characters: 32 bytes, two digits each.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(bytes);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Giải nén vào directory. Trả số file đã ghi.
        ///
        /// Từ chối đường ra khỏi thư mục (zip-slip). Entry có đuôi lạ cũng từ chối cả gói.</summary>
        public static int ExtractTo(byte[] pack, string directory)
        {
            string root = Path.GetFullPath(directory);
            // The trailing separator makes the prefix check exact, so a root "data" does not
            // accept "data2/x".
            string rootSep = root.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? root : root + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(root);

            int written = 0;
            using (ZipArchive zip = new ZipArchive(new MemoryStream(pack), ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // Directory entries are skipped; folders are created from the file paths
                    // below.
                    if (entry.FullName.EndsWith("/")) continue;     // thư mục
                    if (!IsAllowedFile(entry.FullName))
                        throw new InvalidDataException("gói có file không phải ảnh: " + entry.FullName);

                    // GetFullPath resolves ".." segments, so the prefix test checks the real
                    // target.
                    string dest = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (!dest.StartsWith(rootSep, StringComparison.Ordinal))
                        throw new InvalidDataException("gói có đường ra ngoài thư mục đích: " + entry.FullName);

                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // File.Create overwrites any existing file of the same name.
                    using (Stream src = entry.Open())
                    using (FileStream dst = File.Create(dest))
                        src.CopyTo(dst);
                    written++;
                }
            }
            return written;
        }
    }

    /// <summary>Platform của gói asset, chọn bằng một giá trị trên URL.</summary>
    public static class AssetPlatform
    {
        public const string Pc = "pc";
        public const string Mobile = "mobile";

        /// <summary>Tên tham số chọn platform trên URL.</summary>
        public const string QueryKey = "platform";

        /// <summary>Giá trị lạ rơi về mặc định (pc) chứ không chặn cả lần tải.</summary>
        public static string Parse(string raw)
        {
            // Matching ignores case. Null, empty and unknown values all become pc.
            return string.Equals(raw, Mobile, StringComparison.OrdinalIgnoreCase) ? Mobile : Pc;
        }

        public static int DefaultScale(string platform)
        {
            // Mobile gives 4; every other input gives 6.
            return Parse(platform) == Mobile ? 4 : 6;
        }

        public static string Query(string platform)
        {
            // The value is always normalised, e.g. Query("MOBILE") gives "?platform=mobile".
            return "?" + QueryKey + "=" + Parse(platform);
        }
    }
}
