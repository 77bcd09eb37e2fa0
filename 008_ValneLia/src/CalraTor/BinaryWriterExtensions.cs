/*
 * Writes and reads length-prefixed UTF-8 strings whose bytes are each XORed with one fixed
 * constant. WriteText and ReadText are exact inverses: the same XOR restores the bytes.
 */
using System.IO;
using System.Text;

namespace CalraTor
{
    internal static class BinaryWriterExtensions
    {
        public static void WriteText(this BinaryWriter writer, string text)
        {
            // Null and empty both become a bare zero length, so either one reads back as
            // string.Empty.
            if (text != null && text.Length > 0)
            {
                var array = UTF8Encoding.UTF8.GetBytes(text);
                for (int i = 0; i < array.Length; i++)
                {
                    array[i] ^= 0x89;
                }
                // The prefix counts bytes, not characters: "é" writes length 2.
                writer.Write(array.Length);
                writer.Write(array);
            }
            else
            {
                writer.Write(0);
            }
        }

        public static string ReadText(this BinaryReader reader)
        {
            int size = reader.ReadInt32();
            if (size == 0)
            {
                return string.Empty;                
            }
            var stream = reader.BaseStream;
            // A negative length or one past the remaining bytes throws before ReadBytes allocates.
            // Unseekable streams skip the size check.
            if (size < 0 || (stream.CanSeek && size > stream.Length - stream.Position))
            {
                throw new InvalidDataException("Invalid text length: " + size);
            }

            var bytes = reader.ReadBytes(size);
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] ^= 0x89;
            }
            return UTF8Encoding.UTF8.GetString(bytes);
        }
    }
}
