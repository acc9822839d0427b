using System.Collections.Generic;
using System.Windows.Forms;

namespace DotaMLT.MpqPath
{
	public class Editor
	{
		/// <summary>
		/// The path is relative to the archive root and uses a backslash separator, the form the
		/// archive library expects for names inside an archive.
		/// </summary>
		public static readonly string Data = @"UI\UnitEditorData.txt";

		public Editor(){}
	}

	public class MpqArchive
	{
		/// <summary>
		/// Only the archive file names are listed, with no directory, so callers must join each one
		/// to the game folder themselves.
		/// </summary>
		public static readonly List<string> List = new List<string>(new string[]	
		{
			"war3.mpq",
			"war3x.mpq",
			"war3xlocal.mpq",
			"war3patch.mpq"
		});
	}
}
