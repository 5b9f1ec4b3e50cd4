// Stand-in for NewBlood.GameObjectPool and ExecuteEventsAlwaysPolicy (NewBlood shared library).
using System.Collections.Generic;
using UnityEngine;

namespace NewBlood
{
    /// <summary>
    /// Copies of one prefab: renting reuses a returned copy, or makes a new one through the policy.
    /// Returned copies are deactivated until rented again.
    /// </summary>
    public partial class GameObjectPool : IPool<GameObject>
    {
        readonly GameObject prefab;
        readonly IPoolPolicy<GameObject> policy;
        readonly Stack<GameObject> free = new Stack<GameObject>();
        readonly HashSet<GameObject> rented = new HashSet<GameObject>();

        public GameObjectPool(GameObject prefab, IPoolPolicy<GameObject> policy)
        {
            this.prefab = prefab;
            this.policy = policy ?? ExecuteEventsAlwaysPolicy.Execute;
        }

        public GameObject Rent(Vector3 position, Quaternion rotation, Transform parent)
        {
            GameObject copy = null;
            while (free.Count > 0 && !copy)
            {
                copy = free.Pop(); // copies destroyed while in the pool are skipped
            }

            if (copy)
            {
                Transform tr = copy.transform;
                tr.SetParent(parent, true);
                tr.SetPositionAndRotation(position, rotation);
                copy.SetActive(true);
            }
            else
            {
                copy = policy.Create(this, prefab, position, rotation, parent);
            }

            rented.Add(copy);
            policy.OnRent(this, copy);
            return copy;
        }

        public bool TryReturn(GameObject item)
        {
            if (!item || !rented.Remove(item))
            {
                return false;
            }

            policy.OnReturn(this, item);
            item.SetActive(false);
            free.Push(item);
            return true;
        }
    }

    /// <summary>
    /// Makes copies with Instantiate and calls <see cref="IPoolRentHandler"/> / <see cref="IPoolReturnHandler"/>
    /// on every component of the object, whether or not the component is enabled.
    /// </summary>
    public partial class ExecuteEventsAlwaysPolicy : IPoolPolicy<GameObject>
    {
        public static readonly ExecuteEventsAlwaysPolicy Execute = new ExecuteEventsAlwaysPolicy();

        public GameObject Create(IPool<GameObject> pool, GameObject source, Vector3 position, Quaternion rotation, Transform parent)
        {
            return Object.Instantiate(source, position, rotation, parent);
        }

        public void OnRent(IPool<GameObject> pool, GameObject item)
        {
            foreach (IPoolRentHandler handler in item.GetComponents<IPoolRentHandler>())
            {
                handler.OnRent(pool);
            }
        }

        public void OnReturn(IPool<GameObject> pool, GameObject item)
        {
            foreach (IPoolReturnHandler handler in item.GetComponents<IPoolReturnHandler>())
            {
                handler.OnReturn(pool);
            }
        }
    }
}
