using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Jalmebex.Extensions
{
    public static class Extensions
    {
        /// <summary>
        /// Text of a LocalizedResources key in the current interface culture.
        /// </summary>
        public static string GetLocalizedString(string key)
        {
            return Res.LocalizedResources.ResourceManager.GetString(key, CultureInfo.CurrentUICulture);
        }

        /// <summary>
        /// Converts Intel HEX text to the binary image it describes, from its lowest address to its
        /// highest; gaps are 0xFF. Data (00), end of file (01), extended segment (02) and extended
        /// linear (04) address records are read; other records are skipped.
        /// </summary>
        public static byte[] I32HexToBin(this string hex)
        {
            var blocks = new List<KeyValuePair<long, byte[]>>();
            long baseAddress = 0;
            foreach (var line in hex.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var text = line.Trim();
                if (!text.StartsWith(":"))
                    continue;
                byte[] record = Enumerable.Range(0, (text.Length - 1) / 2).Select(i => Convert.ToByte(text.Substring(1 + 2 * i, 2), 16)).ToArray();
                int length = record[0];
                if (record[3] == 0x00)
                    blocks.Add(new KeyValuePair<long, byte[]>(baseAddress + (record[1] << 8 | record[2]), record.Skip(4).Take(length).ToArray()));
                else if (record[3] == 0x01)
                    break;
                else if (record[3] == 0x02)
                    baseAddress = (long)(record[4] << 8 | record[5]) << 4;
                else if (record[3] == 0x04)
                    baseAddress = (long)(record[4] << 8 | record[5]) << 16;
            }
            if (blocks.Count == 0)
                return new byte[0];

            long start = blocks.Min(b => b.Key);
            var image = Enumerable.Repeat((byte)0xFF, (int)(blocks.Max(b => b.Key + b.Value.Length) - start)).ToArray();
            foreach (var block in blocks)
                Array.Copy(block.Value, 0, image, block.Key - start, block.Value.Length);
            return image;
        }
    }

    public static class Helper
    {
        /// <summary>
        /// False when the file cannot be opened for reading, for example while another program
        /// holds it open for writing.
        /// </summary>
        public static bool CanReadFile(string path)
        {
            try
            {
                using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
