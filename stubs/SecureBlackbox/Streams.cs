// Stand-in for the commercial OpenPGP library, written for this project over BouncyCastle:
// the reader's event delegates and a small ustar archive writer and reader.
namespace SBPGPStreams
{
    using System;
    using System.IO;
    using System.Text;
    using SBPGP;
    using SBPGPConstants;

    public delegate void TSBPGPSignaturesEvent(object sender, TElPGPSignature[] signatures, TSBPGPSignatureValidity[] validities);

    public delegate void TSBPGPCreateOutputStreamEvent(object sender, string filename, DateTime timeStamp, ref Stream stream, ref bool freeOnExit);

    /// <summary>Writes and reads ustar archives (regular files; GNU long names).</summary>
    internal static class Tar
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        internal static void WriteEntry(Stream tar, string name, Stream data, DateTime time)
        {
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            if (nameBytes.Length > 100)
            {
                byte[] longName = new byte[nameBytes.Length + 1];
                Array.Copy(nameBytes, longName, nameBytes.Length);
                WriteHeader(tar, Encoding.ASCII.GetBytes("././@LongLink"), 'L', longName.Length, time);
                tar.Write(longName, 0, longName.Length);
                Pad(tar, longName.Length);
            }

            long size = data.Length - data.Position;
            WriteHeader(tar, nameBytes, '0', size, time);
            data.CopyTo(tar);
            Pad(tar, size);
        }

        internal static void WriteEnd(Stream tar)
        {
            tar.Write(new byte[1024], 0, 1024);
        }

        /// <summary>True for a 512-byte block that is a ustar header with a right checksum.</summary>
        internal static bool IsHeader(byte[] block)
        {
            return block.Length == 512 && Encoding.ASCII.GetString(block, 257, 5) == "ustar" && Octal(block, 148, 8) == Checksum(block);
        }

        /// <summary>Extracts each regular file, first header given: open gives the stream for a name,
        /// done is called after the entry is written.</summary>
        internal static void Extract(byte[] header, Stream input, Func<string, DateTime, Stream> open, Action<Stream> done)
        {
            string longName = null;
            while (header != null && Array.Exists(header, b => b != 0))
            {
                if (header.Length < 512 || Octal(header, 148, 8) != Checksum(header))
                {
                    throw new EElPGPInvalidDataError("The archive in the message is damaged.");
                }

                long size = Octal(header, 124, 12);
                char type = (char)header[156];
                if (type == 'L')
                {
                    MemoryStream name = new MemoryStream();
                    Copy(input, name, size);
                    longName = Encoding.UTF8.GetString(name.ToArray()).TrimEnd('\0');
                }
                else if (type == '0' || type == '\0' || type == '7')
                {
                    string name = longName ?? Text(header, 0, 100);
                    string prefix = Text(header, 345, 155);
                    if (longName == null && prefix.Length > 0)
                    {
                        name = prefix + "/" + name;
                    }

                    longName = null;
                    Stream target = open(name, Epoch.AddSeconds(Octal(header, 136, 12)));
                    Copy(input, target, size);
                    done(target);
                }
                else
                {
                    Copy(input, null, size);
                }

                Copy(input, null, (512 - size % 512) % 512);
                header = ReadBlock(input);
            }

            Copy(input, null, long.MaxValue);
        }

        /// <summary>Reads a 512-byte block, or returns null at the end of the input.</summary>
        internal static byte[] ReadBlock(Stream input)
        {
            byte[] block = new byte[512];
            int count = 0, read;
            while (count < 512 && (read = input.Read(block, count, 512 - count)) > 0)
            {
                count += read;
            }

            if (count == 0)
            {
                return null;
            }

            if (count < 512)
            {
                Array.Resize(ref block, count);
            }

            return block;
        }

        private static void WriteHeader(Stream tar, byte[] name, char type, long size, DateTime time)
        {
            byte[] header = new byte[512];
            Array.Copy(name, header, Math.Min(name.Length, 100));
            Put(header, 100, "0000644");
            Put(header, 108, "0000000");
            Put(header, 116, "0000000");
            Put(header, 124, Convert.ToString(size, 8).PadLeft(11, '0'));
            long seconds = (long)(time.ToUniversalTime() - Epoch).TotalSeconds;
            Put(header, 136, Convert.ToString(Math.Max(seconds, 0), 8).PadLeft(11, '0'));
            header[156] = (byte)type;
            Put(header, 257, "ustar");
            Put(header, 263, "00");
            Put(header, 148, Convert.ToString(Checksum(header), 8).PadLeft(6, '0'));
            header[155] = (byte)' ';
            tar.Write(header, 0, 512);
        }

        private static void Put(byte[] header, int offset, string value)
        {
            Encoding.ASCII.GetBytes(value, 0, value.Length, header, offset);
        }

        private static long Checksum(byte[] header)
        {
            long sum = 0;
            for (int i = 0; i < 512; i++)
            {
                sum += i >= 148 && i < 156 ? (byte)' ' : header[i];
            }

            return sum;
        }

        private static long Octal(byte[] header, int offset, int length)
        {
            string text = Text(header, offset, length).Trim();
            return text.Length == 0 ? 0 : Convert.ToInt64(text, 8);
        }

        private static string Text(byte[] header, int offset, int length)
        {
            int end = Array.IndexOf(header, (byte)0, offset, length);
            return Encoding.UTF8.GetString(header, offset, (end < 0 ? offset + length : end) - offset);
        }

        private static void Pad(Stream tar, long size)
        {
            int pad = (int)((512 - size % 512) % 512);
            tar.Write(new byte[pad], 0, pad);
        }

        /// <summary>Copies count bytes (or up to the end) from input to output; a null output drops them.</summary>
        private static void Copy(Stream input, Stream output, long count)
        {
            byte[] buffer = new byte[65536];
            int read;
            while (count > 0 && (read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, count))) > 0)
            {
                if (output != null)
                {
                    output.Write(buffer, 0, read);
                }

                count -= read;
            }
        }
    }
}
