/*
 * Overlays a System.Guid and a sequential struct of one int, two shorts and eight bytes at offset
 * zero. Unity serializes the GUID's bytes through the raw field while code uses Guid. Conversions,
 * formatting, comparison, equality and hashing all delegate to Guid.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Elnevel.Saving
{
	// Used to have a natively serializable Guid in Unity
	// This is handy when we need to generate a GUID for SaveObjects so they can be easily found if they are moved.
	[Serializable]
	[StructLayout(LayoutKind.Explicit)]
	public struct SerializableGuid : IFormattable, IComparable, IComparable<SerializableGuid>, IComparable<Guid>, IEquatable<SerializableGuid>, IEquatable<Guid>
	{
		/// <summary>
		/// 4 + 2 + 2 + 8 bytes make 16, the size of a Guid, so both views cover exactly the same
		/// memory.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		[Serializable]
		private struct RawGuid
		{
			public int A;
			public short B;
			public short C;
			public byte D;
			public byte E;
			public byte F;
			public byte G;
			public byte H;
			public byte I;
			public byte J;
			public byte K;
		}

		[NonSerialized]
		[FieldOffset(0)]
		public Guid Guid;

		[FieldOffset(0)]
		[SerializeField]
		private RawGuid raw;

		public SerializableGuid(Guid guid)
		{
			// A struct constructor must assign every field; writing Guid afterwards overwrites the
			// same 16 bytes.
			raw = default;
			this.Guid = guid;
		}

		public static implicit operator Guid(SerializableGuid guid)
		{
			return guid.Guid;
		}

		public static implicit operator SerializableGuid(Guid guid)
		{
			return new SerializableGuid(guid);
		}

		public override string ToString()
		{
			return Guid.ToString();
		}

		public string ToString(string format)
		{
			return Guid.ToString(format);
		}

		public string ToString(string format, IFormatProvider formatProvider)
		{
			return Guid.ToString(format, formatProvider);
		}

		public int CompareTo(object value)
		{
			if (value is SerializableGuid serializableGuid)
				return Guid.CompareTo(serializableGuid.Guid);
			// Guid.CompareTo(object) returns 1 for null and throws ArgumentException for any value
			// that is not a Guid.
			return Guid.CompareTo(value);
		}

		public int CompareTo(SerializableGuid value)
		{
			return Guid.CompareTo(value.Guid);
		}

		public int CompareTo(Guid value)
		{
			return Guid.CompareTo(value);
		}

		public bool Equals(SerializableGuid other)
		{
			return Guid.Equals(other.Guid);
		}

		public bool Equals(Guid other)
		{
			return Guid.Equals(other);
		}

		public override int GetHashCode()
		{
			return Guid.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			// Anything other than the two GUID types, including null, compares unequal.
			return obj switch
			{
				SerializableGuid serializableGuid => Equals(serializableGuid),
				Guid guid => Equals(guid),
				_ => false,
			};
		}
	}
}
