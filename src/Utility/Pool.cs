using System;
using System.Collections.Generic;

namespace Elnevel.Utility
{
    /// <summary>
    /// A plain object pool: Take hands out a recycled object, or a new one from the factory, and
    /// Recycle puts an object back for the next Take.
    /// </summary>
    public class Pool<T>
    {
        private readonly Func<T> factory;
        private readonly Stack<T> available;
        private readonly bool canGrow;

        /// <param name="factory">Makes a new object when none is waiting.</param>
        /// <param name="initialCount">Objects made up front.</param>
        /// <param name="canGrow">Whether Take may make new objects once those run out; if not,
        /// it returns the default value instead.</param>
        public Pool(Func<T> factory, int initialCount, bool canGrow)
        {
            this.factory = factory;
            this.canGrow = canGrow;
            available = new Stack<T>(initialCount);

            for (int i = 0; i < initialCount; i++)
            {
                available.Push(factory());
            }
        }

        public T Take()
        {
            if (available.Count > 0)
            {
                return available.Pop();
            }
            return canGrow ? factory() : default;
        }

        public void Recycle(T item)
        {
            available.Push(item);
        }
    }
}
