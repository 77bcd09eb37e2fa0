using System;
using System.IO;
using System.Text;

/// <summary>
/// Extension methods for reading encoded data from a binary reader.
/// </summary>
internal static class BinaryReaderExtensions
{
    /// <summary>
    /// Reads an encoded string from the reader.
    /// </summary>
    /// <param name="reader">Reader.</param>
    /// <returns></returns>
    public static string ReadText(this BinaryReader reader)
    {
        // Read the length
        Int32 length = reader.ReadInt32();
        // Layout is an Int32 byte count followed by that many bytes. A zero length returns early
        // without reading more.
        if (length == 0) { return string.Empty; }

        // Read the content
        Byte[] content = reader.ReadBytes(length);
        // Each byte is XORed with a fixed key before UTF-8 decoding.
        for (Int32 i = 0; i < content.Length; i++) { content[i] ^= 0x89; }

        // All done.
        return Encoding.UTF8.GetString(content);
    }
}
