/*
 * Converts a container of text tables into a folder of editable UTF-8 text files, and builds a new
 * container from such a folder. Extraction goes from button1_Click through UnpackDir, which walks
 * the container's entry table and passes each entry's bytes to UnpackText. Packing goes from
 * button2_Click through PackDir, which rebuilds each entry with PackText and writes the entry
 * table last. Both directions expect entries to be named file0.txt, file1.txt and so on, in table
 * order.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Windows.Forms;
namespace String_FFIII
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }
        private void Form1_Load(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Container layout: a 4-byte entry count at offset 0, then from offset 16 one 8-byte
        /// record per entry holding the start offset and then the length. For example, entry 2's
        /// record sits at 16 + 2*8 = 32.
        /// </summary>
        private void UnpackDir(FileStream file, String Path)
        {
            Byte[] buf = new Byte[4];
            file.Read(buf, 0, buf.Length);

            int count = BitConverter.ToInt32(buf, 0);

            for (int i = 0; i < count; i++)
            {
                file.Seek(16 + (i * 8), SeekOrigin.Begin);
                file.Read(buf, 0, buf.Length);
                int start = BitConverter.ToInt32(buf, 0);

                file.Seek(16 + (i * 8) + 4, SeekOrigin.Begin);
                file.Read(buf, 0, buf.Length);
                int length = BitConverter.ToInt32(buf, 0);

                file.Seek(start, SeekOrigin.Begin);
                buf = new Byte[length];
                file.Read(buf, 0, buf.Length);

                UnpackText(buf, Path + "\\file" + i.ToString() + ".txt");
            }
            
        }
        /// <summary>
        /// The entry count comes from the number of files in the folder, but the files are opened
        /// by index as file0.txt up to file{count-1}.txt.
        /// </summary>
        private void PackDir(FileStream file, String Path)
        {
            DirectoryInfo dir = new DirectoryInfo(Path);
            FileInfo[] files = dir.GetFiles();
            int count = files.Length;

            // The header holds 16 bytes plus 8 per entry, rounded up to a multiple of 16. For
            // example, 3 files give 40 bytes, padded to 48.
            int BaseAdr = 16+count*8;
            if (BaseAdr % 16 != 0) BaseAdr += 16 - BaseAdr % 16;
            
            byte[] tempfile;
            
            byte[] Header = new byte[BaseAdr];
            
            BitConverter.GetBytes(count).CopyTo(Header, 0);

            // Writing the header now reserves its space and places the first entry at BaseAdr. The
            // records are filled in during the loop, and the header is written again at offset 0
            // once all entries are known.
            file.Write(Header, 0, Header.Length);
            for (int i = 0; i < count; i++)
            {
                tempfile = PackText(Path + "\\file" + i.ToString() + ".txt");

                BitConverter.GetBytes(BaseAdr).CopyTo(Header, 16+i*8);
                BitConverter.GetBytes(tempfile.Length).CopyTo(Header, 16 + i * 8 + 4);
                
                file.Write(tempfile, 0, tempfile.Length);

                BaseAdr += tempfile.Length;
                // Each entry starts on a 16-byte boundary. For example, a 70-byte entry at 48 ends
                // at 118, so the next one starts at 128.
                if (BaseAdr % 16 != 0) BaseAdr += 16 - BaseAdr % 16;
                file.Seek(BaseAdr, SeekOrigin.Begin);
            }

            file.Seek(0, SeekOrigin.Begin);
            file.Write(Header, 0, Header.Length);
        }
        /// <summary>
        /// Table layout: the string count at offset 8, then 12-byte records from offset 16, each
        /// with a 4-byte id, a category byte at +4 and a text pointer at +8. Each output line is
        /// the id as 8 hex digits, "|", the category in hex, "| ", then the text.
        /// </summary>
        private void UnpackText(Byte[] buf, String Path)
        {

            FileStream outfile = new FileStream(Path, FileMode.Create);
            int id;
            int cat;
            int size;
            int ptr;
            int count = BitConverter.ToInt32(buf, 8);
            using (outfile)
            {
                for (int i = 0; i < count; i++)
                {
                    id = BitConverter.ToInt32(buf, 16 + (i * 12));
                    cat = buf[16 + (i * 12) + 4];
                    ptr = BitConverter.ToInt32(buf, 16 + (i * 12) + 8);
                    if (i == count - 1) size = buf.Length - ptr;
                    else size = BitConverter.ToInt32(buf, 16 + (i + 1) * 12 + 8) - ptr;
                    // A string's size is the gap to the next pointer, or to the end of the buffer
                    // for the last one, minus its 4-byte terminator. For example, pointers 100 and
                    // 120 give 16 bytes, which is 8 UTF-16 characters.
                    size = size - 4;
                    
                    byte[] temp = new byte[size];
                    Array.Copy(buf, ptr, temp, 0, size);

                    string outstring = 
                        id.ToString("X8") 
                        +"|"+ cat.ToString("X1") +"| " 
                        +	   Encoding.Unicode.GetString(temp)	+ "\r\n";

                    var outbuf = Encoding.UTF8.GetBytes(outstring);

                    outfile.Write(outbuf, 0, outbuf.Length);
                }

            }
        }
        /// <summary>
        /// Inverse of UnpackText. The text starts at character 12, after the "XXXXXXXX|C| " prefix,
        /// and takes 2 bytes per character plus a 4-byte terminator. For example, a 20-character
        /// line needs 8*2 + 4 = 20 bytes.
        /// </summary>
        private Byte[] PackText(String Path)
        {
            FileStream infile = new FileStream(Path, FileMode.Open);

            byte[] outbuf, filebuf;
            string instring;
            int id, endptr, TextPtr;
            string[] strings;
            using (infile)
            {
                filebuf = new byte[infile.Length];
                infile.Read(filebuf, 0, filebuf.Length);
                instring = Encoding.UTF8.GetString(filebuf);

                // Dropping empty entries means blank lines, including the one after a trailing
                // CRLF, produce no record.
                strings = instring.Split(new string[] { "\r\n" },
                    StringSplitOptions.RemoveEmptyEntries);

                endptr = 16+strings.Length*12;
                TextPtr = endptr;
                for (int i = 0; i < strings.Length; i++)
                {
                    endptr += (strings[i].Length - 12) * 2 + 4;
                }
                outbuf = new byte[endptr];

                //MSD Magic
                outbuf[0] = 0x4D;
                outbuf[1] = 0x53;
                outbuf[2] = 0x44;
                outbuf[3] = 0x41;
                outbuf[4] = 0x00;
                outbuf[5] = 0x00;
                outbuf[6] = 0x01;
                outbuf[7] = 0x00;

                BitConverter.GetBytes(strings.Length).CopyTo(outbuf, 8);
                // Template for the 4-byte category field. Its first byte is replaced by each
                // line's single hex category digit at index 9.
                byte[] tempbuf = new byte[]{0x01,0x00,0xCC,0xCC};
                for (int i = 0; i < strings.Length; i++)
                {
                    id = int.Parse(strings[i].Substring(0,8),
                        System.Globalization.NumberStyles.HexNumber);
                    BitConverter.GetBytes(id).CopyTo(outbuf, 16 + i * 12);
                    tempbuf[0] = byte.Parse(strings[i].Substring(9, 1),
                        System.Globalization.NumberStyles.HexNumber);
                    tempbuf.CopyTo(outbuf, 16 + i * 12 + 4);
                    BitConverter.GetBytes(TextPtr).CopyTo(outbuf, 16 + i * 12 + 8);
                    Encoding.Unicode.GetBytes(strings[i].Substring(12)+"\0\0").CopyTo(outbuf, TextPtr);
                    TextPtr +=(strings[i].Length - 12)*2+4;
                }

            }


            return outbuf;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            if (dlgFileOpen.ShowDialog() != DialogResult.OK) return;

            FileInfo fileInfo = new FileInfo(dlgFileOpen.FileName);
            // The folder is named "@" plus the file name and sits beside the container.
            // button2_Click relies on this prefix.
            Directory.CreateDirectory(fileInfo.DirectoryName + "\\@" + fileInfo.Name);

            using (FileStream file = new FileStream(dlgFileOpen.FileName, FileMode.Open))
            {
                UnpackDir(file, fileInfo.DirectoryName + "\\@" + fileInfo.Name);
            }
        }

        private void button2_Click(object sender, EventArgs e)
        {
            if (dlgFolder.ShowDialog() != DialogResult.OK) return;
            
            DirectoryInfo dirInfo = new DirectoryInfo(dlgFolder.SelectedPath);
            // The new container goes beside the chosen folder. The folder name loses its first
            // character and gains "_new", so "@data.bin" becomes "data.bin_new".
            using( FileStream file = new FileStream(
                dirInfo.Parent.FullName
                +"\\"
                +dirInfo.Name.Substring(1)
                +"_new",FileMode.Create))
            {
                this.PackDir(file, dirInfo.FullName);
            }
        }
    }
}
