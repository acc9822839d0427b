/*
 * Keeps the program-wide state: the current map archive with its filename, and static caches of
 * open archives, file objects, merged tables and compiled regexes. OpenArchive and CloseArchive
 * manage the archive collection. GetFiles looks up a file in each archive in the collection's
 * sorted order, and GetMergedFiles merges those results and caches them under the file name. Reset
 * empties the three file caches, but it leaves the open archives and the regex cache in place.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DotaMLT.Core.Resources;

namespace DotaMLT
{
    /// <summary>
    /// current target w3x/w3m
    /// </summary>
    public class Current
    {
        public static DotaMLT.Core.DHMpqArchive map;
        public static string filename;
    }
}
namespace DotaMLT.Core.Resources
{
    /// <summary>
    /// Represents the DotaHackingTK
    /// </summary>
    public class DHRC
    {
        /// <summary>
        /// archive collection
        /// </summary>
        public static DHMpqArchiveCollection mpqCollection = new DHMpqArchiveCollection();

        /// <summary>
        /// binary image collection
        /// </summary>
        public static Dictionary<string, byte[]> dhBinaryImages = new Dictionary<string, byte[]>();

        /// <summary>
        /// file collection
        /// </summary>
        public static Dictionary<string, DHMpqFile> dhFiles = new Dictionary<string, DHMpqFile>();

        /// <summary>
        /// merged file collection
        /// </summary>
        public static Dictionary<string, HabPropertiesCollection> dhMergedFiles = new Dictionary<string, HabPropertiesCollection>();

        /// <summary>
        /// Regex object cache collection
        /// </summary>
        public static Dictionary<string, Regex> RegexCache = new Dictionary<string, Regex>();
       
        /// <summary>
        /// Runs before the first use of any static member of DHRC.
        /// </summary>
        static DHRC()
        {
            DHCFG.WakeUp();
        }

        public static void Reset()
        {
            dhBinaryImages.Clear();
            dhFiles.Clear();
            dhMergedFiles.Clear();
        }

        /// <summary>
        /// Returns the archive already open under this name if there is one, so a name is opened
        /// only once. Otherwise the new archive is added, which re-sorts the collection.
        /// </summary>
        public static DHMpqArchive OpenArchive(string filename)
        {
            var mpq = mpqCollection[filename];
            if (mpq == null)
            {
                mpq = new DHMpqArchive(filename);
                mpqCollection.Add(mpq);
            }
            return mpq;
        }

        /// <summary>
        /// Open an archive.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="priority"></param>
        public static DHMpqArchive OpenArchive(string filename, UInt32 priority)
        {
            var mpq = mpqCollection[filename];
            if (mpq == null)
            {
                mpq = new DHMpqArchive(filename, priority);
                mpqCollection.Add(mpq);
            }
            return mpq;
        }

        /// <summary>
        /// Closes the archive before removing it from the collection. A name that is not open is
        /// ignored.
        /// </summary>
        public static void CloseArchive(string filename)
        {
            var mpq = mpqCollection[filename];
            if (mpq != null)
            {
                mpq.Close();
                mpqCollection.Remove(mpq);
            }
        }

        public static void CloseArchive(DHMpqArchive mpq)
        {
            if (mpq != null)
            {
                mpq.Close();
                mpqCollection.Remove(mpq);
            }
        }

        /// <summary>
        /// The first call for a name fixes the object returned for it until Reset. The
        /// DHMpqDatabase loaders depend on this cache.
        /// </summary>
        public static DHMpqFile GetFile(string filename)
        {
            DHMpqFile dhf;
            if (dhFiles.TryGetValue(filename, out dhf))
            {
                return dhf;
            }

            // Create an empty mpqfile object.
            dhf = new DHMpqFile(null, filename);
            dhFiles.Add(filename, dhf);
            return dhf;
        }

        /// <summary>
        /// Builds a fresh file object for each archive and keeps only those where the file exists.
        /// </summary>
        public static List<DHMpqFile> GetFiles(string filename)
        {
            List<DHMpqFile> files = new List<DHMpqFile>();
            DHMpqFile dhf;
            foreach (var mpq in mpqCollection)
            {
                dhf = new DHMpqFile(mpq, filename);
                if (!dhf.IsNull)
                {
                    files.Add(dhf);
                }
            }
            return files;
        }

        /// <summary>
        /// Files are merged in the collection's order, and the result is cached.
        /// </summary>
        public static HabPropertiesCollection GetMergedFiles(string filename)
        {
            HabPropertiesCollection hpcResult;
            if (dhMergedFiles.TryGetValue(filename, out hpcResult))
            {
                return hpcResult;
            }

            List<DHMpqFile> listFiles = GetFiles(filename);

            hpcResult = new HabPropertiesCollection();
            foreach (var file in listFiles)
            {
                hpcResult.Merge(file.read_hpc());
            }

            dhMergedFiles.Add(filename, hpcResult);

            return hpcResult;
        }

        public static Regex GetRegex(string pattern, bool caseSensitive, bool compiled)
        {
            Regex hit;
            // The cache is keyed by the pattern alone. Whichever call first builds a pattern fixes
            // its options for every later call of either overload.
            if (!RegexCache.TryGetValue(pattern, out hit))
            {
                hit = new Regex(pattern, (caseSensitive ? 0 : RegexOptions.IgnoreCase) | (compiled ? RegexOptions.Compiled : 0));
                RegexCache.Add(pattern, hit);
            }
            return hit;
        }

        public static Regex GetRegex(string pattern)
        {
            Regex hit;
            if (!RegexCache.TryGetValue(pattern, out hit))
            {
                hit = new Regex(pattern);
                RegexCache.Add(pattern, hit);
            }
            return hit;
        }
    }
}
