/*
 * Converts between integers and little- or big-endian byte arrays, and adds Stream methods for
 * positioned reads and writes of integers, strings and byte ranges. Each Stream helper takes an
 * optional StartIndex. A non-negative value seeks to that absolute offset first, while -1 works at
 * the current position, so calls can follow one another without seeks. The integer readers share
 * one static 4-byte buffer. All conversions go through BitConverter, so the host's byte order
 * decides what "little-endian" means here.
 */
using System;
using System.Text;
using System.IO;

namespace TAG_Tool
{
    static class DC
    {
        public static int ToInt(byte[] Value, int StartIndex)
        {
            return BitConverter.ToInt32(Value, StartIndex);
        }

        /// <summary>
        /// Reads num bytes (1 to 4) as a big-endian number by right-aligning them in a 4-byte array
        /// and reversing it. Example with num = 2 and bytes 12 34: tmpb becomes 00 00 12 34, then
        /// 34 12 00 00, which a little-endian host reads as 0x1234.
        /// </summary>
        public static int ToInt32_BE(byte[] Value, int StartIndex, int num = 4)
        {
            byte[] tmpb = new byte[4];
            Array.Copy(Value, StartIndex, tmpb, 4 - num, num); // little Endian to Big Endian)
            Array.Reverse(tmpb);
            return BitConverter.ToInt32(tmpb, 0);
        }

        public static byte[] GetBytes(int Value, int num = 4)
        {
            if (num == 4) return BitConverter.GetBytes(Value);
            byte[] b = new byte[num];
            Array.Copy(BitConverter.GetBytes(Value), 0, b, 0, num);
            return b;
        }

        /// <summary>
        /// Takes the same low-order bytes as GetBytes and reverses them. For example, 0x1234 with
        /// num = 2 gives 12 34.
        /// </summary>
        public static byte[] GetBytes_BE(int Value, int num = 4)
        {
            byte[] b = BitConverter.GetBytes(Value);
            if (num == 4)
            {
                Array.Reverse(b);
                return b;
            }
            byte[] r = new byte[num];
            Array.Copy(b, 0, r, 0, num);
            Array.Reverse(r);
            return r;
        }

        /// <summary>
        /// Builds the ISO 9660 both-byte-order field: num little-endian bytes followed by the same
        /// bytes reversed. For num = 4, the first copy gives b0 b1 b2 b3 0 0 0 0. The reverse turns
        /// this into 0 0 0 0 b3 b2 b1 b0, and the second copy refills the front, giving b0 b1 b2 b3
        /// b3 b2 b1 b0.
        /// </summary>
        public static byte[] GetBytes_LE_BE(int Value, int num = 4)
        {
            byte[] b = BitConverter.GetBytes(Value);
            byte[] r = new byte[num * 2];
            Array.Copy(b, 0, r, 0, num);
            Array.Reverse(r);
            Array.Copy(b, 0, r, 0, num);
            return r;
        }

        public static int ReadByte(this Stream stream, int StartIndex)
        {
            if(StartIndex >= 0 && stream.Position != StartIndex ) stream.Seek(StartIndex, SeekOrigin.Begin);
            return stream.ReadByte();
        }

        /// <summary>
        /// Shared by ReadInt, ReadUInt and ReadUInt16 and reassigned by the writers, so a value
        /// read into it must be converted before the next call.
        /// </summary>
        static byte[] buffer = new byte[4];

        public static int ReadInt(this Stream stream)
        {
            return ReadInt(stream, -1);
        }
        public static int ReadInt(this Stream stream, int StartIndex)
        {
            if (StartIndex >= 0 && stream.Position != StartIndex) stream.Seek(StartIndex, SeekOrigin.Begin);
            stream.Read(buffer, 0, 4);
            return BitConverter.ToInt32(buffer,0);
        }

        /// <summary>
        /// Only BigEndian changes ReadUInt's result; BothEndian reads the same as LittleEndian.
        /// </summary>
        public enum Endian
        {
            LittleEndian,
            BigEndian,
            BothEndian
        }

        public static uint ReadUInt(this Stream stream, Endian Endian = Endian.LittleEndian)
        {
            return ReadUInt(stream, -1, Endian);
        }
        public static uint ReadUInt(this Stream stream, int StartIndex, Endian Endian = Endian.LittleEndian)
        {
            if (StartIndex >= 0 && stream.Position != StartIndex) stream.Seek(StartIndex, SeekOrigin.Begin);
            stream.Read(buffer, 0, 4);
            if (Endian == Endian.BigEndian) Array.Reverse(buffer);
            return BitConverter.ToUInt32(buffer, 0);
        }

        public static ushort ReadUInt16(this Stream stream)
        {
            return ReadUInt16(stream, -1);
        }

        public static ushort ReadUInt16(this Stream stream, int StartIndex)
        {
            if (StartIndex >= 0 && stream.Position != StartIndex) stream.Seek(StartIndex, SeekOrigin.Begin);
            stream.Read(buffer, 0, 2);
            return BitConverter.ToUInt16(buffer, 0);
        }

        public static string ReadString(this Stream stream)
        {
            return ReadString(stream, Encoding.Unicode);
        }

        /// <summary>
        /// With Length &gt; 0, exactly that many bytes are decoded. With the default of 0, a 4-byte
        /// length prefix is read after the seek, matching WriteString with SaveLength. For example,
        /// a prefix of 6 followed by the UTF-16 bytes of "abc" gives "abc".
        /// </summary>
        public static string ReadString(this Stream stream, Encoding enc, int StartIndex = -1, int Length = 0)
        {
            if (StartIndex >= 0 && stream.Position != StartIndex) stream.Seek(StartIndex, SeekOrigin.Begin);
            byte[] buffer;
            if (Length > 0) buffer = new byte[Length]; else buffer = new byte[ReadInt(stream)];
            stream.Read(buffer, 0, buffer.Length);
            return enc.GetString(buffer);
        }

        /// <summary>
        /// Reads in steps of EndMark.Length until a step equals the mark or the stream ends, then
        /// rewinds by the total and rereads it for one decode. The mark is only recognised at
        /// multiples of its length from the start, so a 1-byte mark checks every byte. Example with
        /// mark 00 over "AB\0": three reads give len = 3, found is set, and decoding 2 bytes gives
        /// "AB". The stream is left just past the mark.
        /// </summary>
        public static string ReadString(this Stream stream, Encoding enc, byte[] EndMark, int StartIndex)
        {
            if (StartIndex >= 0 && stream.Position != StartIndex) stream.Seek(StartIndex, SeekOrigin.Begin);
            byte[] b;
            byte[] end = new byte[EndMark.Length];
            int len = 0;
            bool found = false;
            while (!found)
            {
                int bytesRead = stream.Read(end, 0, end.Length);
                if (bytesRead == 0)
                {
                    break;
                }
                len += bytesRead;
                found = true;
                for (int j = 0; j < EndMark.Length;j++ )
                {
                    if (end[j] != EndMark[j]) found = false;
                }
            }
            b = new byte[len];
            stream.Seek(-len, SeekOrigin.Current);
            stream.Read(b, 0, b.Length);
            // If the stream ends first, there is no mark to drop.
            return enc.GetString(b, 0, found ? len - EndMark.Length : len);
        }

        public static void WriteInt(this Stream stream, int value)
        {
            buffer = BitConverter.GetBytes(value);
            stream.Write(buffer, 0, 4);
        }

        public static void WriteInt(this Stream stream, int value, int StartIndex)
        {
            if (StartIndex >= 0 && stream.Position != StartIndex) stream.Seek(StartIndex, SeekOrigin.Begin);
            buffer = BitConverter.GetBytes(value);
            stream.Write(buffer, 0, 4);
        }

        public static void WriteUInt(this Stream stream, uint value)
        {
            buffer = BitConverter.GetBytes(value);
            stream.Write(buffer, 0, 4);
        }

        public static void WriteUInt(this Stream stream, uint value, int StartIndex)
        {
            if (StartIndex >= 0 && stream.Position != StartIndex) stream.Seek(StartIndex, SeekOrigin.Begin);
            buffer = BitConverter.GetBytes(value);
            stream.Write(buffer, 0, 4);
        }
        
        /// <summary>
        /// Uses UTF-16LE (Encoding.Unicode) and by default writes the 4-byte byte-count prefix that
        /// ReadString(Stream) expects; "abc" gets the prefix 6.
        /// </summary>
        public static void WriteString(this Stream stream, string value, int StartIndex = -1, bool SaveLength = true)
        {
            WriteString(stream, value, Encoding.Unicode, StartIndex, SaveLength);
        }

        public static void WriteString(this Stream stream, string value, Encoding enc, int StartIndex = -1, bool SaveLength = true)
        {
            if (StartIndex >= 0 && stream.Position != StartIndex) stream.Seek(StartIndex, SeekOrigin.Begin);
            byte[] buffer = enc.GetBytes(value);
            if (SaveLength)
            {
                WriteInt(stream, buffer.Length);
            }
            stream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Copies Length bytes in chunks of at most BufferSize, reading from StartIndex (or the
        /// current position for -1) and writing at destination's current position. For example,
        /// 5000 bytes with the default size copy as 2048, 2048 and 904.
        /// </summary>
        public static void CopyTo(this Stream source, Stream destination, int StartIndex, int Length, int BufferSize = 2048)
        {
            if (StartIndex >= 0 && source.Position != StartIndex) source.Seek(StartIndex, SeekOrigin.Begin);
            byte[] buffer = new byte[BufferSize];
            int rem = Length;
            int ts = BufferSize;
            while (rem > 0)
            {
                ts = rem > BufferSize ? BufferSize : rem;
                source.Read(buffer, 0, ts);
                destination.Write(buffer, 0, ts);
                rem -= ts;
            }
        }
    }
}
