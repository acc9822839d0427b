/*
 * Wraps one native archive handle, filled by reference through MpqApi when the archive is opened
 * plainly or for update, and forwards add, remove, lookup, compact and close calls with it. The
 * handle is cleared only after a successful close, which the finalizer also attempts. CompareTo
 * orders archives by descending Priority. DetectFormat classifies a file from its leading magic
 * bytes and, for HM3W files, a second signature after the W3M header.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections;

namespace DotaMLT.Core
{
	public class DHMpqArchive : IComparable<DHMpqArchive>
	{
		string name;
		uint priority;
		IntPtr hMPQ = IntPtr.Zero;
              public DHMpqArchive(String mpqname)
		{
                      MpqApi.MpqOpenArchive( mpqname, 0, 0, ref this.hMPQ, true );
			name = mpqname;
		}
              public DHMpqArchive(String mpqname, bool forUpdate)
		{
			if (forUpdate)
			{
				OpenForUpdate( mpqname, ref this.hMPQ);
			}
			else
			{
                      MpqApi.MpqOpenArchive(mpqname, 0, 0, ref this.hMPQ, true);
			}
			name = mpqname;
		}

              public DHMpqArchive(string mpqname, uint priority)
		{
                      MpqApi.MpqOpenArchive( mpqname, priority, 0, ref this.hMPQ, true );
			name = mpqname;
			this.priority = priority;
		}
              /// <summary>
              /// Opens the archive once to read its file count and extended file count, closes it,
              /// then reopens it through MpqCreateArchive with the original count and an exponent
              /// derived from the extended count. It returns false if the first open fails;
              /// otherwise it returns the create call's result.
              /// </summary>
              public static bool OpenForUpdate(string filename, ref IntPtr hMPQ)
		{
                      if (false == MpqApi.MpqOpenArchive(filename, 0, 0, ref hMPQ, true))
			{
				return false;
			}
                       uint extFileCountOrg = MpqApi.MpqGetFileInfo(hMPQ, (uint)MpqApi.MPQ_INFO_CALL.MPQ_INFO_FILE_COUNT);
                       uint extFileCount = MpqApi.MpqGetFileInfo(hMPQ, (uint)MpqApi.MPQ_INFO_CALL.MPQ_INFO_EXT_FILE_COUNT);
			// For example, an extended count of 4096 becomes 8 here, and the loop halves it
			// through 4, 2 and 1, so bits is 3.
			extFileCount /= 512; // 1 bit set->1->2->4->8->16 
			short bits=0;
			// Counts how many halvings reach 1, giving the base-2 exponent passed to
			// MpqCreateArchive. A result of 0 (a count below 512) gives bits = 0.
			for (;extFileCount>1; extFileCount>>=1,bits++);
                      // The first handle is closed before MpqCreateArchive writes the new handle
                      // into the same variable.
                      MpqApi.MpqCloseArchive(hMPQ);
                      return MpqApi.MpqCreateArchive(filename, (uint)MpqApi.CreateArchiveFlag.MOAU_OPEN_ALWAYS, extFileCountOrg , ref hMPQ, (uint)bits, true);
		}
		public String Name { get {return name;} }
		public uint Priority { get {return priority;} }

		public bool Compact()
		{
                      bool ret = MpqApi.MpqLibCompactArchive(hMPQ);
			if(!ret)
				Console.WriteLine("Error compacting archive: "+Marshal.GetLastWin32Error());
			return ret;
		}

		/// <summary>
		/// This returns false when no handle is open or the native close fails, and a failed close
		/// leaves the handle set, so Close can be called again.
		/// </summary>
		public bool Close()
		{
                      if (IntPtr.Zero != hMPQ)
			{
                          bool ret = MpqApi.MpqCloseArchive(hMPQ);
				if (ret)
                              hMPQ = IntPtr.Zero;
				return ret;
			}
			return false;
		}

		public IntPtr get_mpq_handle()
		{
			return hMPQ;
		}
		~DHMpqArchive()
		{
			Close();
		}

          /// <summary>
          /// The operands are swapped so that higher priorities sort first: priorities 2 and 5 sort
          /// as 5, then 2.
          /// </summary>
          public int CompareTo(DHMpqArchive a)
          {
              return CaseInsensitiveComparer.DefaultInvariant.Compare( a.Priority, this.Priority );
          }
		/// <summary>
		/// Only this overload can add MAFA_REPLACE_EXISTING; the other AddFile overloads always
		/// pass exists, compress and encrypt alone.
		/// </summary>
		public bool AddFile(byte[]  srcFileBuffer, uint dwLength, string dstFilename, bool overwrite)
		{
              bool res;
              return MpqApi.MpqAddBuffer(hMPQ, srcFileBuffer , dwLength, dstFilename, (uint)(MpqApi.MpqFileFlag.MAFA_EXISTS | MpqApi.MpqFileFlag.MAFA_COMPRESS | MpqApi.MpqFileFlag.MAFA_ENCRYPT | (overwrite ? MpqApi.MpqFileFlag.MAFA_REPLACE_EXISTING : 0)),
                  false, 0, out res);

          }
          public bool AddFile(DHMpqFile file)
		{
			byte[] buf = file.GetBuffer();
			bool res;
              return MpqApi.MpqAddBuffer(hMPQ, buf , (uint)buf.Length, file.Name, (uint)(MpqApi.MpqFileFlag.MAFA_EXISTS | MpqApi.MpqFileFlag.MAFA_COMPRESS | MpqApi.MpqFileFlag.MAFA_ENCRYPT),
                  false, 0, out res );
		}

		public bool AddFile(string srcFile, string dstFile)
		{
              return MpqApi.MpqAddFile(hMPQ, srcFile, dstFile, (uint)(MpqApi.MpqFileFlag.MAFA_EXISTS | MpqApi.MpqFileFlag.MAFA_COMPRESS | MpqApi.MpqFileFlag.MAFA_ENCRYPT), IntPtr.Zero);
		}

		public DHMpqFile OpenFile(string name)
		{
			return new DHMpqFile(this, name);
		}

		public bool DeleteFile(string name)
		{
              return MpqApi.MpqRemoveFile(hMPQ, name);
		}

		public bool HasFile(string name)
		{
              return MpqApi.MpqHasFile(hMPQ, name);
		}
          internal static MpqFormat DetectFormat( string filename )
          {
              if (!File.Exists(filename)) return MpqFormat.Unknown;
              byte[] b;
              FileStream fs = File.Open( filename , FileMode.Open);
              using (BinaryReader br = new BinaryReader(fs))
              {

                  b = br.ReadBytes(4);
                  if (IsSameValues(b, 'M', 'P', 'Q'))
                      return MpqFormat.MPQ;
                  if (!IsSameValues(b, 'H', 'M', '3', 'W'))
                      return MpqFormat.Unknown;

                  // Four bytes have already been read, so this skips the rest of the header and
                  // lands on the signature that follows it.
                  fs.Position += Marshal.SizeOf( typeof(MpqApi.W3MHEADER) ) - 4; // compensate magic dword
                  b = br.ReadBytes( 4 );
                  if ( IsSameValues(b, 'M', 'P', 'Q') )
                      return MpqFormat.W3M;
                  if (IsSameValues(b, 'N', 'G', 'I', 'S'))
                      return MpqFormat.W3X;
                  
                  return MpqFormat.Unknown;
              }
          }

          /// <summary>
          /// This checks b as a prefix of a by comparing each byte with a char code. If a is too
          /// short the check fails, and any bytes of a after b's length are ignored.
          /// </summary>
          internal static bool IsSameValues(byte[] a, params char[] b)
          {
              for (int i = 0; i < b.Length; i++)
                  if (i >= a.Length || a[i] != b[i])
                      return false;
              return true;
          }

	}

}
