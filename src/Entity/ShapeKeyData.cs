using System;

namespace Elnevel.Entity
{
    /// <summary>
    /// The state of one blend shape on a skeletal model, with weights on a 0-1 scale. With a time
    /// above zero the weight moves from lastValue to targetValue as timer runs up to time.
    /// </summary>
    [Serializable]
    public struct ShapeKeyData
    {
        public float lastValue;
        public float targetValue;
        public float time;
        public float timer;
        public bool isDirty;
    }
}
