/*
 * Reads a PSP UMD image laid out as ISO 9660 with 2048-byte sectors, and extracts or replaces
 * files in it. The constructor parses the volume descriptor at sector 16, the little-endian path
 * table and each directory's records into the flat Files list. It then sorts that list by LBA,
 * gives each record the number of sectors before the next one, and loads PARAM.SFO into a
 * key/value table. Replacements are queued on records by Patch or NewFile and written by Save,
 * either in place or by copying the image to a new file with files moved to new LBAs. Each record
 * keeps its raw bytes, which are patched before being written back at the record's own offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace TAG_Tool
{
    class UMD
    {
        /// <summary>
        /// The image path every later method opens; a rebuilding Save points it at the new image.
        /// </summary>
        string sPath;
        public VolumeDescriptor PVD;
        public PathTable PT;
        public List<DirectoryDescriptor> Dirs;
        public SFO ParamSFO;
        public List<DirectoryRecord> Files = new List<DirectoryRecord>();
        /// <summary>
        /// The lowest LBA of any non-folder record. Everything before it is copied unchanged when
        /// the image is rebuilt.
        /// </summary>
        int FirstFileLBA = 0;

        public UMD(string Path)
        {
            sPath = Path;
            using (FileStream fs = new FileStream(sPath, FileMode.Open, FileAccess.Read))
            {
                PVD = new VolumeDescriptor(fs, 16);
                PT = new PathTable(fs, PVD);
                Dirs = new List<DirectoryDescriptor>(PT.Items.Count);
                // Dirs is filled in path-table order, so an index returned by FindDir is also an
                // index into Dirs.
                foreach (Path_Table_Entry pte in PT.Items)
                {
                    Dirs.Add(new DirectoryDescriptor(fs, pte.LBA, Files));
                }
                FormLayout();
                DirectoryRecord dr = FindFile("PSP_GAME\\PARAM.SFO");
                fs.Seek(dr.LBA * LB, SeekOrigin.Begin);
                ParamSFO = new SFO(fs);
                dr = FindFile("PSP_GAME\\ICON0.PNG");
                MemoryStream icon = new MemoryStream();
                DC.CopyTo(fs, icon, dr.LBA * LB, dr.DataLength);
                icon.Seek(0, SeekOrigin.Begin);
            }
            foreach (DirectoryRecord dr in Files)
            {
                if (!dr.IsFolder)
                {
                    // Zero means "not set yet", so the first file found seeds the minimum.
                    if (FirstFileLBA == 0) FirstFileLBA = dr.LBA;
                    if (FirstFileLBA > dr.LBA) FirstFileLBA = dr.LBA;
                }
            }
        }

        /// <summary>
        /// Reads a patch file that also holds the replacement data. It contains a 4-byte count,
        /// then for each entry a 4-byte offset, a 4-byte length and a length-prefixed UTF-16 image
        /// path. Each matching record is pointed at this same file with that offset and length;
        /// unknown paths are skipped.
        /// </summary>
        public void Patch(string Path)
        {
            DirectoryRecord dr;
            using (FileStream fs = new FileStream(Path, FileMode.Open))
            {
                int count = fs.ReadInt();
                Params[] items = new Params[count];
                for (int i = 0; i < items.Length; i++)
                {
                    items[i] = new Params();
                    items[i]["Offset"] = fs.ReadInt();
                    items[i]["Length"] = fs.ReadInt();
                    items[i]["Name"] = fs.ReadString();
                    dr = FindFile((string)items[i]["Name"]);
                    if (dr != null)
                    {
                        dr.NewFileName = Path;
                        dr.NewFileOffset = (int)items[i]["Offset"];
                        dr.NewFileLength = (int)items[i]["Length"];
                    }
                }
            }
        }

        /// <summary>
        /// Nothing is written unless some record has NewFileName set or Force is true. If every new
        /// file fits its record's FreeBlocks, or belongs to the last record (FreeBlocks 0), the
        /// current image is overwritten in place. Otherwise the image is rebuilt into Path, or into
        /// the current path plus ".new" when Path is empty.
        /// </summary>
        public void Save(string Path = "", bool SaveLBA = true, bool Force = false)
        {
            bool changed = false;
            bool rebuild = false;
            string target;
            if (Path.Length == 0) target = sPath + ".new"; else target = Path;
            foreach (DirectoryRecord dr in Files)
            {
                if (dr.NewFileName != null)
                {
                    changed = true;
                    // Rounds up to whole sectors: 5000 bytes are 2 full sectors plus 904 bytes, so
                    // 3 blocks.
                    int blocks = dr.NewFileLength % LB != 0 ? dr.NewFileLength / LB + 1 : dr.NewFileLength / LB;
                    if (blocks > dr.FreeBlocks && dr.FreeBlocks != 0 || dr.NewFileRemake) rebuild = true;
                }
            }
            if (!(changed || Force)) return;
            if (rebuild || Force)
            {
                using (FileStream src = new FileStream(sPath, FileMode.Open, FileAccess.Read))
                {
                    using (FileStream dst = new FileStream(target, FileMode.Create))
                    {
                        int cLBA = FirstFileLBA;
                        byte[] buf = new byte[LB];
                        // Copies every sector before the first file unchanged, including any
                        // directory sectors there, so each record's selfOffs points to a copy in
                        // dst.
                        for (int i = 0; i < FirstFileLBA; i++)
                        {
                            src.Read(buf, 0, LB);
                            dst.Write(buf, 0, LB);
                        }
                        foreach (DirectoryRecord dr in Files.OrderBy(DirectoryRecord => DirectoryRecord.LBA))
                        {
                            if (dr.IsFolder) continue;
                            Log.WriteLine(dr.Name);
                            if (dr.NewFileName == null)
                            {
                                // The source is positioned at the old LBA here, before the LBA
                                // setter below replaces that value.
                                src.Seek(dr.LBA * LB, SeekOrigin.Begin);
                                dst.Seek(dr.selfOffs, SeekOrigin.Begin);
                                // With SaveLBA a file never moves earlier than its old place. With
                                // cLBA 310 and LBA 320 the file stays at 320, keeping the gap;
                                // with cLBA 330 it moves to 330.
                                if (SaveLBA && cLBA < dr.LBA) cLBA = dr.LBA;
                                dr.LBA = cLBA;
                                dr.Save(dst);
                                dst.Seek(cLBA * LB, SeekOrigin.Begin);
                                int rem = dr.DataLength;
                                int ts = LB;
                                while (rem > 0)
                                {
                                    ts = rem > LB ? LB : rem;
                                    src.Read(buf, 0, ts);
                                    dst.Write(buf, 0, ts);
                                    rem -= ts;
                                }
                                // Advances by the size rounded up to sectors, so a 5000-byte file
                                // at 300 puts the next file at 303.
                                cLBA += dr.DataLength / LB;
                                if (dr.DataLength % LB != 0) cLBA++;
                            }
                            else
                            {
                                src.Seek(dr.LBA * LB, SeekOrigin.Begin);
                                dst.Seek(dr.selfOffs, SeekOrigin.Begin);
                                // Set before Save and before cLBA advances, so the record stores
                                // the new length and the next file starts after the new data.
                                dr.DataLength = dr.NewFileLength;
                                if (SaveLBA && cLBA < dr.LBA) cLBA = dr.LBA;
                                dr.LBA = cLBA;
                                dr.Save(dst);
                                dst.Seek(cLBA * LB, SeekOrigin.Begin);
                                ReplaceFile(dr, src, dst);
                                cLBA += dr.DataLength / LB;
                                if (dr.DataLength % LB != 0) cLBA++;
                            }
                        }
                        // The volume size, in both byte orders at 80, ends with the last file.
                        dst.Seek(16 * LB + 80, SeekOrigin.Begin);
                        dst.Write(DC.GetBytes_LE_BE(cLBA, 4), 0, 8);
                        PVD.Volume_Space_Size = cLBA;
                    }
                }
                // The records now hold the rebuilt image's LBAs and sizes, so later calls use it.
                sPath = target;
                // Recomputes FreeBlocks from the new LBAs so a later Save checks against the
                // rebuilt layout.
                FormLayout();
            }
            else
            {
                using (FileStream fs = new FileStream(sPath, FileMode.Open))
                {
                    foreach (DirectoryRecord dr in Files)
                    {
                        if (dr.NewFileName != null)
                        {
                            fs.Seek(dr.selfOffs, SeekOrigin.Begin);
                            dr.DataLength = dr.NewFileLength;
                            dr.Save(fs);
                            fs.Seek(dr.LBA * LB, SeekOrigin.Begin);
                            ReplaceFile(dr, fs, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies NewFileLength bytes from NewFileOffset in the NewFileName file into dfs, or into
        /// sfs when dfs is null. Writing happens at that stream's current position, so callers seek
        /// to the file's sector first.
        /// </summary>
        public void ReplaceFile(DirectoryRecord dr, Stream sfs, Stream dfs = null)
        {
            using (FileStream fs = new FileStream(dr.NewFileName, FileMode.Open))
            {
                if (dfs != null) DC.CopyTo(fs, dfs, dr.NewFileOffset, dr.NewFileLength); else DC.CopyTo(fs, sfs, dr.NewFileOffset, dr.NewFileLength);
            }
        }

        public void ReplaceFile(string Path, string TargetPath)
        {
            using (FileStream fs = new FileStream(Path, FileMode.Open))
            {
                ReplaceFile(fs, (int)fs.Length, TargetPath);
            }
        }

        /// <summary>
        /// Overwrites one image file in place with size bytes read from fsFile's current position;
        /// its LBA never changes. An empty TargetPath returns without doing anything. An unknown
        /// path throws, and so does data needing more sectors than FreeBlocks, unless FreeBlocks is
        /// 0 (the last record).
        /// </summary>
        public void ReplaceFile(Stream fsFile, int size, string TargetPath)
        {
            DirectoryRecord dr;
            if (TargetPath.Length > 0)
            {
                dr = FindFile(TargetPath);
                if (dr == null) throw new Exception("Path not found");
            }
            else
            {
                return;
            }
            int blocks = size % LB != 0 ? size / LB + 1 : size / LB;
            if (blocks > dr.FreeBlocks && dr.FreeBlocks != 0)
            {
                throw new Exception("File too big");
            }
            using (FileStream fs = new FileStream(sPath, FileMode.Open))
            {
                fs.Seek(dr.selfOffs, SeekOrigin.Begin);
                dr.DataLength = size;
                dr.Save(fs);
                fs.Seek(dr.LBA * LB, SeekOrigin.Begin);
                byte[] buf = new byte[LB];
                int rem = size;
                int ts = LB;
                while (rem > 0)
                {
                    ts = rem > LB ? LB : rem;
                    fsFile.Read(buf, 0, ts);
                    fs.Write(buf, 0, ts);
                    rem -= ts;
                }
            }
        }

        /// <summary>
        /// Copies DataLength bytes of image file TargetPath into a new file at Path. An empty
        /// TargetPath returns before Path is created.
        /// </summary>
        public void ExtractFile(string Path, string TargetPath)
        {
            DirectoryRecord dr;
            if (TargetPath.Length > 0)
            {
                dr = FindFile(TargetPath);
                if (dr == null) throw new Exception("Path not found");
            }
            else
            {
                return;
            }
            using (FileStream fs = new FileStream(Path, FileMode.Create))
            {
                using (FileStream iso = new FileStream(sPath, FileMode.Open, FileAccess.Read))
                {
                    iso.Seek(dr.LBA * LB, SeekOrigin.Begin);
                    DC.CopyTo(iso, fs, -1, dr.DataLength);
                }
            }
        }

        /// <summary>
        /// Takes a backslash-separated path such as "PSP_GAME\PARAM.SFO". The path table resolves
        /// the folder part to a Dirs index, and the last segment must equal a record Name exactly.
        /// Returns null when either lookup fails.
        /// </summary>
        public DirectoryRecord FindFile(string UMDPath)
        {
            int dir = PT.FindDir(UMDPath);
            if (dir < 0) return null;
            string name = UMDPath.Split('\\').Last();
            return Dirs[dir].FindFile(name);
        }

        /// <summary>
        /// Sorts Files by LBA and sets each record's FreeBlocks to the sector distance to the next
        /// record, so LBAs 300 and 303 give 3. The last record gets 0, which the size checks treat
        /// as unlimited. Folder records are in the list too, so a file's space ends at whatever
        /// record follows it.
        /// </summary>
        void FormLayout()
        {
            Files.Sort(CompareFilesByLBA);
            int count = Files.Count;
            for (int i = 1; i < count; i++)
            {
                Files[i - 1].FreeBlocks = Files[i].LBA - Files[i - 1].LBA;
            }
            Files[count - 1].FreeBlocks = 0;
        }

        static int CompareFilesByLBA(DirectoryRecord f1, DirectoryRecord f2)
        {
            return f1.LBA.CompareTo(f2.LBA);
        }

        /// <summary>
        /// Sector size in bytes; an LBA times LB is a byte offset in the image.
        /// </summary>
        public static int LB = 0x800;

        /// <summary>
        /// Reads sector 16: the volume size at offset 80, the path table size at 132, the sector of
        /// the little-endian path table at 140, the root record at 156, and 10 ASCII bytes from 883
        /// as UMDSerial.
        /// </summary>
        public class VolumeDescriptor
        {
            public int Volume_Space_Size;
            public int Path_Table_Size, Location_of_Type_L_Path_Table;
            public DirectoryRecord rootDR;
            public string UMDSerial;
            public VolumeDescriptor(FileStream fs, int LBA)
            {
                byte[] b = new byte[LB];
                fs.Seek(16 * LB, SeekOrigin.Begin);
                fs.Read(b, 0, b.Length);
                Volume_Space_Size = BitConverter.ToInt32(b, 80);
                Path_Table_Size = BitConverter.ToInt32(b, 132);
                Location_of_Type_L_Path_Table = BitConverter.ToInt32(b, 140);
                fs.Seek(16 * LB + 156, SeekOrigin.Begin);
                rootDR = new DirectoryRecord(fs);
                fs.Seek(16 * LB + 883, SeekOrigin.Begin);
                UMDSerial = fs.ReadString(Encoding.ASCII, -1, 10);
            }
        }

        /// <summary>
        /// Entries in table order. An entry's 1-based position is the ParentDir number its children
        /// store, and parents precede their children.
        /// </summary>
        public class PathTable
        {
            public List<Path_Table_Entry> Items = new List<Path_Table_Entry>();
            public PathTable(FileStream fs, VolumeDescriptor PVD)
            {
                byte[] b = new byte[PVD.Path_Table_Size];
                fs.Seek(PVD.Location_of_Type_L_Path_Table * LB, SeekOrigin.Begin);
                fs.Read(b, 0, b.Length);
                for (int cPos = 0; cPos < b.Length; cPos += Items.Last().Length )
                {
                    Items.Add(new Path_Table_Entry(b, cPos));
                }
            }

            /// <summary>
            /// Matches every segment but the last (the file name) in one forward pass, starting
            /// from parent number 1, the root. Example "PSP_GAME\USRDIR\X": if PSP_GAME with parent
            /// 1 is entry 1, the pass next looks for USRDIR with parent 2 and returns USRDIR's
            /// index. A missing segment gives -1, and a path with no backslash gives 0.
            /// </summary>
            public int FindDir(string Path)
            {
                int di = 0;
                string[] dirs = Path.Split('\\');
                if (dirs.Length < 2) return 0;
                int Par = 0;
                int cPar = 1;
                for (int i = 0; i < Items.Count; i++)
                {
                    if (Items[i].Name == dirs[di] && Items[i].ParentDir == cPar)
                    {
                        di++;
                        Par = i;
                        cPar = i + 1;
                    }
                    if (di > dirs.Length - 2)
                    {
                        break;
                    }
                }
                if( di > dirs.Length-2) return Par; else return -1;
            }
            public Path_Table_Entry this[int ind]
            {
                get { return Items[ind]; }
            }
        }

        /// <summary>
        /// Byte 0 holds the name length, bytes 2-5 the LBA, bytes 6-7 the parent number, and the
        /// name starts at byte 8 and is padded to an even length.
        /// </summary>
        public class Path_Table_Entry
        {
            public int LBA;
            public int ParentDir;
            public string Name;
            int pad;
            public Path_Table_Entry(byte[] b, int off)
            {
                LBA = BitConverter.ToInt32(b, off + 2);
                ParentDir = BitConverter.ToInt16(b, off + 6);
                Name = Encoding.ASCII.GetString(b, off + 8, b[off]);
                if (Name.Length % 2 == 1) pad = 1; else pad = 0;
            }
            /// <summary>
            /// Entry size: "PSP_GAME" takes 8 + 8 + 0 = 16 bytes, and "FAT" takes 3 + 8 + 1 = 12.
            /// </summary>
            public int Length
            {
                get { return Name.Length + 8 + pad; }
            }
        }

        /// <summary>
        /// After the "." and ".." records, each sector is read until a record length of 0, and then
        /// the next sector begins; DataLength / LB is the sector count. Every record found goes
        /// into both nodes and the shared RootList, which is UMD.Files.
        /// </summary>
        public class DirectoryDescriptor
        {
            public DirectoryRecord self;
            public DirectoryRecord parent;
            public List<DirectoryRecord> nodes = new List<DirectoryRecord>();

            public DirectoryDescriptor(FileStream fs, int LBA, List<DirectoryRecord> RootList)
            {
                fs.Seek(LBA * LB, SeekOrigin.Begin);
                self = new DirectoryRecord(fs);
                parent = new DirectoryRecord(fs);
                DirectoryRecord tmp;
                for (int ln = 0; ln < self.DataLength / UMD.LB; ln++)
                {
                    do
                    {
                        tmp = new DirectoryRecord(fs);
                        if (tmp.Length > 0)
                        {
                            nodes.Add(tmp);
                            RootList.Add(tmp);
                        }
                    } while (tmp.Length > 0);
                    fs.Seek((LBA + ln + 1) * UMD.LB, SeekOrigin.Begin);
                }
            }

            public DirectoryRecord FindFile(string Name)
            {
                foreach (DirectoryRecord dr in nodes)
                {
                    if (dr.Name == Name) return dr;
                }
                return null;
            }
        }

        public class DirectoryRecord
        {
            /// <summary>
            /// The record's absolute byte offset; Save is called with the stream positioned here.
            /// </summary>
            public int selfOffs;
            public int Length;
            int _LBA;
            /// <summary>
            /// LBA and DataLength setters also write the value into the raw record in both byte
            /// orders, at offsets 2 and 10, so Save stores it.
            /// </summary>
            public int LBA
            {
                get
                {
                    return _LBA;
                }
                set
                {
                    _LBA = value;
                    Array.Copy(DC.GetBytes_LE_BE(_LBA,4), 0, b, 2, 8);
                }
            }
            int _DataLength;
            public int DataLength
            {
                get
                {
                    return _DataLength;
                }
                set
                {
                    _DataLength = value;
                    Array.Copy(DC.GetBytes_LE_BE(_DataLength, 4), 0, b, 10, 8);
                }
            }
            public int FreeBlocks;
            public byte flags;
            public bool IsFolder
            {
                get 
                {
                    // Bit value 2 of the file flags marks a directory.
                    if ((flags & 2) == 2) return true; else return false;
                }
            }
            public string Name;
            public string FullName;

            /// <summary>
            /// A non-null NewFileName marks a pending replacement read from that file at
            /// NewFileOffset, NewFileLength bytes long. NewFileRemake forces a rebuild.
            /// </summary>
            public string NewFileName;
            public int NewFileOffset;
            public int NewFileLength;
            public bool NewFileRemake = false;
            public string NewFileType;

            byte[] b;

            public DirectoryRecord(FileStream fs, DirectoryRecord Parent = null)
            {
                // A length byte of 0 is sector padding; such a record has no raw bytes and ends
                // the sector in DirectoryDescriptor.
                selfOffs = (int)fs.Position;
                Length = fs.ReadByte();
                if (Length == 0) return;
                fs.Seek(-1, SeekOrigin.Current);
                b = new byte[Length];
                fs.Read(b, 0, b.Length);
                _LBA = BitConverter.ToInt32(b, 2);
                _DataLength = BitConverter.ToInt32(b, 10);
                flags = b[25];
                Name = Encoding.ASCII.GetString(b, 33, b[32]);
                if (Parent != null) FullName = Parent.FullName + "\\" + Name; else FullName = Name;
            }

            /// <summary>
            /// The raw record's length never changes, so it overwrites the old copy exactly.
            /// </summary>
            public void Save(FileStream fs)
            {
                fs.Write(b, 0, b.Length);
            }

            public void NewFile(string Name, int Offset, int Length, string Type = "", bool Remake = false)
            {
                NewFileName = Name;
                NewFileOffset = Offset;
                NewFileLength = Length;
                NewFileType = Type;
                NewFileRemake = Remake;
            }
        }

        /// <summary>
        /// Reads a PSF parameter file from the stream's current position into fields, keyed by
        /// parameter name. All header and index offsets are relative to where the SFO starts.
        /// </summary>
        public class SFO
        {
            //header – size 0x14 (20 байт)
            private struct header
            {
                public uint magic; //“magic” - всегда 0x46535000 (▷PSF). 
                public uint version; // версия “▷PSF”. Общеизвестные: 1.1, 1.2, 1.3.
                public uint key_table_start;
                public uint data_table_start;
                public uint index_table_entries;

                public header(Stream fs)
                {
                    magic = DC.ReadUInt(fs, DC.Endian.LittleEndian);
                    version = DC.ReadUInt(fs, DC.Endian.LittleEndian);
                    key_table_start = DC.ReadUInt(fs, DC.Endian.LittleEndian);
                    data_table_start = DC.ReadUInt(fs, DC.Endian.LittleEndian);
                    index_table_entries = DC.ReadUInt(fs, DC.Endian.LittleEndian);
                }
            }

            //index_table
            private struct index_table
            {
                public UInt16 key_table_offset;
                public UInt16 param_fmt; // Параметр формата: 0x0004 - строки без 0 на конце (utf8). 0x0204 – строка с 0 на конце(utf8) 0x0404 – int.
                public uint param_len;
                public uint param_max_len;
                public uint data_table_offset;

                public index_table(Stream fs)
                {
                    key_table_offset = DC.ReadUInt16(fs);
                    param_fmt = DC.ReadUInt16(fs);
                    param_len = DC.ReadUInt(fs, DC.Endian.LittleEndian);
                    param_max_len = DC.ReadUInt(fs, DC.Endian.LittleEndian);
                    data_table_offset = DC.ReadUInt(fs, DC.Endian.LittleEndian);
                }
            }

            public Dictionary<string, string> fields = new Dictionary<string, string>();
            public SFO(Stream fs)
            {
                int Offset = (int)fs.Position;

                header Header = new header(fs);
                index_table[] IndexTables = new index_table[Header.index_table_entries];
                for( int i = 0; i < Header.index_table_entries; i++)
                {
                    IndexTables[i] = new index_table(fs);
                }
                byte[] end = new byte[1];
                for (int i = 0; i < Header.index_table_entries; i++)
                {
                    // Formats other than these two are skipped, and a repeated key makes
                    // Dictionary.Add throw. Example: an SFO at 0x10000 with key_table_start 0x94
                    // and key_table_offset 0x12 has that key at 0x100A6.
                    switch (IndexTables[i].param_fmt)
                    {
                        case 0x204:
                        {
                            fields.Add(fs.ReadString(Encoding.UTF8, end, Offset + (int)Header.key_table_start + IndexTables[i].key_table_offset), fs.ReadString(Encoding.UTF8, end, Offset + (int)Header.data_table_start + (int)IndexTables[i].data_table_offset));
                            break;
                        }
                        case 0x404:
                        {
                            // An integer value is 4 little-endian bytes, stored as its decimal
                            // text.
                            fields.Add(fs.ReadString(Encoding.UTF8, end, Offset + (int)Header.key_table_start + IndexTables[i].key_table_offset), fs.ReadUInt(Offset + (int)Header.data_table_start + (int)IndexTables[i].data_table_offset).ToString());
                            break;
                        }
                    }
                }
            }
        }
    }
}
