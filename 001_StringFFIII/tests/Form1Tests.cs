/*
 * Round-trip tests for the archive that Form1's private PackDir builds from a folder of text
 * files, and for the files its UnpackDir writes back. Each test makes its own temp folder and
 * writes eleven files, each with two lines. It packs them through reflection, then either reads
 * the archive's header, offset table and blocks byte by byte, or unpacks it and compares each
 * file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace String_FFIII.Tests
{
    public class Form1Tests
    {
        /// <summary>
        /// With eleven files, name order (file1, file10, file2) differs from number order, and the
        /// test still expects block i to hold file i.
        /// </summary>
        const int Files = 11;

        // The non-blank lines of file<i>.txt; file 3 holds non-ASCII text.
        static string[] Lines(int i)
        {
            // Each line is an 8-digit hex id, '|', one hex digit, '| ' and the text, so for i = 3
            // the second line is 00000203|3| Привет, мир.
            return new[]
            {
                (0x100 + i).ToString("X8") + "|1| Block " + i + " first",
                (0x200 + i).ToString("X8") + "|" + (i % 16).ToString("X1") + "| " + (i == 3 ? "Привет, мир" : "second " + i),
            };
        }

        // Calls one of the form's own private jobs, as its buttons do.
        static void Call(string method, FileStream file, string path)
        {
            using (var form = new Form1())
            {
                // The private job takes the open stream and a folder path; the form is disposed
                // after each call.
                typeof(Form1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { file, path });
            }
        }

        // Makes a "@t.bin" folder of file0.txt..file10.txt (with a blank line in each) and packs it.
        static string PackFolder(string root)
        {
            string dir = Path.Combine(root, "@t.bin");
            Directory.CreateDirectory(dir);
            for (int i = 0; i < Files; i++)
            {
                string[] l = Lines(i);
                // UTF-8 without a byte order mark, CRLF endings and a blank line between the two
                // lines, which must not become an entry.
                File.WriteAllText(Path.Combine(dir, "file" + i + ".txt"), l[0] + "\r\n\r\n" + l[1] + "\r\n", new UTF8Encoding(false));
            }
            string archive = Path.Combine(root, "t.bin_new");
            using (var fs = new FileStream(archive, FileMode.Create))
            {
                Call("PackDir", fs, dir);
            }
            return archive;
        }

        static string NewRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }

        [Fact]
        public void PackFolderWritesBlockIFromFileI()
        {
            byte[] a = File.ReadAllBytes(PackFolder(NewRoot()));

            // The block count comes first; the offset table starts at byte 16 with an 8-byte start
            // and length per block.
            Assert.Equal(Files, BitConverter.ToInt32(a, 0));
            for (int i = 0; i < Files; i++)
            {
                int start = BitConverter.ToInt32(a, 16 + i * 8);
                int length = BitConverter.ToInt32(a, 16 + i * 8 + 4);
                // Blocks start on 16-byte boundaries with a four-byte signature, hold the line
                // count at +8 and 12-byte entries from +16.
                Assert.Equal(0, start % 16);
                Assert.Equal(new byte[] { 0x4D, 0x53, 0x44, 0x41 }, a.Skip(start).Take(4));
                string[] l = Lines(i);
                Assert.Equal(l.Length, BitConverter.ToInt32(a, start + 8));
                for (int j = 0; j < l.Length; j++)
                {
                    int e = start + 16 + j * 12;
                    // Entry layout: the id from the eight hex digits, the one-digit value as a
                    // byte at +4, and the text's offset in the block at +8.
                    Assert.Equal(Convert.ToInt32(l[j].Substring(0, 8), 16), BitConverter.ToInt32(a, e));
                    Assert.Equal(Convert.ToByte(l[j].Substring(9, 1), 16), a[e + 4]);
                    int ptr = BitConverter.ToInt32(a, e + 8);
                    // A text ends where the next entry's text begins, or at the block's end, and
                    // is UTF-16 followed by two null characters.
                    int end = j + 1 < l.Length ? BitConverter.ToInt32(a, e + 12 + 8) : length;
                    Assert.Equal(l[j].Substring(12) + "\0\0", Encoding.Unicode.GetString(a, start + ptr, end - ptr));
                }
            }
        }

        [Fact]
        public void ExtractTextsWritesEachBlockBack()
        {
            string root = NewRoot();
            string archive = PackFolder(root);
            string outDir = Path.Combine(root, "@t.bin_new");
            Directory.CreateDirectory(outDir);
            using (var fs = new FileStream(archive, FileMode.Open))
            {
                Call("UnpackDir", fs, outDir);
            }

            Assert.Equal(Files, Directory.GetFiles(outDir).Length);
            for (int i = 0; i < Files; i++)
            {
                // Unpacked files hold the lines joined by CRLF as UTF-8 with no byte order mark,
                // and the blank line is gone.
                byte[] expected = Encoding.UTF8.GetBytes(string.Join("\r\n", Lines(i)) + "\r\n");
                Assert.Equal(expected, File.ReadAllBytes(Path.Combine(outDir, "file" + i + ".txt")));
            }
        }
    }
}
