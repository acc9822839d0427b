/*
 * Loads object tables from the game data files into static dictionaries, then walks the custom map
 * script to find which units, abilities, items and upgrades it uses. The Load methods fill one
 * dictionary each under fixed keys, and DMLOOKUP.RefreshHotEntries merges those entries into four
 * lookup collections. CollectUsedObjects starts from the ids in the script and follows each
 * record's fields, one id at a time, into further records. All of the Load methods must run before
 * a collection pass, because the refresh reads their entries by key.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace DotaMLT.Core
{
    using DotaMLT.Core.Resources;
    /// <summary>
    /// Represent a datbase in the mpq's
    /// </summary>
    public class DHMpqDatabase
    {
        /// <summary>
        /// Keys are compared ignoring case under the current culture. Each Load method stores its
        /// tables under fixed names such as "MetaData" or "Profile", and DMLOOKUP reads them back
        /// by those names.
        /// </summary>
        public static Dictionary<string, HabPropertiesCollection> UnitSlkDatabase = new Dictionary<string, HabPropertiesCollection>(StringComparer.CurrentCultureIgnoreCase);

        public static Dictionary<string, HabPropertiesCollection> ItemSlkDatabase = new Dictionary<string, HabPropertiesCollection>(StringComparer.CurrentCultureIgnoreCase);

        public static Dictionary<string, HabPropertiesCollection> AbilitySlkDatabase = new Dictionary<string, HabPropertiesCollection>(StringComparer.CurrentCultureIgnoreCase);

        public static Dictionary<string, HabPropertiesCollection> UpgradeSlkDatabase = new Dictionary<string, HabPropertiesCollection>(StringComparer.CurrentCultureIgnoreCase);

        public static Dictionary<string, HabPropertiesCollection> EditorDatabase = new Dictionary<string, HabPropertiesCollection>(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>
        /// Clears first so that the Add calls cannot hit duplicate keys on a reload. Each file
        /// comes from DHRC.GetFile, which caches file objects by path.
        /// </summary>
        public static void LoadUnits()
        {
            UnitSlkDatabase.Clear();
            var hpcMetaData = DHRC.GetFile(MpqPath.Unit.MetaData).read_hpc();
            UnitSlkDatabase.Add("MetaData", hpcMetaData);

            var hpcUnitData = DHRC.GetFile(MpqPath.Unit.Data).read_hpc();
            UnitSlkDatabase.Add("UnitData", hpcUnitData);

            var hpcUnitWeapons = DHRC.GetFile(MpqPath.Unit.Weapons).read_hpc();
            UnitSlkDatabase.Add("UnitWeapons", hpcUnitWeapons);

            var hpcUnitBalance = DHRC.GetFile(MpqPath.Unit.Balance).read_hpc();
            UnitSlkDatabase.Add("UnitBalance", hpcUnitBalance);

            var hpcUnitAbilities = DHRC.GetFile(MpqPath.Unit.Abilities).read_hpc();
            UnitSlkDatabase.Add("UnitAbilities", hpcUnitAbilities);

            // The unit abilities count only sets the starting capacity. Every profile file in the
            // list is read into this one collection in list order.
            var hpcProfile = new HabPropertiesCollection(hpcUnitAbilities.Count);
            foreach (var p in MpqPath.Unit.ProfileList)
            {
                DHRC.GetFile(p).read_hpc_to(hpcProfile);
            }
            UnitSlkDatabase.Add("Profile", hpcProfile);

            // Gets the whole dictionary after all of its tables are in place.
            DHRC.GetFile(MpqPath.Unit.CustomTable).apply_custom_table(UnitSlkDatabase);
        }

        public static void LoadItems()
        {
            ItemSlkDatabase.Clear();
            var hpcMetaData = DHRC.GetFile(MpqPath.Item.MetaData).read_hpc();
            ItemSlkDatabase.Add("MetaData", hpcMetaData);

            var hpcItemData = DHRC.GetFile(MpqPath.Item.Data).read_hpc();
            ItemSlkDatabase.Add("ItemData", hpcItemData);

            var hpcProfile = new HabPropertiesCollection(hpcItemData.Count);
            foreach (var p in MpqPath.Item.ProfileList)
            {
                DHRC.GetFile(p).read_hpc_to(hpcProfile);
            }
            ItemSlkDatabase.Add("Profile", hpcProfile);

            DHRC.GetFile(MpqPath.Item.CustomTable).apply_custom_table(ItemSlkDatabase);
        }

        public static void LoadAbilities()
        {
            AbilitySlkDatabase.Clear();

            // read slk
            var hpcMetaData = DHRC.GetFile(MpqPath.Ability.MetaData).read_hpc();
            AbilitySlkDatabase.Add("MetaData", hpcMetaData);

            // Ability data is read with read_data_hpc rather than read_hpc, unlike every other
            // table here.
            var hpcAbilityData = DHRC.GetFile(MpqPath.Ability.Data).read_data_hpc();
            AbilitySlkDatabase.Add("AbilityData", hpcAbilityData);

            var hpcProfile = new HabPropertiesCollection(hpcAbilityData.Count);
            foreach (var p in MpqPath.Ability.ProfileList)
            {
                DHRC.GetFile(p).read_hpc_to(hpcProfile);
            }

            AbilitySlkDatabase.Add("Profile", hpcProfile);

            DHRC.GetFile(MpqPath.Ability.CustomTable).apply_custom_table(AbilitySlkDatabase);
        }

        /// <summary>
        /// Loads no MetaData and applies no custom table, unlike the unit, item and ability
        /// loaders.
        /// </summary>
        public static void LoadUpgrades()
        {
            UpgradeSlkDatabase.Clear();

            // read slk
            var hpcUpgradeData = DHRC.GetFile(MpqPath.Upgrade.Data).read_hpc();
            UpgradeSlkDatabase.Add("UpgradeData", hpcUpgradeData);

            var hpcProfile = new HabPropertiesCollection(hpcUpgradeData.Count);
            foreach (var p in MpqPath.Upgrade.ProfileList)
            {
                DHRC.GetFile(p).read_hpc_to(hpcProfile);
            }
            UpgradeSlkDatabase.Add("Profile", hpcProfile);
        }

        public static void LoadEditorData()
        {
            // Cleared first, like the other loaders, so a reload does not make Add throw.
            EditorDatabase.Clear();
            var hpcData = DHRC.GetFile(MpqPath.Editor.Data).read_hpc();
            EditorDatabase.Add("Data", hpcData);
        }

        /// <summary>
        /// Returns an empty set when no map is open or the map has no custom script. Each id found
        /// becomes both key and value.
        /// </summary>
        public static HabProperties FindObjectRefsInScript()
        {
            if (Current.map == null)
            {
                return new HabProperties();
            }

            var file = Current.map.OpenFile(MpqPath.Script.Custom);
            if (file.IsNull)
            {
                return new HabProperties();
            }

            var data = Encoding.UTF8.GetString(file.GetBuffer());
            // Two forms of id are collected: runs of ten digits, which are integer-packed ids, and
            // four word characters between single quotes.
            var reIntValue = DHRC.GetRegex(@"\d{10}");
            var matchIntValue = reIntValue.Matches(data);
            var reCharValue = DHRC.GetRegex(@"'(?<code>\w{4})'");
            var matchCharValue = reCharValue.Matches(data);

            var hps = new HabProperties(matchIntValue.Count + matchCharValue.Count);
            int intValue;
            string charValue;
            foreach (Match m in matchIntValue)
            {
                // Ten-digit runs above Int32.MaxValue fail the parse and are dropped. For example,
                // 1094861636 is 0x41424344, which int2id turns into "ABCD".
                if (Int32.TryParse(m.Value, out intValue))
                {
                    charValue = int2id(intValue);
                    hps.AddEx(charValue, charValue);
                }
            }
            foreach (Match m in matchCharValue)
            {
                charValue = m.Groups["code"].Value;
                hps.AddEx(charValue, charValue);
            }
            return hps;
        }

        /// <summary>
        /// Rebuilds the lookup tables first, so objects loaded since the last call are found. The
        /// result maps each reachable id to its record.
        /// </summary>
        public static HabProperties CollectUsedObjects()
        {
            DMLOOKUP.RefreshHotEntries();

            var hpsRefs = FindObjectRefsInScript();
            var hpsResult = new HabProperties();

            foreach (string refid in hpsRefs.Keys)
            {
                ScanObjectID(refid, hpsResult);
            }

            return hpsResult;
        }
        /// <summary>
        /// The result set also serves as the visited set. An id is added before its record's fields
        /// are followed, so records that refer to each other do not recurse forever. An id missing
        /// from all four tables is not recorded and is ignored.
        /// </summary>
        private static void ScanObjectID(string codeID, HabProperties hpsUsedObjects)
        {
            if (string.IsNullOrEmpty(codeID))
            {
                return;
            }

            if (hpsUsedObjects.ContainsKey(codeID))
            {
                return;
            }

            HabProperties hps;

            // Tables are searched in a fixed order: units, abilities, items, upgrades. The first
            // table holding the id decides which collector follows it.
            if (DMLOOKUP.hpcUnits.TryGetValue(codeID, out hps))
            {
                hpsUsedObjects.Add(codeID, hps);
                collect_unit_objects(hps, hpsUsedObjects);
                return;
            }

            if (DMLOOKUP.hpcAbilities.TryGetValue(codeID, out hps))
            {
                hpsUsedObjects.Add(codeID, hps);
                collect_ability_objects(hps, hpsUsedObjects);
                return;
            }

            if (DMLOOKUP.hpcItems.TryGetValue(codeID, out hps))
            {
                hpsUsedObjects.Add(codeID, hps);
                collect_item_objects(hps, hpsUsedObjects);
                return;
            }

            if (DMLOOKUP.hpcUpgrades.TryGetValue(codeID, out hps))
            {
                hpsUsedObjects.Add(codeID, hps);
                collect_upgrade_objects(hps, hpsUsedObjects);
                return;
            }
        }
        private static void ScanObjectIDList(List<string> list, HabProperties hpsUsedObjects)
        {
            foreach (var refid in list)
            {
                ScanObjectID(refid, hpsUsedObjects);
            }
        }

        private static void collect_unit_objects(HabProperties hps, HabProperties hpsUsedObjects)
        {
            ScanObjectID(hps.GetStringValue("unitID"), hpsUsedObjects);
            ScanObjectID(hps.GetStringValue("unitWeapID"), hpsUsedObjects);
            ScanObjectID(hps.GetStringValue("unitBalanceID"), hpsUsedObjects);
            ScanObjectID(hps.GetStringValue("unitAbilID"), hpsUsedObjects);
            ScanObjectID(hps.GetStringValue("auto"), hpsUsedObjects);

            ScanObjectIDList(hps.GetStringListValue("heroAbilList"), hpsUsedObjects);
            ScanObjectIDList(hps.GetStringListValue("abilList"), hpsUsedObjects);
            ScanObjectIDList(hps.GetStringListValue("upgrades"), hpsUsedObjects);

            // Requirement lists are numbered from zero, with no suffix on the first. A count of 3
            // reads "Requires", "Requires1" and "Requires2".
            var requirescount = hps.GetIntValue("Requirescount", 0);
            for (int i = 0; i < requirescount; i++)
            {
                var field = "Requires" + (i == 0 ? "" : i.ToString());
                ScanObjectIDList(hps.GetStringListValue(field), hpsUsedObjects);
            }

            ScanObjectIDList(hps.GetStringListValue("Trains"), hpsUsedObjects);
            ScanObjectIDList(hps.GetStringListValue("Researches"), hpsUsedObjects);
            ScanObjectIDList(hps.GetStringListValue("Builds"), hpsUsedObjects);
            ScanObjectIDList(hps.GetStringListValue("Makeitems"), hpsUsedObjects);
            ScanObjectIDList(hps.GetStringListValue("Sellitems"), hpsUsedObjects);
            ScanObjectIDList(hps.GetStringListValue("Sellunits"), hpsUsedObjects);
            ScanObjectIDList(hps.GetStringListValue("DependencyOr"), hpsUsedObjects);
            ScanObjectIDList(hps.GetStringListValue("Requires"), hpsUsedObjects);
        }

        /// <summary>
        /// Walks levels 1 to levels through the per-level records keyed by the level number as a
        /// string, and skips any level with no record.
        /// </summary>
        private static void collect_ability_objects(HabProperties hps, HabProperties hpsUsedObjects)
        {
            var levels = hps.GetIntValue("levels");
            var hpcLevels = hps.GetHpcValue("hpcLevels");

            HabProperties hpsLevel;
            List<string> list;
            for (Int32 i = 1; i <= levels; ++i)
            {
                hpsLevel = hpcLevels[i.ToString()];
                if (hpsLevel != null)
                {
                    foreach (var field in hpsLevel.Keys)
                    {
                        if (field != "targs")
                        {
                            list = hpsLevel.GetStringListValue(field);
                            foreach (var s in list)
                            {
                                // Only values that look like ids are followed. They must be four
                                // characters long and start with a letter, so "AHbz" is scanned
                                // while "1000" or "0.5" is not. The "targs" field is never
                                // scanned.
                                if (!string.IsNullOrEmpty(s) && (s.Length == 4) && (char.IsLetter(s[0])))
                                {
                                    ScanObjectID(s, hpsUsedObjects);
                                }
                            }
                        }
                    }//for
                }//if 
            }//for
        }

        private static void collect_item_objects(HabProperties hps, HabProperties hpsUsedObjects)
        {
            ScanObjectID(hps.GetStringValue("itemID"), hpsUsedObjects);
            ScanObjectID(hps.GetStringValue("cooldownID"), hpsUsedObjects);
            ScanObjectIDList(hps.GetStringListValue("abilList"), hpsUsedObjects);
        }

        /// <summary>
        /// The upgrade's own id is scanned, then the fields effect1 to effect4.
        /// </summary>
        private static void collect_upgrade_objects(HabProperties hps, HabProperties hpsUsedObjects)
        {
            ScanObjectID(hps.GetStringValue("upgradeid"), hpsUsedObjects);

            for (int i = 1; i <= 4; i++)
            {
                var field = "effect" + i;
                ScanObjectID(hps.GetStringValue(field), hpsUsedObjects);
            }
        }

        /// <summary>
        /// Packs a four-character id big-endian, so "ABCD" gives 0x41424344. A single character
        /// gives its own code, and any other length gives 0.
        /// </summary>
        unsafe private static int id2int(string id)
        {
            fixed (char* text = id)
            {
                switch (id.Length)
                {
                    case 1:
                        {
                            return *text;
                        }
                    case 4:
                        {
                            return (*(text + 3)) | (*(text + 2) << 8) | (*(text + 1) << 0x10) | (*(text + 0) << 0x18);
                        }
                    default:
                        {
                            return 0;
                        }
                }
            }
        }

        unsafe private static string int2id(int intValue)
        {
            // Reverses the byte order of intValue, then reads its four bytes from memory as
            // characters. On a little-endian machine the original high byte becomes the first
            // character: 0x41424344 is swapped to 0x44434241, which sits in memory as 41 42 43 44
            // and reads "ABCD".
            intValue = ((intValue & unchecked((int)0xff000000)) >> 0x18) | ((intValue & 0x00ff0000) >> 0x8) | ((intValue & 0x0000ff00) << 0x8) | ((intValue & 0x000000ff) << 0x18);
            return new string((sbyte*)&intValue, 0, 4);
        }
    }

    public class DMLOOKUP
    {
        public static HabPropertiesCollection hpcUnits;
        public static HabPropertiesCollection hpcAbilities;
        public static HabPropertiesCollection hpcItems;
        public static HabPropertiesCollection hpcUpgrades;
        /// <summary>
        /// Creates new collections on each call. Each one merges Profile first and then the data
        /// tables, in the order listed. The Load methods must have filled the dictionaries already,
        /// or the key lookups throw KeyNotFoundException.
        /// </summary>
        public static void RefreshHotEntries()
        {
            // units
            hpcUnits = new HabPropertiesCollection();
            var units = new List<HabPropertiesCollection>
            {
                DHMpqDatabase.UnitSlkDatabase["Profile"],
                DHMpqDatabase.UnitSlkDatabase["UnitData"],
                DHMpqDatabase.UnitSlkDatabase["UnitWeapons"],
                DHMpqDatabase.UnitSlkDatabase["UnitBalance"],
                DHMpqDatabase.UnitSlkDatabase["UnitAbilities"],
            };

            foreach (var v in units)
            {
                hpcUnits.Merge(v);
            }

            // abilities
            hpcAbilities = new HabPropertiesCollection();
            var abilities = new List<HabPropertiesCollection>
            { 
                DHMpqDatabase.AbilitySlkDatabase["Profile"],
                DHMpqDatabase.AbilitySlkDatabase["AbilityData"],
            };
            foreach (var v in abilities)
            {
                hpcAbilities.Merge(v);
            }

            //  items
            hpcItems = new HabPropertiesCollection();
            var items = new List<HabPropertiesCollection>
            { 
                DHMpqDatabase.ItemSlkDatabase["Profile"],
                DHMpqDatabase.ItemSlkDatabase["ItemData"],
            };

            foreach (var v in items)
            {
                hpcItems.Merge(v);
            }

            //  upgrades
            hpcUpgrades = new HabPropertiesCollection();
            var upgrades = new List<HabPropertiesCollection>
            { 
                DHMpqDatabase.UpgradeSlkDatabase["Profile"],
                DHMpqDatabase.UpgradeSlkDatabase["UpgradeData"],
            };

            foreach (var v in upgrades)
            {
                hpcUpgrades.Merge(v);
            }
        }
    }
}
