/*
 * Reads one file out of an MPQ archive through MpqApi, keeps its bytes, and parses SLK and
 * INI-style text tables into a HabPropertiesCollection keyed by object ID. The constructor picks
 * the archive once, GetBuffer reads and caches the bytes, and read_hpc, read_data_hpc and
 * read_hpc_to parse those bytes according to the file's extension. apply_custom_table reads a
 * binary object-change file and writes each change into the table that the "MetaData" table names
 * for it, first copying a base object's rows when the change makes a custom object. Ability levels
 * live in a nested "hpcLevels" collection built by get_level, which the SLK reader and the change
 * applier share.
 */
namespace DotaMLT.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;
    using DotaMLT.Core.Resources;

    /// <summary>
    /// A file in an archive. Without an archive it is read from the first archive of
    /// DHRC.mpqCollection that holds the name.
    /// </summary>
    public class DHMpqFile
    {
        DHMpqArchive mpq;
        string name;
        byte[] buffer;

        /// <summary>
        /// With no archive given, the first archive in DHRC.mpqCollection that has the name is
        /// used; the second HasFile check leaves this.mpq null when a given archive lacks the file,
        /// so IsNull covers both cases.
        /// </summary>
        public DHMpqFile(DHMpqArchive mpq, string name)
        {
            this.name = name;
            if (mpq == null)
            {
                mpq = DHRC.mpqCollection.Find(a => a.HasFile(name));
            }
            if (mpq != null && mpq.HasFile(name))
            {
                this.mpq = mpq;
            }
        }

        public string Name { get { return name; } }

        /// <summary>
        /// True when no archive holds the file.
        /// </summary>
        public bool IsNull { get { return mpq == null; } }

        /// <summary>
        /// The whole file, read once; empty when IsNull or the file cannot be read.
        /// </summary>
        public byte[] GetBuffer()
        {
            // Only a successful read is cached; a failed open returns a new empty array and caches
            // nothing, so a later call tries the archive again.
            if (buffer != null)
            {
                return buffer;
            }
            IntPtr hFile = IsNull ? IntPtr.Zero : MpqApi.OpenFile(mpq.get_mpq_handle(), name);
            if (hFile == IntPtr.Zero)
            {
                return new byte[0];
            }
            int sizeHigh;
            uint read;
            // The array is sized from the value MpqGetFileSize returns, then Array.Resize trims it
            // to the count MpqReadFile reports, so a short read gives a shorter buffer.
            var buf = new byte[MpqApi.MpqGetFileSize(hFile, out sizeHigh)];
            MpqApi.MpqReadFile(hFile, buf, (uint)buf.Length, out read, IntPtr.Zero);
            MpqApi.MpqCloseFile(hFile);
            Array.Resize(ref buf, (int)read);
            return buffer = buf;
        }

        public HabPropertiesCollection read_hpc()
        {
            return read_hpc(false);
        }

        /// <summary>
        /// As read_hpc, but a column whose name ends in a level number goes, without the number, into
        /// the row's "hpcLevels" under that level.
        /// </summary>
        public HabPropertiesCollection read_data_hpc()
        {
            return read_hpc(true);
        }

        /// <summary>
        /// Reads the file into hpc; an ID already there gains only the keys it lacks.
        /// </summary>
        public void read_hpc_to(HabPropertiesCollection hpc)
        {
            hpc.Merge(read_hpc());
        }

        /// <summary>
        /// The parser is chosen by extension, ignoring case; any other extension gives an empty
        /// collection, as does a file that no archive holds.
        /// </summary>
        HabPropertiesCollection read_hpc(bool levels)
        {
            var hpc = new HabPropertiesCollection();
            if (IsNull)
            {
                return hpc;
            }
            string text = Encoding.UTF8.GetString(GetBuffer());
            if (name.EndsWith(".slk", StringComparison.OrdinalIgnoreCase))
            {
                read_slk(text, hpc, levels);
            }
            else if (name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            {
                read_txt(text, hpc);
            }
            return hpc;
        }

        /// <summary>
        /// X and Y act as a cursor that carries across records, so a C record without Y stays on
        /// the last row. For example, "C;X1;Y2;K"hfoo"" followed by "C;X2;K420" puts hfoo and 420
        /// on row 2. F records only move the cursor.
        /// </summary>
        static void read_slk(string text, HabPropertiesCollection hpc, bool levels)
        {
            var rows = new SortedDictionary<int, SortedDictionary<int, string>>();
            int x = 0, y = 0;
            foreach (var line in text.Split('\n'))
            {
                var fields = line.TrimEnd('\r').Split(';');
                if (fields[0] != "C" && fields[0] != "F")
                {
                    continue;
                }
                // Reset on every record, so a cell is stored only when its own record carries K;
                // the value is unquoted, so "hfoo" is stored as hfoo.
                string value = null;
                for (int i = 1; i < fields.Length; i++)
                {
                    if (fields[i].Length == 0) continue;
                    string arg = fields[i].Substring(1);
                    switch (fields[i][0])
                    {
                        case 'X': x = Int32.Parse(arg); break;
                        case 'Y': y = Int32.Parse(arg); break;
                        case 'K': value = HabProperties.Unquote(arg); break;
                    }
                }
                // A later cell at the same row and column overwrites the earlier one.
                if (fields[0] == "C" && value != null)
                {
                    if (!rows.ContainsKey(y)) rows.Add(y, new SortedDictionary<int, string>());
                    rows[y][x] = value;
                }
            }

            SortedDictionary<int, string> columns;
            // Row 1 holds the column names; without it, no row can be named and nothing is added.
            if (!rows.TryGetValue(1, out columns))
            {
                return;
            }
            // Splits a trailing number off a name that has a non-digit before it: "DataA1" gives
            // field "DataA" and level "1". A name made only of digits does not match.
            var reLevel = DHRC.GetRegex(@"^(?<field>.*\D)(?<level>\d+)$");
            foreach (var row in rows)
            {
                string id = null, column;
                if (row.Key == 1)
                {
                    continue;
                }
                var hps = new HabProperties();
                foreach (var cell in row.Value)
                {
                    if (!columns.TryGetValue(cell.Key, out column))
                    {
                        continue;
                    }
                    // The ID is the value of the lowest-numbered cell that sits under a named
                    // column.
                    id = id ?? cell.Value;
                    var m = reLevel.Match(column);
                    // With levels, "UnitID1"=hwat becomes hpcLevels["1"]["UnitID"], and the row
                    // keeps no "UnitID1" key. Without levels, the full column name is kept.
                    if (levels && m.Success)
                    {
                        get_level(hps, m.Groups["level"].Value)[m.Groups["field"].Value] = cell.Value;
                    }
                    else
                    {
                        hps[column] = cell.Value;
                    }
                }
                // When an ID repeats, the first row is kept. A row with no cell under a named
                // column is dropped.
                if (id != null && !hpc.ContainsKey(id))
                {
                    hpc.Add(id, hps);
                }
            }
        }

        /// <summary>
        /// Anything after "//" is dropped, even inside a value. A "[id]" line opens a section, and
        /// reopening an existing ID adds to the same set. Key lines before any section, or with
        /// nothing before "=", are skipped, and a later duplicate key overwrites the earlier one.
        /// </summary>
        static void read_txt(string text, HabPropertiesCollection hpc)
        {
            HabProperties hps = null;
            foreach (var raw in text.Split('\n'))
            {
                int comment = raw.IndexOf("//");
                var line = (comment < 0 ? raw : raw.Substring(0, comment)).Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    var id = line.Substring(1, line.Length - 2);
                    hps = hpc[id];
                    if (hps == null) hpc.Add(id, hps = new HabProperties());
                }
                else if (hps != null && eq > 0)
                {
                    hps[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Applies this object-change file (.w3u, .w3t, or .w3a with levels) to the tables, whose
        /// "MetaData" table names the field and table of each change.
        /// </summary>
        public void apply_custom_table(Dictionary<string, HabPropertiesCollection> tables)
        {
            if (IsNull)
            {
                return;
            }
            // Only .w3a changes carry a level and a data column.
            bool levels = name.EndsWith(".w3a", StringComparison.OrdinalIgnoreCase);
            var hpcMetaData = tables["MetaData"];
            using (var br = new BinaryReader(new MemoryStream(GetBuffer())))
            {
                br.ReadInt32(); // version
                // Two passes run over the file. Pass 0 holds objects of the original tables,
                // written under baseID; pass 1 holds custom objects, written under newID. Each
                // pass starts with its own object count.
                for (int custom = 0; custom < 2; custom++)
                {
                    for (int count = br.ReadInt32(); count > 0; count--)
                    {
                        string baseID = read_id(br), newID = read_id(br), id = custom == 0 ? baseID : newID;
                        foreach (var table in tables)
                        {
                            // A custom object starts as a deep copy of its base row in every data
                            // table that has the base, so its changes are applied on top of the
                            // copy.
                            if (custom == 1 && table.Key != "MetaData" && table.Value.ContainsKey(baseID))
                            {
                                table.Value[newID] = table.Value[baseID].Copy();
                            }
                        }
                        for (int changes = br.ReadInt32(); changes > 0; changes--)
                        {
                            var hpsMeta = hpcMetaData[read_id(br)];
                            int level = levels ? br.ReadInt32() : 0, dataColumn = levels ? br.ReadInt32() : 0;
                            int type = br.ReadInt32();
                            // Type 0 is an int and type 3 is a zero-terminated string; any other
                            // type is read as a 4-byte float. Numbers are formatted with the
                            // invariant culture, so int 5 becomes "5".
                            string value = type == 0 ? br.ReadInt32().ToString(CultureInfo.InvariantCulture)
                                : type == 3 ? read_string(br) : br.ReadSingle().ToString(CultureInfo.InvariantCulture);
                            br.ReadInt32(); // end
                            HabPropertiesCollection hpcTable;
                            // A change with an unknown meta ID or table is skipped only after all
                            // of its bytes have been read, which keeps the reader aligned for the
                            // next change.
                            if (hpsMeta == null || !tables.TryGetValue(hpsMeta.GetStringValue("slk"), out hpcTable))
                            {
                                continue;
                            }
                            var hps = hpcTable[id];
                            if (hps == null) hpcTable.Add(id, hps = new HabProperties());
                            // A level change goes into its level set only when the row already has
                            // "hpcLevels" (from read_data_hpc); otherwise the field is set on the
                            // row itself.
                            if (level > 0 && hps.ContainsKey("hpcLevels"))
                            {
                                hps = get_level(hps, level.ToString(CultureInfo.InvariantCulture));
                            }
                            // The data column becomes a letter: 1 gives "A". So meta field "Data"
                            // at level 1, column 1, value 5 sets hpcLevels["1"]["DataA"]="5",
                            // which matches how the SLK column "DataA1" was split.
                            var field = hpsMeta.GetStringValue("field") + (dataColumn > 0 ? ((char)('A' + dataColumn - 1)).ToString() : "");
                            hps[field] = value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The set of one level in the row's "hpcLevels", made when absent.
        /// </summary>
        static HabProperties get_level(HabProperties hps, string level)
        {
            // GetHpcValue returns a new collection when the key is absent; storing it back makes
            // it part of the row, so later calls reuse it.
            var hpcLevels = hps.GetHpcValue("hpcLevels");
            hps["hpcLevels"] = hpcLevels;
            if (hpcLevels[level] == null) hpcLevels.Add(level, new HabProperties());
            return hpcLevels[level];
        }

        static string read_id(BinaryReader br)
        {
            // Object IDs are four raw bytes, decoded as UTF-8.
            return Encoding.UTF8.GetString(br.ReadBytes(4));
        }

        static string read_string(BinaryReader br)
        {
            var bytes = new List<byte>();
            // Reads up to a zero byte, which is consumed and not included; if the stream ends
            // first, BinaryReader.ReadByte throws EndOfStreamException.
            for (byte b = br.ReadByte(); b != 0; b = br.ReadByte())
            {
                bytes.Add(b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}
