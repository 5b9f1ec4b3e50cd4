// Stand-in for Unity.Collections (NativeArray, Allocator, ReadOnly, ListExtensions), Unity.Jobs (IJobParallelFor, JobHandle), Unity.Burst (BurstCompile) and Unity.Mathematics (math).
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    /// <summary>A managed array behind a struct handle: copies of the handle (in job structs) share the same elements.</summary>
    public partial struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] m_Array;

        public NativeArray(int length, Allocator allocator)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            if (allocator <= Allocator.None) throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            m_Array = new T[length];
        }
        internal NativeArray(T[] array) { m_Array = array; }

        public bool IsCreated => m_Array != null;
        public int Length => m_Array?.Length ?? 0;

        public T this[int index]
        {
            get { Check(); return m_Array[index]; }
            set { Check(); m_Array[index] = value; }
        }

        private void Check()
        {
            if (m_Array == null) throw new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it");
        }

        public void Dispose() { Check(); m_Array = null; }
        public T[] ToArray() { Check(); return (T[])m_Array.Clone(); }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed partial class ReadOnlyAttribute : Attribute { }

    public static partial class ListExtensions
    {
        /// <summary>Removes the element at index by moving the last element into its place (order not kept).</summary>
        public static void RemoveAtSwapBack<T>(this List<T> list, int index)
        {
            int last = list.Count - 1;
            list[index] = list[last];
            list.RemoveAt(last);
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    /// <summary>src/ names this namespace in a using but calls none of its members; this keeps the namespace.</summary>
    internal static class NamespaceAnchor { }
}

namespace Unity.Jobs
{
    public interface IJobParallelFor { void Execute(int index); }

    /// <summary>Jobs run at once when scheduled, so a handle is always complete.</summary>
    public partial struct JobHandle
    {
        public void Complete() { }
        public static void ScheduleBatchedJobs() { }
    }

    public static partial class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++) jobData.Execute(i);
            return default;
        }
    }
}

namespace Unity.Burst
{
    /// <summary>Marks code for the Burst compiler; it runs as plain C# here.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public partial class BurstCompileAttribute : Attribute { }
}

namespace Unity.Mathematics
{
#pragma warning disable CS8981 // Unity's own lower-case name
    public static partial class math
#pragma warning restore CS8981
    {
        /// <summary>The number of 1 bits.</summary>
        public static int countbits(int x) => System.Numerics.BitOperations.PopCount((uint)x);
        public static int countbits(uint x) => System.Numerics.BitOperations.PopCount(x);
    }
}
