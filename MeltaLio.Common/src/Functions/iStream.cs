/*
 * Serializes values into a seekable Stream and reads them back as raw bytes with no type tags.
 * Readers must therefore call the To methods in exactly the order and types that the Add calls
 * used. Numbers and DateTime or TimeSpan ticks use BitConverter's byte order for the running
 * machine. Strings, arrays, lists and nested streams are written as an int32 count followed by
 * their data, with -1 marking null. Add and To calls share the one Position, while the Export
 * methods copy the whole stream without moving it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace MeltaLio.Common.Functions
{
    public class iStream
    {
        private Stream bStream;

        public iStream()
        {
            bStream = new MemoryStream();
        }

        public iStream(Stream stream)
        {
            bStream = stream;
            // Position is reset so that reading starts at the beginning of the given stream. The
            // stream must allow seeking, and any later Add writes from there over existing bytes.
            bStream.Position = 0;
        }

        public iStream(string base64string)
        {
            bStream = new MemoryStream();
            byte[] sbytes = Convert.FromBase64String(base64string);
            this.bStream.Write(sbytes, 0, sbytes.Length);
            // Position returns to 0 so that the decoded bytes can be read back. A following Add
            // overwrites them from the start unless Position is first set to Length.
            this.Position = 0;
        }

        public iStream(byte[] bites)
        {
            bStream = new MemoryStream();
            // A null array leaves an empty stream.
            if(bites != null)
            {
                this.bStream.Write(bites, 0, bites.Length);
                this.Position = 0;
            }
        }

        public long Position
        {
            get
            {
                return bStream.Position;
            }
            set
            {
                bStream.Position = value;
            }
        }

        public long Length
        {
            get
            {
                return bStream.Length;
            }
        }

        public Stream BaseStream
        {
            get
            {
                return bStream;
            }
        }

        public byte[] ExportToBytes()
        {
            // The whole stream is copied whatever the current position, and the position is then
            // restored so that interleaved reads or writes continue where they were.
            long lastpos = bStream.Position;
            bStream.Position = 0;
            byte[] retmsg = new byte[bStream.Length];
            bStream.Read(retmsg, 0, retmsg.Length);
            bStream.Position = lastpos;
            return retmsg;
        }

        public string ExportToBase64String()
        {
            string retmsg = Convert.ToBase64String(this.ExportToBytes());
            return retmsg;
        }

        public void Add(bool val)
        {
            byte bval = val ? (byte)1 : (byte)0;
            bStream.WriteByte(bval);
        }

        public void Add(byte val)
        {
            bStream.WriteByte(val);
        }

        public void Add(short val)
        {
            byte[] bval = BitConverter.GetBytes(val);
            bStream.Write(bval, 0, bval.Length);
        }

        public void Add(ushort val)
        {
            byte[] bval = BitConverter.GetBytes(val);
            bStream.Write(bval, 0, bval.Length);
        }

        public void Add(int val)
        {
            byte[] bval = BitConverter.GetBytes(val);
            bStream.Write(bval, 0, bval.Length);
        }

        public void Add(uint val)
        {
            byte[] bval = BitConverter.GetBytes(val);
            bStream.Write(bval, 0, bval.Length);
        }

        public void Add(long val)
        {
            byte[] bval = BitConverter.GetBytes(val);
            bStream.Write(bval, 0, bval.Length);
        }

        public void Add(ulong val)
        {
            byte[] bval = BitConverter.GetBytes(val);
            bStream.Write(bval, 0, bval.Length);
        }

        public void Add(float val)
        {
            byte[] bval = BitConverter.GetBytes(val);
            bStream.Write(bval, 0, bval.Length);
        }

        public void Add(double val)
        {
            byte[] bval = BitConverter.GetBytes(val);
            bStream.Write(bval, 0, bval.Length);
        }

        public void Add(DateTime val)
        {
            // Only the ticks are stored, so the DateTimeKind is lost and ToDateTime returns
            // Unspecified.
            byte[] bval = BitConverter.GetBytes(val.Ticks);
            bStream.Write(bval, 0, bval.Length);
        }

        public void Add(TimeSpan val)
        {
            byte[] bval = BitConverter.GetBytes(val.Ticks);
            bStream.Write(bval, 0, bval.Length);
        }

        public void Add(string val)
        {
            // A null string is written with length 0, so it reads back as "" rather than null.
            if(val == null)
                val = "";
            // UTF8 encode
            byte[] sbytes = Encoding.UTF8.GetBytes(val);
            // store the length of the string.
            Add(sbytes.Length);
            // The prefix counts UTF-8 bytes, not characters. Because é takes 2 bytes, "hé" is
            // written as the int32 3 followed by 3 bytes.
            bStream.Write(sbytes, 0, sbytes.Length);
        }

        public void Add(byte[] val)
        {
            if(val == null)
            {
                // A count of -1 is the null marker that ToBytes and the array and list readers
                // turn back into null.
                Add(-1);
                return;
            }

            Add(val.Length);
            bStream.Write(val, 0, val.Length);
        }

        public void Add(float[] val)
        {
            if(val == null)
            {
                Add(-1);
                return;
            }

            Add(val.Length);
            foreach(float f in val)
                Add(f);
        }

        public void Add(ushort[] val)
        {
            if (val == null)
            {
                Add(-1);
                return;
            }

            Add(val.Length);
            foreach (ushort u in val)
                Add(u);
        }

        public void Add(long[] val)
        {
            if(val == null)
            {
                Add(-1);
                return;
            }

            Add(val.Length);
            foreach (long l in val)
                Add(l);
        }

        public void Add(List<long> val)
        {
            if(val == null)
            {
                Add(-1);
                return;
            }

            Add(val.Count);
            foreach (long l in val)
                Add(l);
        }

        public void Add(string[] val)
        {
            if(val == null)
            {
                Add(-1);
                return;
            }

            Add(val.Length);
            foreach (string s in val)
                Add(s);
        }

        public void Add(List<string> val)
        {
            if(val == null)
            {
                Add(-1);
                return;
            }

            Add(val.Count);
            foreach(string s in val)
                Add(s);
        }

        public void Add(Version val)
        {
            // A null version is written as 0.0.0.0. A version with fewer than four parts writes -1
            // for each missing part.
            if(val == null)
                val = new Version("0.0.0.0");
            Add(val.Major);
            Add(val.Minor);
            Add(val.Build);
            Add(val.Revision);
        }

        public void Add(Stream val)
        {
            if(val == null)
            {
                Add(-1);
                return;
            }

            // The source is copied from its start and its position is then restored. The bytes go
            // out through Add(byte[]), so ToStream or ToBytes reads them back.
            long lastpos = val.Position;
            val.Position = 0;
            byte[] buf = new byte[val.Length];
            val.Read(buf, 0, buf.Length);
            Add(buf);
            val.Position = lastpos;
        }

        public void Add(iStream val)
        {
            if (val == null)
            {
                Add(-1);
                return;
            }
            // Uses the same layout as Add(Stream): the whole inner stream as a length-prefixed
            // byte block, read back with ToIStream.
            long lastpos = val.Position;
            val.Position = 0;
            byte[] buf = new byte[val.BaseStream.Length];
            val.BaseStream.Read(buf, 0, buf.Length);
            Add(buf);
            val.Position = lastpos;
        }

        public bool ToBool()
        {
            // ReadByte returns -1 at the end of the stream, which is nonzero, so reading past the
            // end yields true, and ToByte yields 255 there.
            return bStream.ReadByte() != 0;
        }

        public byte ToByte()
        {
            return (byte)bStream.ReadByte();
        }

        public short ToInt16()
        {
            byte[] data = new byte[2];
            // Read may return fewer bytes near the end of the stream. Missing bytes stay zero in
            // the fresh buffer, so this and the other fixed-size readers return partial values
            // instead of throwing.
            bStream.Read(data, 0, data.Length);
            return BitConverter.ToInt16(data, 0);
        }

        public ushort ToUInt16()
        {
            byte[] data = new byte[2];
            bStream.Read(data, 0, data.Length);
            return BitConverter.ToUInt16(data, 0);
        }

        public int ToInt32()
        {
            byte[] data = new byte[4];
            bStream.Read(data, 0, data.Length);
            return BitConverter.ToInt32(data, 0);
        }

        public uint ToUInt32()
        {
            byte[] data = new byte[4];
            bStream.Read(data, 0, data.Length);
            return BitConverter.ToUInt32(data, 0);
        }

        public long ToInt64()
        {
            byte[] data = new byte[8];
            bStream.Read(data, 0, data.Length);
            return BitConverter.ToInt64(data, 0);
        }

        public ulong ToUInt64()
        {
            byte[] data = new byte[8];
            bStream.Read(data, 0, data.Length);
            return BitConverter.ToUInt64(data, 0);
        }

        public float ToFloat()
        {
            byte[] data = new byte[4];
            bStream.Read(data, 0, data.Length);
            return BitConverter.ToSingle(data, 0);
        }

        public double ToDouble()
        {
            byte[] data = new byte[8];
            bStream.Read(data, 0, data.Length);
            return BitConverter.ToDouble(data, 0);
        }

        public DateTime ToDateTime()
        {
            byte[] data = new byte[8];
            bStream.Read(data, 0, data.Length);
            long ticks = BitConverter.ToInt64(data, 0);
            // The DateTime constructor throws ArgumentOutOfRangeException when the ticks fall
            // outside the DateTime range.
            return new DateTime(ticks);
        }

        public TimeSpan ToTimeSpan()
        {
            byte[] data = new byte[8];
            bStream.Read(data, 0, data.Length);
            long ticks = BitConverter.ToInt64(data, 0);
            return new TimeSpan(ticks);
        }

        private void EnsureAvailable(int count, int elementSize)
        {
            // The product is taken as a long so that large counts cannot overflow an int:
            // 600,000,000 elements of 8 bytes is 4,800,000,000. A count that needs more bytes than
            // remain after Position throws EndOfStreamException before any array is allocated.
            if ((long)count * elementSize > bStream.Length - bStream.Position)
                throw new EndOfStreamException();
        }

        /// <summary>
        /// This overrides object.ToString, so any call to ToString, including one made by string
        /// formatting, consumes a length-prefixed string and moves Position.
        /// </summary>
        public override string ToString()
        {
            // retrieve the str length
            int strlen = ToInt32();
            // A negative length is the null marker, and Add(string) itself never writes one.
            if (strlen < 0)
                return null;
            EnsureAvailable(strlen, 1);
            byte[] data = new byte[strlen];
            bStream.Read(data, 0, strlen);
            return Encoding.UTF8.GetString(data, 0, strlen);
        }

        public byte[] ToBytes()
        {
            int len = ToInt32();
            if(len < 0)
                return null;
            EnsureAvailable(len, 1);
            byte[] data = new byte[len];
            bStream.Read(data, 0, len);
            return data;
        }

        public ushort[] ToUInt16Array()
        {
            int len = ToInt32();
            if(len < 0)
                return null;
            EnsureAvailable(len, 2);
            ushort[] data = new ushort[len];
            for(int x = 0; x < len; x++)
            {
                data[x] = ToUInt16();
            }
            return data;
        }

        public float[] ToFloatArray()
        {
            int len = ToInt32();
            if(len < 0)
                return null;
            EnsureAvailable(len, 4);
            float[] data = new float[len];
            for (int x = 0; x < len; x++)
            {
                data[x] = ToFloat();
            }
            return data;
        }

        public long[] ToInt64Array()
        {
            int len = ToInt32();
            if (len < 0)
                return null;
            EnsureAvailable(len, 8);
            long[] data = new long[len];
            for (int x = 0; x < len; x++)
            {
                data[x] = ToInt64();
            }
            return data;
        }

        public List<long> ToLongList()
        {
            int len = ToInt32();
            if(len < 0)
                return null;
            EnsureAvailable(len, 8);
            List<long> data = new List<long>();
            for(int x = 0; x < len; x ++)
                data.Add(ToInt64());
            return data;
        }

        public string[] ToStringArray()
        {
            int len = ToInt32();
            if(len < 0)
                return null;
            // Four bytes is the smallest possible size of one string, its length prefix alone, so
            // 3 strings need at least 12 bytes left.
            EnsureAvailable(len, 4);
            string[] data = new string[len];
            for (int x = 0; x < len; x++)
            {
                data[x] = ToString();
            }
            return data;
        }

        public List<string> ToStringList()
        {
            int len = ToInt32();
            if(len < 0)
                return null;
            EnsureAvailable(len, 4);
            List<string> data = new List<string>();
            for (int x = 0; x < len; x++)
                data.Add(ToString());
            return data;
        }

        public Version ToVersion()
        {
            int maj = ToInt32();
            int min = ToInt32();
            int build = ToInt32();
            int rev = ToInt32();
            // A -1 written for a missing part becomes 0, because the Version constructor rejects
            // negative parts. So 1.2 reads back as 1.2.0.0.
            if (build == -1)
                build = 0;
            if (rev == -1)
                rev = 0;
            return new Version(maj, min, build, rev);
        }

        public Stream ToStream()
        {
            byte[] rptr = ToBytes();
            if(rptr == null)
                return null;
            MemoryStream retstr = new MemoryStream();
            retstr.Write(rptr, 0, rptr.Length);
            // The copy is a new MemoryStream rewound to 0, independent of this stream's Position.
            retstr.Position = 0;
            return retstr;
        }

        public iStream ToIStream()
        {
            byte[] rptr = ToBytes();
            if(rptr == null)
                return null;
            iStream retstr = new iStream();
            retstr.BaseStream.Write(rptr, 0, rptr.Length);
            // The copy is rewound so the caller can read the nested values at once.
            retstr.Position = 0;
            return retstr;
        }
    }
}
