using System;
using System.IO;
using System.Linq;
using System.Text;
using DotaMLT.Core;
using DotaMLT.Core.Resources;
using Xunit;

namespace DotaMLT.Tests
{
    /// <summary>
    /// Makes a small game folder (war3.mpq, and war3patch.mpq that overrides one table) and a map, and
    /// leaves DHRC and Current as it found them.
    /// </summary>
    public class TestArchives : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "DotaMLT.Tests." + Guid.NewGuid().ToString("N"));
        protected readonly string Game, Patch, Map;

        public TestArchives()
        {
            Directory.CreateDirectory(Dir);
            Game = MakeArchive("war3.mpq", false,
                @"Units\UnitMetaData.slk", Slk("ID field slk", "unam Name Profile", "iabi abilList ItemData"),
                @"Units\UnitData.slk", Slk("unitID race", "hfoo human", "hkee human", "hwat human", "hwt2 human", "hpea human"),
                @"Units\UnitBalance.slk", Slk("unitBalanceID HP", "hfoo 420", "hkee 1200"),
                @"Units\UnitAbilities.slk", Slk("unitAbilID abilList", "hfoo AHwe", "hwat AHwe"),
                @"Units\HumanUnitFunc.txt", "[hfoo]\r\n// footman\r\nRequirescount=2\r\nRequires1=hkee // keep\r\n",
                @"Units\HumanUnitStrings.txt", "[hfoo]\r\nName=Footman\r\nTip=\"Train, then fight\"\r\n",
                @"Units\AbilityMetaData.slk", Slk("ID field slk", "aunt UnitID AbilityData", "adat Data AbilityData"),
                @"Units\AbilityData.slk", Slk("alias levels DataA1 UnitID1 targs1", "AHwe 2 1 hwat hpea", "AIat 1"),
                @"Units\ItemData.slk", Slk("itemID", "ratc"),
                @"Units\ItemStrings.txt", "[ratc]\r\nName=Claws of Attack\r\n",
                @"Units\UpgradeData.slk", Slk("upgradeid effect1", "Rhde Rhpm", "Rhpm"),
                @"UI\UnitEditorData.txt", "[unitRace]\r\nNumValues=1\r\n");
            Patch = MakeArchive("war3patch.mpq", false, @"Units\UnitBalance.slk", Slk("unitBalanceID HP", "hfoo 240"));
            Map = MakeArchive("map.w3x", true,
                "war3map.j", "call CreateUnit(p, 'h000', 0, 0, 0)\r\ncall UnitAddItem(u, 'ratc')\r\ncall SetPlayerTechResearched(p, 1382573157, 1) // 'zzzz'\r\n",
                "war3map.w3u", Changes(false, true, "hfoo", "h000", Tuple.Create("unam", 0, 0, (object)"Captain")),
                "war3map.w3t", Changes(false, false, "ratc", null, Tuple.Create("iabi", 0, 0, (object)"AIat")),
                "war3map.w3a", Changes(true, false, "AHwe", null, Tuple.Create("aunt", 2, 0, (object)"hwt2"), Tuple.Create("adat", 1, 1, (object)5)));
        }

        public void Dispose()
        {
            foreach (var mpq in DHRC.mpqCollection.ToList())
            {
                DHRC.CloseArchive(mpq);
            }
            Current.map = null;
            DHRC.Reset();
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// Loads the game archives and the map as the example does, with the map's priority highest.
        /// </summary>
        protected void OpenGameAndMap()
        {
            DHRC.OpenArchive(Game, 1);
            DHRC.OpenArchive(Patch, 2);
            Current.map = DHRC.OpenArchive(Map, 3);
            Current.filename = Map;
        }

        /// <summary>
        /// An empty archive made through MpqApi (512-byte sectors), behind a 512-byte HM3W header for a
        /// map, then filled through DHMpqArchive.AddFile with name and content pairs (string or byte[]).
        /// </summary>
        protected string MakeArchive(string name, bool map, params object[] files)
        {
            var path = Path.Combine(Dir, name);
            var hMPQ = IntPtr.Zero;
            Assert.True(MpqApi.MpqCreateArchive(path, MpqApi.MOAU_OPEN_ALWAYS, 64, ref hMPQ, 0, true));
            MpqApi.MpqCloseArchive(hMPQ);
            if (map)
            {
                var header = new byte[512];
                Encoding.ASCII.GetBytes("HM3W").CopyTo(header, 0);
                File.WriteAllBytes(path, header.Concat(File.ReadAllBytes(path)).ToArray());
            }
            var mpq = new DHMpqArchive(path, true);
            for (int i = 0; i < files.Length; i += 2)
            {
                var data = files[i + 1] as byte[] ?? Encoding.UTF8.GetBytes((string)files[i + 1]);
                Assert.True(mpq.AddFile(data, (uint)data.Length, (string)files[i], true));
            }
            mpq.Close();
            return path;
        }

        /// <summary>
        /// An SLK table from rows of space-separated cells; the first row holds the column names.
        /// </summary>
        static string Slk(params string[] rows)
        {
            var slk = new StringBuilder("ID;PWXL;N;E\r\nB;X9;Y9;D0\r\n");
            for (int y = 0; y < rows.Length; y++)
            {
                var cells = rows[y].Split(' ');
                for (int x = 0; x < cells.Length; x++)
                {
                    int number;
                    var value = int.TryParse(cells[x], out number) ? cells[x] : "\"" + cells[x] + "\"";
                    slk.Append("C;X" + (x + 1) + (x == 0 ? ";Y" + (y + 1) : "") + ";K" + value + "\r\n");
                }
            }
            return slk.Append("E\r\n").ToString();
        }

        /// <summary>
        /// An object-change file with one object, in the original table or as a custom object of
        /// baseID; each change is (change ID, level, data column, int or string value).
        /// </summary>
        static byte[] Changes(bool levels, bool custom, string baseID, string newID, params Tuple<string, int, int, object>[] changes)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(2);
            w.Write(custom ? 0 : 1);
            if (custom) w.Write(1);
            w.Write(Encoding.ASCII.GetBytes(baseID));
            w.Write(custom ? Encoding.ASCII.GetBytes(newID) : new byte[4]);
            w.Write(changes.Length);
            foreach (var c in changes)
            {
                w.Write(Encoding.ASCII.GetBytes(c.Item1));
                if (levels)
                {
                    w.Write(c.Item2);
                    w.Write(c.Item3);
                }
                w.Write(c.Item4 is int ? 0 : 3);
                if (c.Item4 is int) w.Write((int)c.Item4);
                else w.Write(Encoding.UTF8.GetBytes((string)c.Item4 + "\0"));
                w.Write(0);
            }
            if (!custom) w.Write(0);
            return ms.ToArray();
        }
    }
}
