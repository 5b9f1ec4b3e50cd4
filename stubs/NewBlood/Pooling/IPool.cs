// Stand-in for NewBlood.IPool<T>, IPoolPolicy<T>, IPoolRentHandler and IPoolReturnHandler (NewBlood shared library).
using UnityEngine;
using UnityEngine.EventSystems;

namespace NewBlood
{
    /// <summary>A pool that hands out objects and takes them back.</summary>
    public partial interface IPool<T>
    {
        /// <summary>Takes an object back into the pool; false if it is not one this pool handed out, or is already back.</summary>
        bool TryReturn(T item);
    }

    /// <summary>How a pool makes its objects and what it does when one is rented or returned.</summary>
    public partial interface IPoolPolicy<T>
    {
        T Create(IPool<T> pool, T source, Vector3 position, Quaternion rotation, Transform parent);
        void OnRent(IPool<T> pool, T item);
        void OnReturn(IPool<T> pool, T item);
    }

    /// <summary>Told, on a pooled object's components, that the object was taken from a pool.</summary>
    public partial interface IPoolRentHandler : IEventSystemHandler
    {
        void OnRent(IPool<GameObject> pool);
    }

    /// <summary>Told, on a pooled object's components, that the object went back to its pool.</summary>
    public partial interface IPoolReturnHandler : IEventSystemHandler
    {
        void OnReturn(IPool<GameObject> pool);
    }
}
