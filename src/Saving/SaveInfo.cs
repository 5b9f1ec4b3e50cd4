/*
 * Describes one save for listing and loading: name, description, difficulty, version, type, slot,
 * a stored date-time string and play time. The directory path is held only in memory because of
 * fsIgnore, and callers set it. IsVersionCompatible accepts a save whose version is at least the
 * requested one. TryParseDateTime parses the stored text against an exact format. It yields false
 * and a default DateTime when the text is empty or does not match.
 */
using FullSerializer;
using System;
using System.Globalization;

namespace Elnevel.Saving
{
	[fsObject("v1")]
	public class SaveInfo
	{
		public string name;
		public string description;
		public string difficulty;
		public SaveVersion version;
		public SaveInfoType saveType;
		public int saveSlot;
		public string dateTime;
		public float gameTime;

		[fsIgnore]
		private string directoryPath;

		/// <summary>
		/// Both constructors leave description and dateTime null until a caller assigns them.
		/// </summary>
		public SaveInfo(string name, SaveVersion version)
		{
			this.name = name;
			this.version = version;
			difficulty = string.Empty;
			saveType = SaveInfoType.Standard;
			gameTime = 0f;
		}

		public SaveInfo(string name, SaveVersion version, SaveInfoType saveType)
		{
			this.name = name;
			this.version = version;
			this.saveType = saveType;
			difficulty = string.Empty;
			gameTime = 0f;
		}

		public string DirectoryPath
		{
			get
			{
				return directoryPath;
			}

			set
			{
				directoryPath = value;
			}
		}

		public int SaveSlot
		{
			get
			{
				return saveSlot;
			}

			set
			{
				saveSlot = value;
			}
		}

		public bool IsVersionCompatible(SaveVersion version)
		{
			return this.version >= version;
		}

		/// <summary>
		/// Puts the description on the first line and the date-time text on the second.
		/// </summary>
		public string GetLongDescription()
		{
			return $"{description}\n{dateTime}";
		}

		public bool TryParseDateTime(string format, IFormatProvider formatProvider, DateTimeStyles style, out DateTime result)
		{
			// A null dateTime passes this check, but TryParseExact then returns false, so the
			// method still reports failure.
			if (dateTime != string.Empty && DateTime.TryParseExact(dateTime, format, formatProvider, style, out result))
			{
				return true;
			}

			result = default;
			return false;
		}
	}
}
