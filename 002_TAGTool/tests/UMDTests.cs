/*
 * Builds a small disc image with genisoimage, holding a PARAM.SFO, a project.fat table and three
 * data files of distinct fill bytes, and checks the TAG_Tool library and FixFAT against it.
 * Expected block numbers come from LbaOf, which scans the raw image instead of asking the library.
 * The tests cover reading SFO fields and the serial, finding, extracting and replacing files,
 * patching and saving either in place or into image + ".new" with later files shifted, and the
 * byte order and string helpers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using TAG_Tool;
using Xunit;

namespace TAG_Tool.Tests
{
    public class UMDTests
    {
        const string Files = "PSP_GAME\\USRDIR\\FILES\\";
        const string A = Files + "a.bin", B = Files + "DATA\\b.bin", C = Files + "DATA\\c.bin", Fat = Files + "FAT\\project.fat";
        /// <summary>
        /// Sizes fix block counts: 3000 bytes of A take two 2048-byte blocks, 5000 of B three, 100
        /// of C one.
        /// </summary>
        static readonly byte[] DataA = Fill('A', 3000), DataB = Fill('B', 5000), DataC = Fill('C', 100);

        static byte[] Fill(char c, int n)
        {
            return Enumerable.Repeat((byte)c, n).ToArray();
        }

        static int Int(byte[] b, int off)
        {
            return BitConverter.ToInt32(b, off);
        }

        // A project.fat: root entry (data folder) with children 1..2, folder DATA with children
        // 3..4, and three file entries whose offsets are stale.
        static byte[] ProjectFat()
        {
            // After a 16-byte header come 16-byte entries: a name offset counted from the entry
            // table, then three values; names follow as null-terminated ASCII.
            string[] names = { "PSP_GAME\\USRDIR\\FILES", "DATA", "a.bin", "b.bin", "c.bin" };
            // For the files, the first value (99, 98, 97) is the stale offset FixFAT must
            // overwrite with the file's LBA; the other two are the size.
            int[,] entries = { { 0, 0x20001, 0 }, { 0, 0x20003, 0 }, { 99, 3000, 3000 }, { 98, 5000, 5000 }, { 97, 100, 100 } };
            var ms = new MemoryStream();
            ms.Write(Encoding.ASCII.GetBytes("FAT\0\0\0\0\0"), 0, 8);
            ms.WriteInt(names.Length);
            ms.WriteInt(0);
            // Names begin after the five entries at 5 * 16 = 80; the root name takes 21 + 1 bytes,
            // so DATA sits at 102.
            int nameOff = names.Length * 16;
            for (int i = 0; i < names.Length; i++)
            {
                ms.WriteInt(nameOff);
                for (int j = 0; j < 3; j++) ms.WriteInt(entries[i, j]);
                nameOff += names[i].Length + 1;
            }
            foreach (string name in names) ms.WriteString(name + "\0", Encoding.ASCII, -1, false);
            return ms.ToArray();
        }

        // PARAM.SFO with one 0x204 string field and one 0x404 int field.
        static byte[] ParamSfo()
        {
            // TITLE plus its terminator is 6 bytes, so PARENTAL_LEVEL's key offset is 6; the key
            // table is 23 bytes.
            byte[] keys = Encoding.ASCII.GetBytes("TITLE\0PARENTAL_LEVEL\0\0\0");
            var ms = new MemoryStream();
            // Header, then per field: key offset and format (two 16-bit halves), length, room, data offset.
            foreach (int v in new[] { 0x46535000, 0x101, 20 + 2 * 16, 20 + 2 * 16 + keys.Length, 2,
                0x204 << 16 | 0, 10, 16, 0, 0x404 << 16 | 6, 4, 4, 16 }) ms.WriteInt(v);
            ms.Write(keys, 0, keys.Length);
            // Nine characters and a terminator give the title length 10, padded to its 16-byte
            // room, so the integer 5 lands at data offset 16 and reads back as "5".
            ms.WriteString("Test Game\0\0\0\0\0\0\0", Encoding.UTF8, -1, false);
            ms.WriteInt(5);
            return ms.ToArray();
        }

        // Makes an image with genisoimage and writes a serial into the volume descriptor.
        static string MakeImage()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string data = Path.Combine(root, "tree", "PSP_GAME", "USRDIR", "FILES");
            Directory.CreateDirectory(Path.Combine(data, "DATA"));
            Directory.CreateDirectory(Path.Combine(data, "FAT"));
            File.WriteAllBytes(Path.Combine(root, "tree", "PSP_GAME", "PARAM.SFO"), ParamSfo());
            File.WriteAllBytes(Path.Combine(root, "tree", "PSP_GAME", "ICON0.PNG"), Fill('I', 200));
            File.WriteAllBytes(Path.Combine(data, "FAT", "project.fat"), ProjectFat());
            File.WriteAllBytes(Path.Combine(data, "a.bin"), DataA);
            File.WriteAllBytes(Path.Combine(data, "DATA", "b.bin"), DataB);
            File.WriteAllBytes(Path.Combine(data, "DATA", "c.bin"), DataC);
            string image = Path.Combine(root, "test.iso");
            var psi = new ProcessStartInfo("genisoimage", "-quiet -N -relaxed-filenames -allow-lowercase -l -o " + image + " " + Path.Combine(root, "tree"))
            {
                RedirectStandardError = true
            };
            using (Process p = Process.Start(psi))
            {
                // Standard error is drained before waiting so a full redirected pipe cannot stall
                // genisoimage.
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            using (var fs = new FileStream(image, FileMode.Open))
            {
                // Sector 16 is the ISO 9660 primary volume descriptor and byte 883 starts its
                // application-use area, where PVD.UMDSerial reads the serial.
                fs.WriteString("ULJS-00123", Encoding.ASCII, 16 * 2048 + 883, false);
            }
            return image;
        }

        // The first block of the image whose bytes start with data, found without the library.
        static int LbaOf(byte[] image, byte[] data)
        {
            // Returns the first 2048-byte block whose bytes begin with data, or -1.
            for (int lba = 0; lba * 2048 < image.Length; lba++)
            {
                if (image.Skip(lba * 2048).Take(data.Length).SequenceEqual(data)) return lba;
            }
            return -1;
        }

        static byte[] Extract(UMD umd, string path)
        {
            string outFile = Path.GetTempFileName();
            umd.ExtractFile(outFile, path);
            return File.ReadAllBytes(outFile);
        }

        [Fact]
        public void FixFatSetsEachFileOffsetToItsLba()
        {
            string image = MakeImage();
            UMDWorkCon.Program.FixFAT(image);

            byte[] iso = File.ReadAllBytes(image);
            // The FAT is found by its header; entries start 16 bytes in, and each file's offset
            // field is 4 bytes into its entry.
            int fat = LbaOf(iso, Encoding.ASCII.GetBytes("FAT\0\0\0\0\0")) * 2048 + 16;
            byte[] before = ProjectFat();
            // The folder entries and the name table must come through unchanged.
            Assert.Equal(before.Skip(16).Take(32), iso.Skip(fat).Take(32));
            Assert.Equal(LbaOf(iso, DataA), Int(iso, fat + 2 * 16 + 4));
            Assert.Equal(LbaOf(iso, DataB), Int(iso, fat + 3 * 16 + 4));
            Assert.Equal(LbaOf(iso, DataC), Int(iso, fat + 4 * 16 + 4));
            Assert.Equal(before.Skip(16 + 5 * 16), iso.Skip(fat + 5 * 16).Take(before.Length - 16 - 5 * 16));
        }

        [Fact]
        public void OpeningReadsParamSfoSerialAndFindsFiles()
        {
            string image = MakeImage();
            UMD umd = new UMD(image);

            Assert.Equal("Test Game", umd.ParamSFO.fields["TITLE"]);
            Assert.Equal("5", umd.ParamSFO.fields["PARENTAL_LEVEL"]);
            Assert.Equal("ULJS-00123", umd.PVD.UMDSerial);
            // FindFile takes a backslash path from the image root and returns null when the file
            // or any folder on the way is missing.
            UMD.DirectoryRecord b = umd.FindFile(B);
            Assert.Equal(5000, b.DataLength);
            Assert.Equal(LbaOf(File.ReadAllBytes(image), DataB), b.LBA);
            Assert.Null(umd.FindFile(Files + "DATA\\none.bin"));
            Assert.Null(umd.FindFile("PSP_GAME\\NONE\\b.bin"));
        }

        [Fact]
        public void ExtractAndReplaceFile()
        {
            string image = MakeImage();
            UMD umd = new UMD(image);
            Assert.Equal(DataB, Extract(umd, B));

            string newFile = Path.GetTempFileName();
            File.WriteAllBytes(newFile, Fill('N', 4000));
            int lba = umd.FindFile(A).LBA;
            // 4000 bytes fit a.bin's two blocks, so the LBA stays and b.bin is untouched; the
            // image is reopened to read the new state.
            umd.ReplaceFile(newFile, A);
            umd = new UMD(image);
            Assert.Equal(lba, umd.FindFile(A).LBA);
            Assert.Equal(Fill('N', 4000), Extract(umd, A));
            Assert.Equal(DataB, Extract(umd, B));

            File.WriteAllBytes(newFile, Fill('N', 2 * 2048 + 1));
            // 2 * 2048 + 1 bytes need a third block and are refused; unknown paths fail both
            // extract and replace.
            Assert.Equal("File too big", Assert.Throws<Exception>(() => umd.ReplaceFile(newFile, A)).Message);
            Assert.Equal("Path not found", Assert.Throws<Exception>(() => umd.ExtractFile(newFile, Files + "none.bin")).Message);
            Assert.Equal("Path not found", Assert.Throws<Exception>(() => umd.ReplaceFile(newFile, Files + "none.bin")).Message);
        }

        // A patch file as UMD.Patch reads it: count, then offset, length and name, then the data.
        static string PatchFile(string target, byte[] data)
        {
            string patch = Path.GetTempFileName();
            using (var fs = new FileStream(patch, FileMode.Create))
            {
                fs.WriteInt(1);
                // The stored offset, 16 plus the name's UTF-16 byte count, is where the data
                // starts in this file.
                fs.WriteInt(16 + Encoding.Unicode.GetByteCount(target));
                fs.WriteInt(data.Length);
                fs.WriteString(target);
                fs.Write(data, 0, data.Length);
            }
            return patch;
        }

        [Fact]
        public void PatchAndSaveInPlaceOrIntoNewImage()
        {
            string image = MakeImage();
            UMD umd = new UMD(image);
            // These 4000 bytes fit a.bin's two blocks, so Save writes into the image itself and no
            // .new file appears.
            umd.Patch(PatchFile(A, Fill('P', 4000)));
            umd.Save();
            Assert.False(File.Exists(image + ".new"));
            Assert.Equal(Fill('P', 4000), Extract(new UMD(image), A));

            umd = new UMD(image);
            int[] before = { umd.FindFile(B).LBA, umd.FindFile(C).LBA, umd.FindFile(Fat).LBA };
            // 6144 bytes need three blocks, one more than a.bin has, so Save writes image + ".new"
            // with b.bin, c.bin and project.fat each one block later and unchanged.
            umd.Patch(PatchFile(A, Fill('Q', 3 * 2048)));
            umd.Save();
            UMD saved = new UMD(image + ".new");
            Assert.Equal(Fill('Q', 3 * 2048), Extract(saved, A));
            Assert.Equal(DataB, Extract(saved, B));
            Assert.Equal(DataC, Extract(saved, C));
            Assert.Equal(ProjectFat(), Extract(saved, Fat));
            Assert.Equal(new[] { before[0] + 1, before[1] + 1, before[2] + 1 },
                new[] { saved.FindFile(B).LBA, saved.FindFile(C).LBA, saved.FindFile(Fat).LBA });
            // The descriptor's volume size is the new file's length in blocks, rounded up.
            Assert.Equal((new FileInfo(image + ".new").Length + 2047) / 2048, saved.PVD.Volume_Space_Size);
            // The object that saved now reads the rebuilt image, whose LBAs its records hold.
            Assert.Equal(DataB, Extract(umd, B));
        }

        [Fact]
        public void ByteOrderHelpersAndReadStringWithEndMark()
        {
            // Little-endian bytes then big-endian ones, four each by default or as many as the
            // size asks.
            Assert.Equal(new byte[] { 1, 0, 0, 0, 0, 0, 0, 1 }, DC.GetBytes_LE_BE(1));
            Assert.Equal(new byte[] { 2, 1, 1, 2 }, DC.GetBytes_LE_BE(0x0102, 2));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, DC.GetBytes_BE(0x01020304));
            Assert.Equal(new byte[] { 1, 2 }, DC.GetBytes_BE(0x0102, 2));
            Assert.Equal(0x01020304, DC.ToInt32_BE(new byte[] { 9, 1, 2, 3, 4 }, 1));
            Assert.Equal(0x0102, DC.ToInt32_BE(new byte[] { 1, 2 }, 0, 2));

            var ms = new MemoryStream(Encoding.ASCII.GetBytes("xabc\0de\0"));
            // ReadString starts at the given position, stops at the end mark and leaves the stream
            // past it (5 after "abc" and its terminator); -1 continues from the current position.
            Assert.Equal("abc", ms.ReadString(Encoding.ASCII, new byte[1], 1));
            Assert.Equal(5, ms.Position);
            Assert.Equal("de", ms.ReadString(Encoding.ASCII, new byte[1], -1));
        }
    }
}
