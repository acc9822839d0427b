/*
 * Declares the interop surface for native code: the window creation values and CREATESTRUCT
 * layout, MPQ archive constants, P/Invoke signatures into MpqLib (imported by ordinal) and SFmpq
 * (imported by name), and struct layouts for archive tables and map headers. Only OpenFile and
 * CompactMpq contain logic. OpenFile turns a failed open into a zero handle, and CompactMpq runs
 * open-for-update, compact and close in that order. The structs use sequential layout, so field
 * order and field types fix the native byte offsets, and changing one field shifts every field
 * after it.
 */
using System;
using System.Runtime.InteropServices;

namespace DotaMLT
{
	internal class Win32Msg
	{
		public const int WM_CREATE = 1;
		/// <summary>
		/// WS_THICKFRAME is a single style bit, so a window has it when (style &amp; WS_THICKFRAME)
		/// != 0 on the style field below.
		/// </summary>
		public const int WS_THICKFRAME = 262144;	// 0x00040000
	
		/// <summary>
		/// Natural alignment, so the layout matches the native structure on 32- and 64-bit builds.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct CREATESTRUCT
		{
			public IntPtr lpCreateParams;
			public IntPtr hInstance;
			public IntPtr hMenu;
			public IntPtr hwndParent;
			/// <summary>
			/// The int fields are in the order cy, cx, y, x, the reverse of the usual reading
			/// order, and the marshalled layout follows this declaration order.
			/// </summary>
			public int cy;
			public int cx;
			public int y;
			public int x;
			public int style;
			/// <summary>
			/// With the default Ansi character set, these string fields marshal as pointers to ANSI
			/// text rather than inline buffers.
			/// </summary>
			public string lpszName;
			public string lpszClass;

			/// <summary>
			/// 扩展样式
			/// </summary>
			public uint dwExStyle;
		}
	}

	internal class MpqApi
	{
		/// <summary>
		/// The error codes group by their high word: 0x851A for the first four, 0x8520 for archive
		/// and file errors, and 0x8521 for compaction.
		/// </summary>
		public const uint MPQ_ERROR_INIT_FAILED = 0x851A0001;
		public const uint MPQ_ERROR_NO_STAREDIT = 0x851A0002;
		public const uint MPQ_ERROR_BAD_STAREDIT = 0x851A0003;
		public const uint MPQ_ERROR_STAREDIT_RUNNING = 0x851A0004;
		public const uint MPQ_ERROR_MPQ_INVALID = 0x85200055;
		public const uint MPQ_ERROR_FILE_NOT_FOUND = 0x85200056;
		public const uint MPQ_ERROR_DISK_FULL = 0x85200058;
		public const uint MPQ_ERROR_HASH_TABLE_FULL = 0x85200059;
		public const uint MPQ_ERROR_ALREADY_EXISTS = 0x8520005A;
		public const uint MPQ_ERROR_BAD_OPEN_MODE = 0x8520005C;
		public const uint MPQ_ERROR_COMPACT_ERROR = 0x85210001;
		public const uint MPQ_OPEN_NORMAL = 0x00000000;
		/// <summary>
		/// CREATE_NEW through TRUNCATE_EXISTING are the sequence 1 to 5, not bits, so only one of
		/// them can be passed.
		/// </summary>
		public const uint CREATE_NEW = 0x00000001;
		public const uint CREATE_ALWAYS = 0x00000002;
		public const uint OPEN_EXISTING = 0x00000003;
		public const uint OPEN_ALWAYS = 0x00000004;
		public const uint TRUNCATE_EXISTING = 0x00000005;
		/// <summary>
		/// The MOAU values are separate bits that can be combined. The exception is
		/// MOAU_CREATE_NEW, which is zero and is what results when none of the create bits is set.
		/// </summary>
		public const uint MOAU_CREATE_NEW = 0x00000000;
		public const uint MOAU_CREATE_ALWAYS = 0x00000008;
		public const uint MOAU_OPEN_EXISTING = 0x00000004;
		public const uint MOAU_OPEN_ALWAYS = 0x00000020;
		public const uint MOAU_READ_ONLY = 0x00000010;
		public const uint MOAU_MAINTAIN_LISTFILE = 0x00000001;
		public const uint MPQ_FILE_COMPRESS_PKWARE = 0x00000100;
		public const uint MPQ_FILE_COMPRESS_MULTI = 0x00000200;
		/// <summary>
		/// This is a mask over bits 8 to 15 that covers both PKWARE (0x100) and MULTI (0x200), so
		/// (flags &amp; MPQ_FILE_COMPRESSED) != 0 is true for either.
		/// </summary>
		public const uint MPQ_FILE_COMPRESSED = 0x0000FF00;
		public const uint MPQ_FILE_ENCRYPTED = 0x00010000;
		public const uint MPQ_FILE_SEEDFIXED = 0x00020000;
		public const uint MPQ_FILE_SINGLE_UNIT = 0x01000000;
		/// <summary>
		/// MPQ_FILE_EXISTS and MPQ_FILE_REPLACEEXISTING share the value 0x80000000, so a flags
		/// value cannot tell them apart.
		/// </summary>
		public const uint MPQ_FILE_EXISTS = 0x80000000;
		public const uint MPQ_FILE_REPLACEEXISTING = 0x80000000;
		public const uint MAFA_COMPRESS_STANDARD = 0x00000008;
		public const uint MAFA_COMPRESS_DEFLATE = 0x00000002;
		/// <summary>
		/// The combined wave values are unions of the single parts: WAVE 0x81 is WAVECOMP1 0x80 |
		/// WAVECOMP3 0x01, and WAVE2 0x41 is WAVECOMP2 0x40 | WAVECOMP3 0x01.
		/// </summary>
		public const uint MAFA_COMPRESS_WAVE = 0x00000081;
		public const uint MAFA_COMPRESS_WAVE2 = 0x00000041;
		public const uint MAFA_COMPRESS_WAVECOMP1 = 0x00000080;
		public const uint MAFA_COMPRESS_WAVECOMP2 = 0x00000040;
		public const uint MAFA_COMPRESS_WAVECOMP3 = 0x00000001;
		public const uint Z_NO_COMPRESSION = 0;
		public const uint Z_BEST_SPEED = 1;
		public const uint Z_BEST_COMPRESSION = 9;
		/// <summary>
		/// 4294967295 is 0xFFFFFFFF, the bit pattern of -1 held in a uint.
		/// </summary>
		public const uint Z_DEFAULT_COMPRESSION = 4294967295;
		public const uint MAWA_QUALITY_HIGH = 0x00000001;
		public const uint MAWA_QUALITY_MEDIUM = 0x00000000;
		public const uint MAWA_QUALITY_LOW = 0x00000002;
		public const uint MPQ_INFO_ARCHIVE_SIZE = 0x00000001;
		public const uint MPQ_INFO_HASH_TABLE_SIZE = 0x00000002;
		public const uint MPQ_INFO_BLOCK_TABLE_SIZE = 0x00000003;
		public const uint MPQ_INFO_BLOCK_SIZE = 0x00000004;
		public const uint MPQ_INFO_FILE_COUNT = 0x00000005;
		public const uint SFILE_INFO_BLOCK_SIZE = 1;
		public const uint SFILE_INFO_HASH_TABLE_SIZE = 2;
		public const uint SFILE_INFO_NUM_FILES = 3;
		public const uint SFILE_INFO_TYPE = 4;
		public const uint SFILE_INFO_SIZE = 5;
		public const uint SFILE_INFO_COMPRESSED_SIZE = 6;
		public const uint SFILE_INFO_FLAGS = 7;
		public const uint SFILE_INFO_PARENT = 8;
		public const uint SFILE_INFO_POSITION = 9;
		public const uint SFILE_INFO_LOCALEID = 10;
		public const uint SFILE_INFO_PRIORITY = 11;
		public const uint SFILE_INFO_HASH_INDEX = 12;
		public const uint SFILE_LIST_MEMORY_LIST = 1;
		public const uint SFILE_LIST_ONLY_KNOWN = 2;
		public const uint SFILE_LIST_ONLY_UNKNOWN = 4;
		public const uint SFILE_TYPE_MPQ = 1;
		public const uint SFILE_TYPE_FILE = 2;
		public const uint SFILE_OPEN_HARD_DISK_FILE = 0x00000000;
		public const uint SFILE_OPEN_CD_ROM_FILE = 0x00000001;
		public const uint SFILE_OPEN_ALLOW_WRITE = 0x00008000;
		public const uint SFILE_SEARCH_CURRENT_ONLY = 0;
		public const uint SFILE_SEARCH_ALL_OPEN = 1;

		public enum MPQ_INFO_CALL : uint
		{
			/// <summary>
			/// Reuses the value 5 from the constant and adds 6 for the extended count, so the enum
			/// and the constants agree where they overlap.
			/// </summary>
			MPQ_INFO_FILE_COUNT = MpqApi.MPQ_INFO_FILE_COUNT,
			MPQ_INFO_EXT_FILE_COUNT = 6
		}

		public enum CreateArchiveFlag : uint
		{
			MOAU_OPEN_ALWAYS = MpqApi.MOAU_OPEN_ALWAYS
		}

		[Flags]
		public enum MpqFileFlag : uint
		{
			/// <summary>
			/// Here MAFA_REPLACE_EXISTING is 0x1, while MPQ_FILE_REPLACEEXISTING (0x80000000)
			/// appears in this enum as MAFA_EXISTS.
			/// </summary>
			MAFA_EXISTS = MpqApi.MPQ_FILE_EXISTS,
			MAFA_COMPRESS = MpqApi.MPQ_FILE_COMPRESS_MULTI,
			MAFA_ENCRYPT = MpqApi.MPQ_FILE_ENCRYPTED,
			MAFA_REPLACE_EXISTING = 0x00000001
		}

		/// <summary>
		/// An EntryPoint that begins with # imports the MpqLib export by ordinal, so each number
		/// must match the loaded library's export table, whatever the method is named.
		/// </summary>
		[DllImport("MpqLib", EntryPoint="#17")]
		public static extern bool MpqRemoveFile(IntPtr hMPQ,string lpFileName);

		/// <summary>
		/// Only imports marked SetLastError=true keep the native error code for
		/// Marshal.GetLastWin32Error after the call.
		/// </summary>
		[DllImport("MpqLib", EntryPoint="#27",SetLastError=true)]
		public static extern bool MpqAddBuffer(IntPtr hMPQ, 
			byte[] lpBuffer, 
			uint dwLength, 
			string lpFileName,
			uint dwFlags, 
			bool isWave, 
			uint dwWaveQuality, 
			out bool pbReplaced
			);

		[DllImport("MpqLib", EntryPoint="#15",SetLastError=true)]
		public static extern bool MpqAddFile(IntPtr hMPQ,
			string srcFileName, 
			string lpFileName, 
			uint dwFlags, 
			IntPtr ptr
			);

		/// <summary>
		/// phMPQ is passed by reference and receives the archive handle; the bool result reports
		/// success.
		/// </summary>
		[DllImport("MpqLib", EntryPoint="#4")]
		public static extern bool MpqOpenArchive(
            string szMpqName,
			uint dwPriority, 
			uint dwFlags, 
			ref IntPtr phMPQ, 
			bool bNoListFile
			);

		[DllImport("MpqLib", EntryPoint="#5")]
		public static extern bool MpqCloseArchive(IntPtr hMPQ);

		[DllImport("MpqLib", EntryPoint="#14")]
		public static extern bool MpqCreateArchive(
            string szMpqName,
			uint dwCreationDisposition,
			uint dwHashTableSize, 
			ref IntPtr phMPQ,
			uint dwBlockSize,
			bool bNoListFile
			);

		[DllImport("MpqLib", EntryPoint="#6")]
		public static extern bool MpqOpenFile(IntPtr hMPQ,string lpFileName, uint dwFlags, out IntPtr hFile);

		[DllImport("MpqLib", EntryPoint="#7")]
		public static extern bool MpqCloseFile(IntPtr hFile);

		[DllImport("MpqLib", EntryPoint="#20")]
		public static extern bool MpqHasFile(IntPtr hMPQ, string szFileName);

		/// <summary>
		/// The return value holds the low 32 bits of the size and dwFileSizeHigh holds the high 32
		/// bits. For example, a low part of 0x10 with a high part of 1 gives ((long)1 &lt;&lt; 32)
		/// | 0x10 = 4294967312 bytes.
		/// </summary>
		[DllImport("MpqLib", EntryPoint="#9")]
		public static extern uint MpqGetFileSize(
			IntPtr hFile,
            out int dwFileSizeHigh
			);

		[DllImport("MpqLib", EntryPoint="#22")]
		public static extern uint MpqGetFileInfo(IntPtr hFile, uint dwInfoType);

		/// <summary>
		/// The native side writes into buf, so buf must hold at least numberOfBytesToRead bytes;
		/// numberOfBytesRead reports how many were filled.
		/// </summary>
		[DllImport("MpqLib", EntryPoint="#11")]
		public static extern bool MpqReadFile(
			IntPtr fileHandle,
			byte[] buf,
			uint numberOfBytesToRead,
            out uint numberOfBytesRead,
			IntPtr unused);

		[DllImport("MpqLib", EntryPoint="#26",SetLastError=true)]
		public static extern bool MpqLibCompactArchive(IntPtr hMPQ);

		/// <summary>
		/// These imports give no EntryPoint, so each SFmpq export is found by the method name
		/// itself.
		/// </summary>
		[DllImport("SFmpq")]
		public static extern bool MpqInitialize();

		[DllImport("SFmpq")]
		public static extern IntPtr MpqOpenArchiveForUpdate(
			string lpFileName, uint dwFlags, uint dwMaximumFilesInArchive);

		[DllImport("SFmpq")]
		public static extern uint MpqCloseUpdatedArchive(IntPtr hMPQ, uint dwUnknown2);

		[DllImport("SFmpq")]
		public static extern bool MpqCompactArchive(IntPtr hMPQ);

		public static IntPtr OpenFile(IntPtr hMPQ,string lpFileName)
		{
			IntPtr hFile = IntPtr.Zero;
			// Open flags are always 0 here. hFile starts at zero and the out value is dropped on
			// failure, so every failed open yields exactly IntPtr.Zero.
			if(!MpqOpenFile(hMPQ,lpFileName,0,out hFile))
				return IntPtr.Zero;
			return hFile;
		}

		public static bool CompactMpq(string mpqName)
		{
			bool retVal = true;
			// MOAU_OPEN_EXISTING opens an existing archive for update and does not create one. A
			// maximum file count of zero is passed through to the library unchanged.
			IntPtr hMPQ = MpqOpenArchiveForUpdate(mpqName, MOAU_OPEN_EXISTING, 0);
			// A zero handle means the update-open failed, and the method then returns false
			// without compacting or closing.
			if(hMPQ!=IntPtr.Zero)
			{
				// Because retVal starts true, the &= makes the result equal to the compaction
				// result.
				retVal &= MpqCompactArchive(hMPQ);
				// The close runs whether or not compaction succeeded, so the handle is released on
				// both paths. Its uint result is ignored and does not affect the return value.
				MpqCloseUpdatedArchive(hMPQ,0);
			}
			else
				retVal = false;
			return retVal;
		}

		/// <summary>
		/// Pack=1 removes padding, so szFileName starts right after the five 4-byte fields, at
		/// offset 20.
		/// </summary>
		[StructLayout(LayoutKind.Sequential,Pack=1)]
		public struct FILELISTENTRY
		{
			public uint dwFileExists;
			public int lcLocale;
			public uint dwCompressedSize;
			public uint dwFullSize;
			public uint dwFlags;
			/// <summary>
			/// SizeConst makes the marshaller lay out 260 elements inline. The name fills the start
			/// of the buffer, and a C-style reader stops at the first '\0'.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray,SizeConst=260)]
			public char[] szFileName;
		}

		/// <summary>
		/// With Pack=1, four 4-byte fields give a 16-byte entry, the same size as HASHTABLEENTRY
		/// below.
		/// </summary>
		[StructLayout(LayoutKind.Sequential,Pack=1)] 
		public struct BLOCKTABLEENTRY
		{ 
			public uint dwFileOffset; 
			public uint dwCompressedSize; 
			public uint dwFullSize; 
			public uint dwFlags; 
		}

		[StructLayout(LayoutKind.Sequential,Pack=1)] 
		public struct HASHTABLEENTRY
		{ 
			public uint dwNameHashA; 
			public uint dwNameHashB; 
			public int lcLocale; 
			public uint dwBlockTableIndex; 
		}

		[StructLayout(LayoutKind.Sequential,Pack=1)]
		public struct SFMPQVERSION
		{ 
			public ushort Major; 
			public ushort Minor; 
			public ushort Revision; 
			public ushort Subrevision; 
		} 

		/// <summary>
		/// Mixes a fixed byte buffer, which needs the unsafe keyword, with pointer-sized IntPtr
		/// fields, so its byte size differs between 32- and 64-bit processes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential,Pack=1)] 
		public unsafe struct MPQARCHIVE
		{ 
			public IntPtr lpNextArc; 
			public IntPtr lpPrevArc; 
			public fixed byte szFileName[260];
			public int hFile; 
			public uint dwFlags1;
			public uint dwPriority; 
			public IntPtr lpLastReadFile; 
			public uint dwUnk; 
			public uint dwBlockSize; 
			public byte[] lpLastReadBlock; 
			public uint dwBufferSize; 
			public uint dwMPQStart; 
			public IntPtr lpMPQHeader; 
			public IntPtr lpBlockTable; 
			public IntPtr lpHashTable; 
			public uint dwFileSize; 
			public uint dwOpenFiles; 
			/// <summary>
			/// The header is embedded by value rather than through a pointer, so its 32 bytes sit
			/// inline in this structure.
			/// </summary>
			public MPQHEADER MpqHeader;
			public uint dwFlags; 
			public string lpFileName; 
		};

		[StructLayout(LayoutKind.Sequential,Pack=1)]
		public unsafe struct MPQFILE
		{ 
			public MPQFILE[] lpNextFile; 
			public MPQFILE[] lpPrevFile; 
			public fixed byte szFileName[260];
			public int hPlaceHolder; 
			public MPQARCHIVE[] lpParentArc; 
			public BLOCKTABLEENTRY[] lpBlockEntry; 
			public uint dwCryptKey; 
			public uint dwFilePointer; 
			public uint dwUnk1; 
			public uint dwBlockCount; 
			public uint[] lpdwBlockOffsets; 
			public uint dwReadStarted; 
			public uint dwUnk2; 
			public byte[] lpLastReadBlock; 
			public uint dwBytesRead; 
			public uint dwBufferSize; 
			public uint dwConstant; 
			public HASHTABLEENTRY[] lpHashEntry; 
			public string lpFileName; 
		}

		/// <summary>
		/// With Pack=1 the size is three uints (12 bytes), two ushorts (4 bytes) and four uints (16
		/// bytes), 32 bytes in all. wBlockSize is 16-bit here, unlike the 32-bit dwBlockSize in
		/// MPQARCHIVE.
		/// </summary>
		[StructLayout(LayoutKind.Sequential,Pack=1)] 
		public struct MPQHEADER
		{ 
			public uint dwMPQID; 
			public uint dwHeaderSize; 
			public uint dwMPQSize; 
			public ushort wUnused0C; 
			public ushort wBlockSize; 
			public uint dwHashTableOffset; 
			public uint dwBlockTableOffset; 
			public uint dwHashTableSize; 
			public uint dwBlockTableSize; 
		} 

		/// <summary>
		/// The fixed buffers give a 512-byte layout: 4 bytes of fileID and 508 bytes of mapData.
		/// </summary>
		[StructLayout(LayoutKind.Sequential,Pack=1)] 
		public unsafe struct W3MHEADER
		{ 
			public fixed byte fileID[4]; 
			public fixed byte mapData[508];
		} 

		/// <summary>
		/// Repeats the 512-byte W3MHEADER layout and appends a 4-byte signID and 256 bytes of
		/// authData, 772 bytes in total.
		/// </summary>
		[StructLayout(LayoutKind.Sequential,Pack=1)] 
		public unsafe struct W3XHEADER
		{ 
			public fixed byte fileID[4]; 
			public fixed byte mapData[508];
			public fixed byte signID[4]; 
			public fixed byte authData[256];
		} 
	}
}
