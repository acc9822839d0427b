namespace DotaMLT.Core
{
    using System;
    using System.Collections.Generic;
    using DotaMLT.Core.Resources;

    /// <summary>
    /// Represents a collection of mpq archives.
    /// </summary>
    public class DHMpqArchiveCollection : List<DHMpqArchive>
    {
        /// <summary>
        /// Initializes a new instance of the DHMpqArchiveCollection class that is empty.
        /// </summary>
        public DHMpqArchiveCollection()
        {
        }

        /// <summary>
        /// Adds an archive to the DHMpqArchiveCollection, then sorts the collection.
        /// </summary>
        public void Add(DHMpqArchive mpq)
        {
            // Hides List<T>.Add, so calls made through a List<DHMpqArchive> reference skip the
            // sort. Sort uses DHMpqArchive's default comparison and throws
            // InvalidOperationException if it has none.
            this.Insert(0, mpq);
            this.Sort();
        }

        /// <summary>
        /// Adds an archive to the DHMpqArchiveCollection if no archive with the same name is present, then sorts the collection.
        /// </summary>
        public void AddEx(DHMpqArchive mpq)
        {
            // Names are compared ordinally and case-sensitively. An archive whose name is already
            // present is dropped without notice.
            if (!this.Contains(mpq.Name))
            {
                this.Insert(0, mpq);
                this.Sort();
            }
        }

        /// <summary>
        /// Gets the archive with the specified name.
        /// </summary>
        /// <param name="name"></param>
        public DHMpqArchive this[string name]
        {
            get
            {
                // Returns the first match in sorted order, or null when no archive has the name.
                foreach (DHMpqArchive a in this)
                {
                    if (a.Name == name)
                    {
                        return a;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Determines whether the DHMpqArchiveCollection contains an archive with the specified name.
        /// </summary>
        /// <param name="Name"></param>
        public bool Contains(string Name)
        {
            foreach (DHMpqArchive a in this)
            {
                if (a.Name == Name) return true;
            }
            return false;
        }

        /// <summary>
        /// Determines the index of a specific name in the DHMpqArchiveCollection.
        /// </summary>
        /// <param name="Name"></param>
        public int IndexOf(string Name)
        {
            // Indexes follow the sorted order and shift after every Add.
            for (int i = 0; i < this.Count; i++)
            {
                if (this[i].Name == Name)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Removes the archive with the specified name from the DHMpqArchiveCollection.
        /// </summary>
        /// <param name="Name"></param>
        public void Remove(string Name)
        {
            // Names are compared ordinally. Does nothing when no archive has the name.
            for (int i = 0; i < this.Count; i++)
            {
                if (this[i].Name == Name)
                {
                    this.RemoveAt(i--);
                }
            }
        }
    }
}
