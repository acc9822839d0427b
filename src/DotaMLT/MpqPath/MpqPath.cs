/*
 * Holds the fixed names of files inside MPQ archives, with one static class for each kind of
 * object data (units, items, abilities, upgrades) plus editor data, the script and the base
 * archive list. Each group pairs SLK data tables, and where present a metadata table, with a
 * war3map custom table name and a list of profile text files. Callers read these fields to decide
 * which entries to open; nothing here opens or checks a file.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace DotaMLT.MpqPath
{
	public class Editor
	{
		/// <summary>
		/// Like every directory path in this file, the name is a verbatim string with backslash
		/// separators.
		/// </summary>
		public static readonly string Data = @"UI\UnitEditorData.txt";

		public Editor(){}
	}

	public class MpqArchive
	{
		/// <summary>
		/// The four archive names keep this order for any code that walks the list. The readonly
		/// modifier fixes only the reference, so an Add or Remove on it changes the list for every
		/// reader.
		/// </summary>
		public static readonly List<string> List = new List<string>(new string[]	
		{
			"war3.mpq",
			"war3x.mpq",
			"war3xlocal.mpq",
			"war3patch.mpq"
		});
	}

	public class Unit
	{
		public static readonly string MetaData = @"Units\UnitMetaData.slk";
		public static readonly string Data = @"Units\UnitData.slk";
		public static readonly string Weapons = @"Units\UnitWeapons.slk";
		public static readonly string Balance = @"Units\UnitBalance.slk";
		public static readonly string Abilities = @"Units\UnitAbilities.slk";
		/// <summary>
		/// CustomTable names carry no directory, unlike the Units paths above.
		/// </summary>
		public static readonly string CustomTable = "war3map.w3u";
		/// <summary>
		/// Entries come in pairs, a Func file followed by the Strings file of the same group, so
		/// the count is always even.
		/// </summary>
		public static readonly List<string> ProfileList = new List<string>(new string[]
		{
			@"Units\CampaignUnitFunc.txt", @"Units\CampaignUnitStrings.txt",
			@"Units\HumanUnitFunc.txt", @"Units\HumanUnitStrings.txt",
			@"Units\NeutralUnitFunc.txt", @"Units\NeutralUnitStrings.txt",
			@"Units\NightElfUnitFunc.txt", @"Units\NightElfUnitStrings.txt",
			@"Units\OrcUnitFunc.txt", @"Units\OrcUnitStrings.txt",
			@"Units\UndeadUnitFunc.txt", @"Units\UndeadUnitStrings.txt",
		});
	}

	public class Item
	{
		/// <summary>
		/// Points at the same UnitMetaData.slk as Unit.MetaData, so items read their field metadata
		/// from the unit table.
		/// </summary>
		public static readonly string MetaData = @"Units\UnitMetaData.slk";
		public static readonly string Data = @"Units\ItemData.slk";
		public static readonly string CustomTable = "war3map.w3t";
		public static readonly List<string> ProfileList = new List<string>(new string[]
		{
			@"Units\ItemFunc.txt", @"Units\ItemStrings.txt"
		});
	}

	public class Ability
	{
		public static readonly string MetaData = @"Units\AbilityMetaData.slk";
		public static readonly string Data = @"Units\AbilityData.slk";
		public static readonly string CustomTable = "war3map.w3a";
		/// <summary>
		/// Holds sixteen files in eight Func and Strings pairs, adding the Common and Item groups
		/// to the six groups the unit list has.
		/// </summary>
		public static readonly List<string> ProfileList = new List<string>(new string[]
		{
			@"Units\CampaignAbilityFunc.txt", @"Units\CampaignAbilityStrings.txt",
			@"Units\HumanAbilityFunc.txt", @"Units\HumanAbilityStrings.txt",
			@"Units\NeutralAbilityFunc.txt", @"Units\NeutralAbilityStrings.txt",
			@"Units\NightElfAbilityFunc.txt", @"Units\NightElfAbilityStrings.txt",
			@"Units\OrcAbilityFunc.txt", @"Units\OrcAbilityStrings.txt",
			@"Units\UndeadAbilityFunc.txt", @"Units\UndeadAbilityStrings.txt",
			@"Units\CommonAbilityFunc.txt", @"Units\CommonAbilityStrings.txt",
			@"Units\ItemAbilityFunc.txt", @"Units\ItemAbilityStrings.txt",
		});
	}

	public class Upgrade
	{
		public static readonly string Data = @"Units\UpgradeData.slk";
		public static readonly List<string> ProfileList = new List<string>(new string[]
		{
			@"Units\CampaignUpgradeFunc.txt", @"Units\CampaignUpgradeStrings.txt",
			@"Units\HumanUpgradeFunc.txt", @"Units\HumanUpgradeStrings.txt",
			@"Units\NeutralUpgradeFunc.txt", @"Units\NeutralUpgradeStrings.txt",
			@"Units\NightElfUpgradeFunc.txt", @"Units\NightElfUpgradeStrings.txt",
			@"Units\OrcUpgradeFunc.txt", @"Units\OrcUpgradeStrings.txt",
			@"Units\UndeadUpgradeFunc.txt", @"Units\UndeadUpgradeStrings.txt",
		});
	}

	public class Script
	{
		/// <summary>
		/// A root-level name with no directory, like the CustomTable names.
		/// </summary>
		public static readonly string Custom = "war3map.j";
	}
}
