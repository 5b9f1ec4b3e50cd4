/*
 * Holds a key's identifier string and key type as one value, with equality defined over both
 * fields. The == operator does the comparison, and != and Equals(KeyInfo) build on it.
 */
using System;
using UnityEngine;

namespace Elnevel.Items
{
    /// <summary>
    /// This is a very simple struct that serves to hold an ID for the key
    /// and the type of key that it is. 
    /// </summary>
    public struct KeyInfo
    {
        public string keyID;
        public KeyTypes keyType;

        public KeyInfo(string id, KeyTypes type)
        {
            this.keyID = id;
            this.keyType = type;
        }

        /// <summary>
        /// A new value is built on each read. Since equality is by value, any key with ID "none"
        /// and type Standard equals it.
        /// </summary>
        public static KeyInfo None
        {
            get { return new KeyInfo("none", KeyTypes.Standard); }
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public bool Equals(KeyInfo k)
        {
            if (this.GetType() != k.GetType())
                return false;

            return this == k;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Both fields must match. String inequality is ordinal and case-sensitive, so "Gate" and
        /// "gate" are different keys, and two null IDs count as equal.
        /// </summary>
        public static bool operator ==(KeyInfo k1, KeyInfo k2)
        {
            if (k1.keyType != k2.keyType)
                return false;

            if (k1.keyID != k2.keyID)
                return false;

            return true;
        }

        public static bool operator !=(KeyInfo k1, KeyInfo k2)
        {
            return !(k1 == k2);
        }

        /// <summary>
        /// For example, ID "gate" with type Standard gives ID: 'gate', Type: 'Standard'.
        /// </summary>
        public override string ToString()
        {
            return string.Format("ID: '{0}', Type: '{1}'", keyID, keyType);
        }
    }
}
