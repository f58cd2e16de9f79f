/*
 * Builds a packet with an 8-byte header: four fixed marker bytes, the total length as a
 * little-endian 16-bit value at offset 4, and the original length at offset 6. The payload is GZip
 * output only when that output is smaller than the input; otherwise it is a raw copy and the
 * offset-6 field is zero.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace AssemblyLoader
{
	public sealed class CompressedPacket
	{
		private byte[] data;
		private int length;
		public CompressedPacket(byte[] source, int count) : this(source, 0, count)
		{
		}
		public CompressedPacket(byte[] source, int offset, int count)
		{
			MemoryStream memoryStream = new MemoryStream();
			// leaveOpen is true so disposing the GZip stream flushes its final block without
			// closing the memory stream, which is read afterwards.
			using (GZipStream gZipStream = new GZipStream(memoryStream, CompressionMode.Compress, true))
			{
				gZipStream.Write(source, offset, count);
			}
			memoryStream.Position = 0L;
			memoryStream.Seek(0L, SeekOrigin.Begin);
			// For example, 100 input bytes that compress to 120 give a raw packet of 108 with
			// field 0, while 100 bytes that compress to 40 give 48 bytes with field 100.
			if (memoryStream.Length >= count)
			{
				this.length = count + 8;
				this.data = new byte[count + 8];
				Buffer.BlockCopy(source, offset, this.data, 8, count);
				this.WriteUInt16(0, this.data, 6);
			}
			else
			{
				this.length = (int)memoryStream.Length + 8;
				this.data = new byte[this.length];
				memoryStream.Read(this.data, 8, this.length - 8);
				this.WriteUInt16((ushort)count, this.data, 6);
			}
			this.WriteUInt16((ushort)this.length, this.data, 4);
			this.data[0] = 67;
			this.data[1] = 77;
			this.data[2] = 80;
			this.data[3] = 49;
		}
		public byte[] GetData()
		{
			return this.data;
		}
		public int GetLength()
		{
			return this.length;
		}
		private void WriteUInt16(ushort value, byte[] buffer, int offset)
		{
			buffer[offset] = (byte)value;
			buffer[offset + 1] = (byte)(value >> 8);
		}
	}
}
