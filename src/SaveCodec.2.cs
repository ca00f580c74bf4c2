/*
 * Wraps a WorldState payload in a frame of a fixed ASCII header, version 2, the payload length and
 * a 32-bit FNV-1a hash, and reads such frames back. Read returns an empty WorldState when fewer
 * than 8 bytes remain, or rewinds and returns one when the first 8 bytes match no known signature;
 * the listed legacy signatures and any damaged frame throw InvalidDataException.
 */
using System;
using System.IO;
using System.Text;
namespace lordaTix
{
    internal static class SaveCodec
    {
        static readonly byte[] Header=Encoding.ASCII.GetBytes("bridaza-DraveLio");
        /// <summary>
        /// The payload is built in memory first so its length and hash can be written ahead of it.
        /// </summary>
        internal static void Write(BinaryWriter target,WorldState state){byte[] payload;using(MemoryStream ms=new MemoryStream())using(BinaryWriter w=new BinaryWriter(ms)){state.Write(w);w.Flush();payload=ms.ToArray();}target.Write(Header);target.Write(2);target.Write(payload.Length);target.Write(Hash(payload));target.Write(payload);}
        internal static WorldState Read(BinaryReader source)
        {
            Stream s=source.BaseStream;long start=s.Position;if(s.Length-start<8)return new WorldState();ulong signature=source.ReadUInt64();if(signature==7218552640146335599UL)throw new InvalidDataException("Lowercase storage header is unsupported. Save once with the migration edition first.");
            if(signature==3554277243486295119UL||signature==3552576238885357391UL)throw new InvalidDataException("Old save format is no longer supported. Use a save created by version 0.1.20 or later.");
            if(signature!=BitConverter.ToUInt64(Header,0)){s.Position=start;return new WorldState();}
            s.Position=start;byte[] magic=source.ReadBytes(Header.Length);if(magic.Length!=Header.Length)throw new InvalidDataException("Truncated bridaza-DraveLio save header");for(int i=0;i<Header.Length;i++)if(magic[i]!=Header[i])throw new InvalidDataException("Invalid bridaza-DraveLio save header");
            // 8 is the smallest payload, the two 4-byte counts of an empty inventory and an empty
            // sensor map.
            int version=source.ReadInt32();int size=source.ReadInt32();uint hash=source.ReadUInt32();if(version!=2||size<8||size>20000000||size>s.Length-s.Position)throw new InvalidDataException("Invalid bridaza-DraveLio save block");
            byte[] payload=source.ReadBytes(size);if(Hash(payload)!=hash)throw new InvalidDataException("bridaza-dravelio save checksum mismatch");
            // The payload must be used up exactly; leftover bytes mean a malformed save.
            using(MemoryStream ms=new MemoryStream(payload))using(BinaryReader r=new BinaryReader(ms)){var state=WorldState.Read(r);if(ms.Position!=ms.Length)throw new InvalidDataException("Trailing bridaza-dravelio save data");return state;}
        }
        /// <summary>
        /// FNV-1a: start at 2166136261, XOR in each byte, then multiply by 16777619, wrapping
        /// modulo 2^32.
        /// </summary>
        static uint Hash(byte[] data){uint h=2166136261;foreach(byte b in data)h=(h^b)*16777619;return h;}
    }
    internal struct Packet{internal int count,inc;internal Packet(int c,int i){count=c;inc=i;}}
}
