/*
 * Stores strings as an Int32 byte count followed by their UTF-8 bytes, each XORed with the same
 * constant, so ReadText undoes WriteText; null and empty strings both write a zero count and read
 * back as empty.
 */
using System.IO;
using System.Text;

namespace CalraTor
{
    internal static class BinaryWriterExtensions
    {
        public static void WriteText(this BinaryWriter writer, string text)
        {
            if (text != null && text.Length > 0)
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                for (var index = 0; index < bytes.Length; index++) 
                    bytes[index] ^= 137;

                // The prefix counts encoded bytes, not characters.
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
            else
                writer.Write(0);
        }

        public static string ReadText(this BinaryReader reader)
        {
            var id = reader.ReadInt32();
            if (id == 0)
                return string.Empty;

            var bytes = reader.ReadBytes(id);
            for (var index = 0; index < bytes.Length; index++)
                bytes[index] ^= 137;

            return Encoding.UTF8.GetString(bytes);
        }
    }
}
