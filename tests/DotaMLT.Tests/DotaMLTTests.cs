/*
 * Tests the library against the temporary archives that TestArchives builds. The tests cover
 * priority order in DHRC.mpqCollection, file lookup and caching, merged tables, editing and
 * compacting an archive, database loading with the map's object changes, script reference
 * scanning, used-object collection, and regex caching. xUnit makes a new instance for each test,
 * so each test gets fresh archives, and Dispose closes every archive and resets DHRC's static
 * state.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DotaMLT.Core;
using DotaMLT.Core.Resources;
using Xunit;

namespace DotaMLT.Tests
{
    public class DotaMLTTests : TestArchives
    {
        static string Text(DHMpqFile file)
        {
            return Encoding.UTF8.GetString(file.GetBuffer());
        }

        [Fact]
        public void ArchivesAreKeptHighestPriorityFirst()
        {
            // The archives are opened out of priority order, yet the collection lists map (3),
            // patch (2), game (1), so the order follows priority. Opening Game again returns the
            // same object, and IndexOf, Contains and the indexer also accept a path.
            var game = DHRC.OpenArchive(Game, 1);
            var map = DHRC.OpenArchive(Map, 3);
            var patch = DHRC.OpenArchive(Patch, 2);
            Assert.Equal(new[] { map, patch, game }, DHRC.mpqCollection);
            Assert.Same(game, DHRC.OpenArchive(Game));
            Assert.Equal(1, DHRC.mpqCollection.IndexOf(Patch));

            DHRC.CloseArchive(Patch);
            DHRC.CloseArchive(map);
            Assert.Same(game, DHRC.mpqCollection[Game]);
            Assert.False(DHRC.mpqCollection.Contains(Map) || DHRC.mpqCollection.Contains(Patch));

            // AddEx with a second archive for the same path keeps the first one, so only game is
            // left.
            var collection = new DHMpqArchiveCollection();
            collection.AddEx(game);
            collection.AddEx(new DHMpqArchive(Game, 5));
            Assert.Same(game, collection.Single());
            collection.Remove(Game);
            Assert.Empty(collection);
        }

        [Fact]
        public void FilesAreReadFromTheHighestPriorityArchiveAndCachedUntilReset()
        {
            var game = DHRC.OpenArchive(Game, 1);
            // With only game open, its row with 420 is read. After patch opens, the same cached
            // DHMpqFile comes back until Reset, and after Reset patch's 240 wins.
            var balance = DHRC.GetFile(@"Units\UnitBalance.slk");
            Assert.Contains("K420", Text(balance));
            var patch = DHRC.OpenArchive(Patch, 2);
            Assert.Same(balance, DHRC.GetFile(@"Units\UnitBalance.slk"));

            DHRC.Reset();
            Assert.Contains("K240", Text(DHRC.GetFile(@"Units\UnitBalance.slk")));
            Assert.True(DHRC.GetFile("missing.txt").IsNull);
            // GetFiles returns one copy per archive that holds the name, highest priority first.
            Assert.Equal(new[] { "K240", "K420" }, DHRC.GetFiles(@"Units\UnitBalance.slk").Select(f => Regex.Match(Text(f), "K\\d+").Value));
            // HasFile matches the name regardless of case and slash direction.
            Assert.True(game.HasFile(@"units/unitdata.slk"));
            Assert.False(patch.HasFile(@"Units\UnitData.slk"));
            Assert.True(patch.OpenFile(@"Units\UnitData.slk").IsNull);
            Assert.Equal(Text(DHRC.GetFile(@"Units\UnitData.slk")), Text(game.OpenFile(@"Units\UnitData.slk")));
        }

        [Fact]
        public void MergedTablesTakeEachRowFromTheHighestPriorityArchive()
        {
            DHRC.OpenArchive(Game, 1);
            DHRC.OpenArchive(Patch, 2);
            // Each row comes from the highest-priority archive that has it: hfoo from patch (240),
            // and hkee, which only game has (1200). IDs are matched ignoring case.
            var merged = DHRC.GetMergedFiles(@"Units\UnitBalance.slk");
            Assert.Equal("240", merged["hfoo"].GetStringValue("HP"));
            Assert.Equal("1200", merged["hkee"].GetStringValue("HP"));
            Assert.Equal("hkee", merged["HKEE"].GetStringValue("unitBalanceID"));

            DHRC.CloseArchive(Patch);
            // The merged table stays cached after Patch closes; only Reset drops it.
            Assert.Same(merged, DHRC.GetMergedFiles(@"Units\UnitBalance.slk"));
            DHRC.Reset();
            Assert.Equal("420", DHRC.GetMergedFiles(@"Units\UnitBalance.slk")["hfoo"].GetStringValue("HP"));
        }

        [Fact]
        public void AnArchiveIsEditedCompactedAndReadBack()
        {
            // 3000 bytes: the first half repeats a seven-value cycle and the second half varies.
            var big = Enumerable.Range(0, 3000).Select(i => (byte)(i < 1500 ? i % 7 : i * 7919 >> 5)).ToArray();
            var src = Path.Combine(Dir, "src.txt");
            File.WriteAllText(src, "from disk");

            var mpq = new DHMpqArchive(Map, true);
            Assert.True(mpq.AddFile(big, (uint)big.Length, "big.bin", true));
            // Adding with replace set to false fails for an existing name; adding from a path also
            // refuses an existing name.
            Assert.False(mpq.AddFile(big, (uint)big.Length, "big.bin", false));
            Assert.True(mpq.AddFile(src, "disk.txt"));
            Assert.False(mpq.AddFile(src, "disk.txt"));
            Assert.True(mpq.AddFile(new DHMpqArchive(Game).OpenFile(@"Units\UnitData.slk")));
            Assert.True(mpq.DeleteFile("war3map.j"));
            var size = new FileInfo(Map).Length;
            Assert.True(mpq.Compact());
            // Deleting war3map.j and compacting must make the file on disk smaller.
            Assert.True(new FileInfo(Map).Length < size);
            Assert.True(mpq.Close());

            var read = new DHMpqArchive(Map);
            Assert.Equal(big, read.OpenFile("big.bin").GetBuffer());
            Assert.Equal("from disk", Text(read.OpenFile("disk.txt")));
            Assert.Contains("hfoo", Text(read.OpenFile(@"Units\UnitData.slk")));
            Assert.False(read.HasFile("war3map.j"));
            Assert.True(read.HasFile("war3map.w3u"));
            // The 512-byte HM3W header written by MakeArchive survives editing and compaction.
            Assert.Equal("HM3W", Encoding.ASCII.GetString(File.ReadAllBytes(Map), 0, 4));
            read.Close();
        }

        [Fact]
        public void DatabasesLoadGameTablesProfilesAndTheMapsChanges()
        {
            OpenGameAndMap();
            DHMpqDatabase.LoadUnits();
            DHMpqDatabase.LoadItems();
            DHMpqDatabase.LoadAbilities();
            DHMpqDatabase.LoadUpgrades();
            DHMpqDatabase.LoadEditorData();
            // Called twice so that the assertions below also hold after a repeated load.
            DHMpqDatabase.LoadEditorData();

            var units = DHMpqDatabase.UnitSlkDatabase;
            // h000 is the map's custom copy of hfoo, so it has patch's HP of 240 and the name
            // "Captain" from war3map.w3u.
            Assert.Equal("240", units["UnitBalance"]["h000"].GetStringValue("HP"));
            Assert.Equal("Captain", units["Profile"]["h000"].GetStringValue("Name"));
            Assert.Equal("Footman", units["Profile"]["hfoo"].GetStringValue("Name"));
            Assert.Equal("hkee", units["Profile"]["hfoo"].GetStringValue("Requires1"));
            Assert.Equal(new[] { "Train, then fight" }, units["Profile"]["hfoo"].GetStringListValue("Tip"));
            Assert.Equal("AIat", DHMpqDatabase.ItemSlkDatabase["ItemData"]["ratc"].GetStringValue("abilList"));
            Assert.Equal("Rhpm", DHMpqDatabase.UpgradeSlkDatabase["UpgradeData"]["Rhde"].GetStringValue("effect1"));
            Assert.Equal(1, DHMpqDatabase.EditorDatabase["Data"]["unitRace"].GetIntValue("NumValues"));

            // Level 1 of AHwe combines UnitID1 from the SLK with DataA from the w3a data column 1;
            // level 2's UnitID comes only from the map's w3a.
            var levels = DHMpqDatabase.AbilitySlkDatabase["AbilityData"]["AHwe"].GetHpcValue("hpcLevels");
            Assert.Equal("hwat", levels["1"].GetStringValue("UnitID"));
            Assert.Equal("5", levels["1"].GetStringValue("DataA"));
            Assert.Equal("hwt2", levels["2"].GetStringValue("UnitID"));
            Assert.False(DHMpqDatabase.AbilitySlkDatabase["AbilityData"]["AHwe"].ContainsKey("UnitID1"));
        }

        [Fact]
        public void ScriptRefsAreFoundOnlyInAnOpenMap()
        {
            // No map is open yet, so no references are found; after the map opens, the four IDs in
            // war3map.j are expected.
            Assert.Empty(DHMpqDatabase.FindObjectRefsInScript());
            OpenGameAndMap();
            Assert.Equal(new[] { "Rhde", "h000", "ratc", "zzzz" }, DHMpqDatabase.FindObjectRefsInScript().Keys.OrderBy(k => k, System.StringComparer.Ordinal));
        }

        [Fact]
        public void UsedObjectsFollowEveryLinkFromTheScript()
        {
            OpenGameAndMap();
            DHMpqDatabase.LoadUnits();
            DHMpqDatabase.LoadItems();
            DHMpqDatabase.LoadAbilities();
            DHMpqDatabase.LoadUpgrades();
            var used = DHMpqDatabase.CollectUsedObjects();
            // The expected set includes objects reached only through table fields, such as hkee
            // (hfoo's Requires1), hwt2 (set by the w3a) and Rhpm (Rhde's effect1). It leaves out
            // zzzz, which no table holds, and hpea, which appears only in targs1.
            Assert.Equal(new[] { "AHwe", "AIat", "h000", "hfoo", "hkee", "hwat", "hwt2", "ratc", "Rhde", "Rhpm" },
                used.Keys.OrderBy(k => k, System.StringComparer.OrdinalIgnoreCase));
        }

        [Fact]
        public void RegexesAreCachedByPattern()
        {
            // The first call's options win: this one ignores case, as the match against "HFOO"
            // shows. Later calls with the same pattern get the same object whatever their flags,
            // while a new pattern gets a new regex that is case-sensitive by default.
            var re = DHRC.GetRegex("h[a-z]{3}", false, false);
            Assert.Matches(re, "HFOO");
            Assert.Same(re, DHRC.GetRegex("h[a-z]{3}"));
            Assert.Same(re, DHRC.GetRegex("h[a-z]{3}", true, true));
            Assert.DoesNotMatch(DHRC.GetRegex("x[a-z]{3}"), "XFOO");
        }
    }
}
