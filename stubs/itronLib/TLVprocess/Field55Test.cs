// Stand-in for the maker's itronLib SDK: a BER-TLV parse of IC data (field 55).
using System;
using System.Collections.Generic;

namespace itronLib.TLVprocess
{
    public class TlvData
    {
        public string Tag { get; set; }
        public string Value { get; set; }
    }

    public class Field55Test
    {
        // hex in, one TlvData a tag out; data that ends inside a tag throws
        public static List<TlvData> parseFiled55Data(string hex)
        {
            byte[] data = Util.HexToBin(hex);
            List<TlvData> tags = new List<TlvData>();
            int i = 0;
            while (i < data.Length)
            {
                int tagStart = i;
                if ((data[i++] & 0x1F) == 0x1F)
                {
                    while ((data[i++] & 0x80) != 0) { }
                }
                string tag = Convert.ToHexString(data, tagStart, i - tagStart);

                int length = data[i++];
                if (length == 0x81)
                {
                    length = data[i++];
                }
                else if (length == 0x82)
                {
                    length = (data[i] << 8) | data[i + 1];
                    i += 2;
                }
                tags.Add(new TlvData { Tag = tag, Value = Convert.ToHexString(data, i, length) });
                i += length;
            }
            return tags;
        }
    }
}
