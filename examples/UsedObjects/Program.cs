using System;
using System.IO;
using DotaMLT;
using DotaMLT.Core;
using DotaMLT.Core.Resources;
using DotaMLT.MpqPath;

namespace UsedObjects
{
    /// <summary>
    /// Lists the units, abilities, items and upgrades that a map's script uses.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: UsedObjects.exe <game folder> <map>");
                return 1;
            }

            // The game's archives, each later one in the list over the earlier, and the map over them all.
            uint priority = 0;
            foreach (var name in MpqArchive.List)
            {
                var path = Path.Combine(args[0], name);
                priority++;
                if (File.Exists(path))
                {
                    DHRC.OpenArchive(path, priority);
                }
            }
            Current.map = DHRC.OpenArchive(args[1], priority + 1);
            Current.filename = args[1];

            DHMpqDatabase.LoadUnits();
            DHMpqDatabase.LoadItems();
            DHMpqDatabase.LoadAbilities();
            DHMpqDatabase.LoadUpgrades();
            var used = DHMpqDatabase.CollectUsedObjects();
            foreach (var entry in used)
            {
                Console.WriteLine(entry.Key + " " + ((HabProperties)entry.Value).GetStringValue("Name"));
            }
            Console.WriteLine(used.Count + " objects");
            return 0;
        }
    }
}
