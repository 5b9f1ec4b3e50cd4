/*
 * Declares a serializable record that identifies a readable by entity, content and map-set ids, an
 * index and a kind. It also declares readable kinds with matching bits, where kind n pairs with
 * flag 1 << n.
 */
namespace Elnevel.Entity
{
    [System.Serializable]
    public struct ReadableData
    {
        public string entityId;
        public string contentId;
        public string mapSetId;
        public int index;
        public ReadableTypes type;
    }

    public enum ReadableFlags
    {
        None = 0,
        Document = 1 << 0,
        Book = 1 << 1,
        Map = 1 << 2,
        Research = 1 << 3,
    }

    public enum ReadableTypes
    {
        Document = 0,
        Book = 1,
        Map = 2,
        Research = 3,
    }
}
