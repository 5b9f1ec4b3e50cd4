/*
 * Identifies a saved object by one of two strings: a composed id or a guid, with the other left
 * empty. Constructors build the id from a name plus a position or index, or take a guid directly.
 * Equality and hashing use both strings, and ToString returns the guid when it is non-empty,
 * otherwise the id.
 */
using System;
using FullSerializer;
using UnityEngine;

namespace Elnevel.Saving {
    [Serializable]
    public struct SaveObjectId : IEquatable<SaveObjectId> {
        // Fields
        public string id;
        public string guid;

        // Constructors
        public SaveObjectId(string name, Vector3 position) {
            // The position text comes from Vector3's own formatting, so two objects with the same
            // name at positions that format identically get the same id.
            this.id = string.Format("{0}_{1}", name, position);
            this.guid = string.Empty;
        }

        public SaveObjectId(string name, int indexer) {
            // For example, name "Chest" with indexer 3 gives "Chest_3".
            this.id = string.Format("{0}_{1}", name, indexer);
            this.guid = string.Empty;
        }

        public SaveObjectId(string guid) {
            this.id = string.Empty;
            this.guid = guid;
        }

        public SaveObjectId(ObjectGUID guid) {
            if (guid.HasGenerated) {
                this.id = string.Empty;
                this.guid = guid.GUID;
            } else if (guid.HasLinkId) {
                this.id = guid.LinkId;
                this.guid = string.Empty;
            } else {
                // Generation must run before GUID is read on the next line, so the new value is
                // the one stored.
                guid.GenerateGUID();
                this.guid = guid.GUID;
                this.id = string.Empty;
            }
        }

        // Properties
        public bool IsValid => ((this.id != null) && (this.id != string.Empty))
            || ((this.guid != null) && (this.guid != string.Empty));

        // Methods
        public override bool Equals(object obj) => base.Equals(obj);

        /// <summary>
        /// Both fields must match, so an id-based and a guid-based value never compare equal.
        /// </summary>
        public bool Equals(SaveObjectId other) => (this.id == other.id)
            && (this.guid == other.guid);

        public override int GetHashCode() => HashCode.Combine<string, string>(this.id, this.guid);

        public static bool operator ==(SaveObjectId id1, SaveObjectId id2) => id1.Equals(id2);

        public static bool operator !=(SaveObjectId id1, SaveObjectId id2) => !(id1 == id2);

        public override string ToString() {
            if (this.guid != string.Empty) {
                return this.guid;
            }

            return this.id;
        }

        public string ToDebugString() {
            string format = "{0}, {1}";
            // Null fields print as the text "null", so a default value shows "null, null".
            string arg0 = (this.id != null) ? this.id : "null";
            string arg1 = (this.guid != null) ? this.guid : "null";
            return string.Format(format, arg0, arg1);
        }

        /// <summary>
        /// Both fields become empty, so IsValid is false afterwards.
        /// </summary>
        public void Clear() {
            this.id = string.Empty;
            this.guid = string.Empty;
        }
    }
}
