/*
 * Stores one component's state as named fields whose values are kept as text with a type tag, and
 * converts that state to and from a serializable array form. Writers format values with ToString
 * and store them in a dictionary, replacing any field of the same name. Readers look the name up
 * and parse the text, falling back to zero, empty or null when the field is missing or cannot be
 * parsed. SaveStateSerializedData copies the fields into an array for storage, and DeserializeData
 * rebuilds the dictionary. Game-object references are written as the text of their save id and
 * found again through SaveLoadManager.
 */
using Elnevel.Entity;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Saving
{
	[System.Serializable]
	public struct SaveStateData
    {
		private string saveId;
		private SaveVersion saveVersion;
		/// <summary>
		/// A reference type inside a struct, so copies of a SaveStateData share one dictionary and
		/// writes or Clear through a copy affect the original.
		/// </summary>
		private Dictionary<string, SaveStateField> fieldDict;

		public string SaveId
        {
            get
            {
				return saveId;
			}
        }

		public SaveVersion SaveVersion
        {
            get
            {
				return saveVersion;
			}
        }

		public int FieldCount
        {
            get
            {
				return fieldDict.Count;
			}
        }

		public SaveStateData(string saveId)
        {
			this.saveId = saveId;
			// The version is taken from the game setup; use the other constructor to pin a
			// specific version.
			this.saveVersion = GameManager.GameSetup.SaveVersion;
			// Only the constructors create the dictionary; a default-initialised struct has none,
			// so its reads and writes throw.
			this.fieldDict = new();
		}

		public SaveStateData(string saveId, SaveVersion saveVersion)
        {
			this.saveId = saveId;
			this.saveVersion = saveVersion;
			this.fieldDict = new();
		}

		public SaveStateSerializedData Serialize()
        {
			return new SaveStateSerializedData(this);
		}

		public void Deserialize(SaveStateSerializedData data)
        {
			saveId = data.SaveId;
			saveVersion = data.SaveVersion;
			// Any existing fields are discarded, not merged.
			fieldDict = new();

			if (data.Fields != null)
            {
				int count = data.Fields.Length;

				if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
						var field = data.Fields[i];
						// Dictionary.Add throws if two serialized fields share a name.
						fieldDict.Add(field.name, field.ReadData());
                    }
						
                }
            }
        }

		public SaveStateField[] GetFieldValues()
        {
			var fields = new SaveStateField[fieldDict.Count];
			// The array follows the dictionary's enumeration order, not necessarily the order of
			// writing.
			fieldDict.Values.CopyTo(fields, 0);

			return fields;
        }

		public void WriteString(string fieldName, string fieldValue)
		{
			WriteField(fieldName, SaveFieldTypes.String, fieldValue);
		}

		public void WriteInt(string fieldName, int fieldValue)
		{
			// Numbers are written with the current culture's ToString, and GetInt and GetFloat
			// parse them with the current culture as well.
			WriteField(fieldName, SaveFieldTypes.Int, fieldValue.ToString());
		}

		public void WriteFloat(string fieldName, float fieldValue)
		{
			WriteField(fieldName, SaveFieldTypes.Float, fieldValue.ToString());
		}

		public void WriteVector2(string fieldName, Vector3 fieldValue)
		{
			WriteField(fieldName, SaveFieldTypes.Vector2, fieldValue.ToString());
		}

		public void WriteVector3(string fieldName, Vector3 fieldValue)
		{
			WriteField(fieldName, SaveFieldTypes.Vector3, fieldValue.ToString());
		}

		/// <summary>
		/// Stores the quaternion's text; ReadVector4 parses it as a Vector4 and rebuilds x, y, z, w
		/// in that order.
		/// </summary>
		public void WriteVector4(string fieldName, Quaternion fieldValue)
		{
			WriteField(fieldName, SaveFieldTypes.Vector4, fieldValue.ToString());
		}

		public void WriteVector2Int(string fieldName, Vector2Int fieldValue)
		{
			WriteField(fieldName, SaveFieldTypes.Vector2Int, fieldValue.ToString());
		}

		public void WriteObject(string fieldName, object fieldValue)
		{
			// Only the ToString text is kept, so ReadObject later returns that string, not the
			// original object.
			WriteField(fieldName, SaveFieldTypes.Object, fieldValue.ToString());
		}

		public bool TryWriteGameObjectId(string fieldName, EntityBehaviour entityBehaviour)
		{
			if (entityBehaviour == null)
				return false;

			return TryWriteGameObjectId(fieldName, entityBehaviour.gameObject);
		}

		public bool TryWriteGameObjectId(string fieldName, GameObject gameObject)
		{
			if (gameObject == null)
				return false;

			// Writes the text of the object's save id when SaveLoadManager knows the object;
			// otherwise nothing is written and false is returned.
			if (SaveLoadManager.TryGetGameObjectSaveId(gameObject, out var saveId))
            {
				WriteObject(fieldName, saveId);
				return true;
			}

			return false;
		}

		public void WriteField(string fieldName, SaveFieldTypes fieldType, string fieldData)
		{
			var field = new SaveStateField()
			{
				fieldName = fieldName,
				fieldType = fieldType,
				fieldData = fieldData
			};

			// The indexer overwrites an existing field of the same name instead of throwing.
			fieldDict[fieldName] = field;
		}

		public string ReadString(string fieldName)
		{
			if (TryReadString(fieldName, out string value))
				return value;

			// A missing field reads as an empty string, the same as a field written as empty.
			return string.Empty;
		}

		public bool TryReadString(string fieldName, out string fieldValue)
		{
			return TryGetString(fieldName, out fieldValue);
		}

		public int ReadInt(string fieldName)
		{
			return GetInt(fieldName);
		}

		public float ReadFloat(string fieldName)
		{
			return GetFloat(fieldName);
		}

		public Vector2 ReadVector2(string fieldName)
		{
			return GetVector2(fieldName);
		}

		public Vector3 ReadVector3(string fieldName)
		{
			return GetVector3(fieldName);
		}

		public Quaternion ReadVector4(string fieldName)
		{
			// A missing field gives a zero Vector4 and so the quaternion (0,0,0,0), not identity.
			var v = GetVector4(fieldName);
			return new Quaternion(v.x, v.y, v.z, v.w);
		}

		public Vector2Int ReadVector2Int(string fieldName)
		{
			return GetVector2Int(fieldName);
		}

		public object ReadObject(string fieldName)
		{
			return GetObject(fieldName);
		}

		public bool TryReadObject(string fieldName, out object fieldValue)
		{
			if (TryGetValue(fieldName, out string value))
            {
				fieldValue = value;
				// True only when the field exists and its text is not null.
				return fieldValue != null;
            }

			fieldValue = null;
			return false;
		}

		/// <summary>
		/// The stored value is always a string, so asking for a type that a string is not reads as
		/// false.
		/// </summary>
		public bool TryReadCastObject<T>(string fieldName, out T fieldValue)
		{
			if (TryGetValue(fieldName, out string value))
			{
				object data = value;
				// With T as string this succeeds, while with T as int it fails with 0 even when
				// the text is "5".
				fieldValue = data is T cast ? cast : default;
				return data is T;
			}

			fieldValue = default;
			return false;
		}

		public bool TryReadGameObjectId(string fieldName, out GameObject gameObject)
        {
			if (TryGetValue(fieldName, out string value))
            {
				// The id was written as its text, a guid or else a plain id, so both are tried.
				if (value != null && (SaveLoadManager.TryFindGameObject(new SaveObjectId(value), out var go)
					|| SaveLoadManager.TryFindGameObject(new SaveObjectId { id = value, guid = string.Empty }, out go)))
				{
					gameObject = go;
					return true;
				}
			}

			gameObject = null;
			return false;
		}

		private bool TryGetString(string fieldName, out string value)
		{
			if (TryGetValue(fieldName, out string fieldValue))
			{
				value = fieldValue;
				return true;
			}

			value = string.Empty;
			return false;
		}

		private int GetInt(string fieldName)
		{
			int intValue = 0;

			// A failed parse sets the out value to 0, so both missing and unparsable text give 0.
			if (TryGetValue(fieldName, out string fieldValue))
				int.TryParse(fieldValue, out intValue);

			return intValue;
		}

		private float GetFloat(string fieldName)
		{
			float floatValue = 0;

			if (TryGetValue(fieldName, out string fieldValue))
				float.TryParse(fieldValue, out floatValue);

			return floatValue;
		}

		/// <summary>
		/// Returns a Vector3 converted from the Vector2, so z is always 0.
		/// </summary>
		private Vector3 GetVector2(string fieldName)
		{
			Vector2 value = Vector2.zero;

			if (TryGetValue(fieldName, out string fieldValue))
				fieldValue.TryParseVector2(CultureInfo.InvariantCulture, out value);

			return value;
		}

		private Vector3 GetVector3(string fieldName)
		{
			Vector3 value = Vector3.zero;

			// Vectors are parsed with the invariant culture; on failure the value is whatever the
			// parser leaves in the out value.
			if (TryGetValue(fieldName, out string fieldValue))
				fieldValue.TryParseVector3(CultureInfo.InvariantCulture, out value);

			return value;
		}

		private Vector4 GetVector4(string fieldName)
		{
			Vector4 value = Vector4.zero;

			if (TryGetValue(fieldName, out string fieldValue))
				StringExtensions.TryParseVector4(fieldValue, CultureInfo.InvariantCulture, out value);

			return value;
		}

		private Vector2Int GetVector2Int(string fieldName)
		{
			Vector2Int value = Vector2Int.zero;

			if (TryGetValue(fieldName, out string fieldValue))
				StringExtensions.TryParseVector2Int(fieldValue, CultureInfo.InvariantCulture, out value);

			return value;
		}

		private Quaternion GetQuaternion(string fieldName)
		{
			Quaternion value = Quaternion.identity;

			if (TryGetValue(fieldName, out string fieldValue))
			{
				StringExtensions.TryParseVector4(fieldValue, CultureInfo.InvariantCulture, out Vector4 d);
				value.x = d.x;
				value.y = d.y;
				value.z = d.z;
				value.w = d.w;
			}

			return value;
		}

		private object GetObject(string fieldName)
		{
			object value = null;

			if (TryGetValue(fieldName, out string fieldValue))
				value = fieldValue;

			return value;
		}

		/// <summary>
		/// The single lookup behind every reader: a missing name gives false and an empty string.
		/// </summary>
		private bool TryGetValue(string fieldName, out string value)
		{
			if (fieldDict.TryGetValue(fieldName, out var field))
			{
				value = field.fieldData;
				return true;
			}

			value = string.Empty;
			return false;
		}

		public void Clear()
        {
			fieldDict.Clear();
        }
	}

	/// <summary>
	/// One field as held in memory: its name, a type tag and the value's text.
	/// </summary>
	[System.Serializable]
	public struct SaveStateField
    {
		public string fieldName;
		public SaveFieldTypes fieldType;
		public string fieldData;

		public SaveStateSerializedField Serialize()
        {
			return new SaveStateSerializedField(this);
		}
	}

	/// <summary>
	/// Array form of SaveStateData that Unity can serialize through its private SerializeField
	/// fields.
	/// </summary>
	[System.Serializable]
	public struct SaveStateSerializedData
    {
		[SerializeField]
		private string saveId;

		[SerializeField]
		private SaveVersion version;

		[SerializeField]
		private SaveStateSerializedField[] fields;

		public SaveStateSerializedData(SaveStateData data)
        {
			saveId = data.SaveId;
			version = data.SaveVersion;
			// FieldCount and GetFieldValues read the same dictionary, so the sizes match.
			fields = new SaveStateSerializedField[data.FieldCount];
			var values = data.GetFieldValues();
			int count = values.Length;

			for (int i = 0; i < count; i++)
            {
				fields[i] = values[i].Serialize();
			}
        }

		public string SaveId => saveId;
		public SaveVersion SaveVersion => version;
		public SaveStateSerializedField[] Fields => fields;

		/// <summary>
		/// Refills an existing value; as a struct method it changes only the copy it is called on.
		/// </summary>
		public void SerializeData(SaveStateData data)
        {
			saveId = data.SaveId;
			version = data.SaveVersion;
			var values = data.GetFieldValues();
			int count = values.Length;
			fields = new SaveStateSerializedField[count];

			for (int i = 0; i < count; i++)
			{
				fields[i] = values[i].Serialize();
			}
		}

		public SaveStateData DeserializeData()
        {
			// The one-argument constructor reads the game setup's version, and Deserialize then
			// replaces both the id and the version with this data's values.
			var data = new SaveStateData(saveId);
			data.Deserialize(this);

			return data;
        }
	}
}
