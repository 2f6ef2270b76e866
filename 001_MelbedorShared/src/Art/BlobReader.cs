using System.IO;

namespace Melbedor.Shared.Art
{
    /// <summary>Little-endian reads over an art blob; running short is InvalidDataException.</summary>
    internal sealed class BlobReader
    {
        private readonly byte[] _data;
        private int _at;

        public BlobReader(byte[] data, string magic)
        {
            _data = data;
            for (int i = 0; i < magic.Length; i++)
                if (U8() != magic[i]) throw new InvalidDataException("không phải dạng " + magic);
        }

        public int U8()
        {
            if (_at >= _data.Length) throw new InvalidDataException("dữ liệu bị cắt ở byte " + _at);
            return _data[_at++];
        }

        public int U16()
        {
            return U8() | U8() << 8;
        }

        public int I16()
        {
            return (short)U16();
        }

        /// <summary>Bytes left over mean the blob is not the layout it claims to be.</summary>
        public void End()
        {
            if (_at != _data.Length) throw new InvalidDataException("thừa " + (_data.Length - _at) + " byte cuối");
        }
    }
}
