/*
 * Frames the world state as a header, a format version, the body length, a 32-bit FNV-1a checksum
 * and the serialized body, and reads it back with validation. Read returns a fresh WorldState when
 * no recognizable block follows. It throws for known unsupported headers or any damaged block, and
 * it requires the body to be consumed exactly.
 */
using System;
using System.IO;
using System.Text;

namespace lordaTix
{
    // Versioned container for the extensions' private saved data.
    internal static class SaveCodec
    {
        private static readonly byte[] Header = Encoding.ASCII.GetBytes(Identity.Value);
        internal static void Write(BinaryWriter target, WorldState state)
        {
            byte[] data; using (MemoryStream body = new MemoryStream()) using (BinaryWriter writer = new BinaryWriter(body)) { state.Write(writer); writer.Flush(); data = body.ToArray(); }
            // The header is written as raw bytes with no length prefix, so Read must know its
            // exact length.
            target.Write(Header); target.Write(2); target.Write(data.Length); target.Write(Hash(data)); target.Write(data);
        }
        internal static WorldState Read(BinaryReader source)
        {
            Stream stream = source.BaseStream; long start = stream.Position;
            // Fewer than eight bytes left means no block was saved, so an empty state is used
            // instead of failing.
            if (stream.Length - start < 8) return new WorldState();
            ulong magic = source.ReadUInt64();
            if (magic == 3554277243486295119UL) throw new InvalidDataException("Old save format is no longer supported. Use a save created by version 0.1.20 or later.");
            if (magic == 7218552640146335599UL) throw new InvalidDataException("Lowercase storage header is unsupported. Save once with the migration edition first.");
            if (magic == 3552576238885357391UL) throw new InvalidDataException("Old save format is no longer supported. Use a save created by version 0.1.20 or later.");
            // Only the first eight header bytes are compared here; on a mismatch the position is
            // rewound so the stream is left untouched.
            if (magic != BitConverter.ToUInt64(Header, 0)) { stream.Position = start; return new WorldState(); }
            stream.Position = start; byte[] magicBytes = source.ReadBytes(Header.Length);
            if (magicBytes.Length != Header.Length) throw new InvalidDataException("Truncated bridaza-DraveLio save header");
            for (int i = 0; i < Header.Length; i++) if (magicBytes[i] != Header[i]) throw new InvalidDataException("Invalid bridaza-DraveLio save header");
            int version = source.ReadInt32();
            int length = source.ReadInt32(); uint expected = source.ReadUInt32();
            // Length must lie between 8 and 20,000,000 bytes and fit in what remains of the stream
            // before the body is read.
            if (version != 2 || length < 8 || length > 20000000 || length > stream.Length - stream.Position) throw new InvalidDataException("Invalid bridaza-DraveLio save block");
            byte[] data = source.ReadBytes(length);
            if (Hash(data) != expected) throw new InvalidDataException("bridaza-dravelio save checksum mismatch");
            using (MemoryStream body = new MemoryStream(data)) using (BinaryReader reader = new BinaryReader(body)) { WorldState state = WorldState.Read(reader); if (body.Position != body.Length) throw new InvalidDataException("Trailing bridaza-dravelio save data"); return state; }
        }
        private static uint Hash(byte[] data) { uint value = 2166136261u; foreach (byte b in data) value = (value ^ b) * 16777619u; return value; }
    }
}
