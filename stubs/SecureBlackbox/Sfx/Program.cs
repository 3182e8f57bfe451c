// Stand-in for the commercial OpenPGP library's self-extractor stub, written for this project over BouncyCastle.
// The writer appends to this program an OpenPGP message, its length (8 bytes, little-endian) and "SBPGPSFX".
// Run as "mono file.exe [PASSPHRASE]", it extracts the message (each tar entry, or the data under its file name)
// into the current folder. The libraries it needs are embedded, so the file runs on its own.
namespace SBPGP.Sfx
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    public static class Program
    {
        public static int Main(string[] args)
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string name = new AssemblyName(e.Name).Name + ".dll";
                using (Stream resource = typeof(Program).Assembly.GetManifestResourceStream(name))
                {
                    if (resource == null)
                    {
                        return null;
                    }

                    MemoryStream image = new MemoryStream();
                    resource.CopyTo(image);
                    return Assembly.Load(image.ToArray());
                }
            };

            try
            {
                Extract(args.Length > 0 ? args[0] : null);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Extraction failed: " + e.Message);
                return 1;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Extract(string passphrase)
        {
            string folder = Path.GetFullPath(Directory.GetCurrentDirectory()) + Path.DirectorySeparatorChar;
            using (FileStream self = File.OpenRead(typeof(Program).Assembly.Location))
            using (TElPGPReader reader = new TElPGPReader())
            {
                byte[] trailer = new byte[16];
                self.Seek(-16, SeekOrigin.End);
                self.Read(trailer, 0, 16);
                long length = BitConverter.ToInt64(trailer, 0);
                if (!trailer.Skip(8).SequenceEqual(TElPGPWriter.SfxMagic) || length <= 0 || length > self.Length - 16)
                {
                    throw new InvalidDataException("This program holds no message.");
                }

                self.Seek(-16 - length, SeekOrigin.End);
                reader.Passphrase = passphrase;
                reader.OnCreateOutputStream += (object sender, string name, DateTime time, ref Stream stream, ref bool free) =>
                {
                    string path = Path.GetFullPath(Path.Combine(folder, name));
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    Console.WriteLine(name);
                    stream = File.Create(path);
                    free = true;
                };
                reader.DecryptAndVerify(self, (int)length);
            }
        }
    }
}
