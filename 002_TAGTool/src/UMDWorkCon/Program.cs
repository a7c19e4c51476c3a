/*
 * Takes a UMD image path as the first argument and makes each file entry in project.fat point to
 * that file's actual LBA. It reads the table's 16-byte entries, builds each entry's path from its
 * directory entries, looks each file up in the image and writes the table back in place. Any
 * exception, including a missing argument, is printed with its message.
 */
using System;
using System.Text;
using System.IO;
using TAG_Tool;

namespace UMDWorkCon
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                FixFAT(args[0]);
            }
            catch(Exception e)
            {
                Console.WriteLine("Ошибка {0}", e.Message);
            }
        }

        public static void FixFAT(string ISOPath)
        {
            FileInfo fi = new FileInfo(ISOPath);
            // UMD's constructor closes its own stream, so the image can be opened for writing
            // below.
            UMD umd = new UMD(ISOPath);
            UMD.DirectoryRecord fat = umd.FindFile("PSP_GAME\\USRDIR\\FILES\\FAT\\project.fat");
            int FATBase = fat.LBA * UMD.LB;
            using (FileStream fs = new FileStream(ISOPath, FileMode.Open))
            {
                // The count is at +8, the entries (NameOff, Offset, PackSize, Size) start at +16,
                // and the names are zero-terminated ASCII at +16 + NameOff.
                fs.Seek(FATBase + 8, SeekOrigin.Begin);
                int FileCount = fs.ReadInt();
                int LengthLBATable = fs.ReadInt();
                Params[] TableLBA = new Params[FileCount];
                for (int i = 0; i < FileCount; i++)
                {
                    TableLBA[i] = new Params();
                    TableLBA[i]["NameOff"] = fs.ReadInt();
                    TableLBA[i]["Offset"] = fs.ReadInt();
                    TableLBA[i]["PackSize"] = fs.ReadInt();
                    TableLBA[i]["Size"] = fs.ReadInt();
                    TableLBA[i]["FullPath"] = "";
                }
                byte[] end = new byte[1];
                for (int i = 0; i < FileCount; i++)
                {
                    TableLBA[i]["Name"] = fs.ReadString(Encoding.ASCII, end, FATBase + (int)TableLBA[i]["NameOff"] + 16);
                    if (i == 0) TableLBA[i]["FullPath"] = TableLBA[i]["Name"]; else TableLBA[i]["FullPath"] = TableLBA[i]["FullPath"] + "\\" + TableLBA[i]["Name"];
                    // A Size of 0 marks a directory: the low 16 bits of PackSize give the first
                    // child and the high bits the child count. For example, 0x00030005 passes this
                    // path to entries 5, 6 and 7, which append their own names later.
                    if ((int)TableLBA[i]["Size"] == 0)
                    {
                        int firstChild = (int)TableLBA[i]["PackSize"] % 0x10000;
                        int childCount = (int)TableLBA[i]["PackSize"] / 0x10000;
                        for (int j = firstChild; j < firstChild + childCount; j++)
                        {
                            TableLBA[j]["FullPath"] = TableLBA[i]["FullPath"];
                        }
                    }
                }
                for (int i = 0; i < FileCount; i++)
                {
                    if ((int)TableLBA[i]["Offset"] > 0)
                    {
                        UMD.DirectoryRecord f = umd.FindFile((string)TableLBA[i]["FullPath"]);
                        if ((int)TableLBA[i]["Offset"] != f.LBA )
                        {
                            TableLBA[i]["Offset"] = f.LBA;
                        }
                    }
                }
                // Every field is rewritten in order, so only the replaced Offsets differ.
                fs.Seek(FATBase + 16, SeekOrigin.Begin);
                for (int i = 0; i < FileCount; i++)
                {
                    fs.WriteInt((int)TableLBA[i]["NameOff"]);
                    fs.WriteInt((int)TableLBA[i]["Offset"]);
                    fs.WriteInt((int)TableLBA[i]["PackSize"]);
                    fs.WriteInt((int)TableLBA[i]["Size"]);
                }
            }
        }
        private struct LBA_Pack
        {
            public int off;
            public int len;
            public string Name;
        }
    }
}
