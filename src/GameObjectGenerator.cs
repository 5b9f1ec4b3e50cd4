/*
 * Central factory that instantiates prefabs and components, optionally through pools kept per
 * prefab. The overloads funnel into three workers. One handles GameObjects and multiplies in a
 * scale. One handles MonoBehaviours and can keep the instance's local scale under its new parent.
 * One gives a MonoBehaviour a name, instantiates it under a hidden inactive parent, then renames,
 * reparents and activates it. Objects created with no parent are placed under a shared "Dynamic"
 * transform, which only the named worker creates when it is missing. Pools are created on first
 * use and cached by prefab in a static dictionary.
 */
using System.Collections.Generic;
using UnityEngine;
using NewBlood;
using Elnevel.Entity;
using Elnevel.AI;

namespace Elnevel
{
    public static class GameObjectGenerator
    {
        public const string poolableTag = "Poolable";

        /// <summary>
        /// Keyed by prefab reference. Being static, pools outlive scene loads, and this class never
        /// removes an entry.
        /// </summary>
        static Dictionary<GameObject, GameObjectPool> pools = new Dictionary<GameObject, GameObjectPool>();

        /// <summary>
        /// Fallback parent for objects created with no parent. It stays null until the named Create
        /// assigns it.
        /// </summary>
        static Transform dynamicTr;
        public static Transform DynamicTransform => dynamicTr;
        static Transform dummyParent;

        /// <summary>
        /// Only CreateDummyParent sets this flag to true.
        /// </summary>
        static bool hasDummyParent = false;

        public static void InitializeSceneObjects()
        {
            // Replaces dummyParent with a new inactive object, but does not mark it to survive
            // scene loads and does not set hasDummyParent.
            dummyParent = new GameObject("DummyParent").transform;
            dummyParent.gameObject.SetActive(false);
        }

        static Transform CreateDummyParent()
        {
            dummyParent = new GameObject("DummyParent").transform;
            dummyParent.gameObject.SetActive(false);
            // Keeps the hidden parent alive across scene loads, so the named Create builds it only
            // once.
            MonoBehaviour.DontDestroyOnLoad(dummyParent.gameObject);
            hasDummyParent = true;
            return dummyParent.transform;
        }

        static Transform CreateDynamicTransform()
        {
            // Reuses an existing "Dynamic" object before creating one; GameObject.Find only sees
            // active objects.
            GameObject tr = GameObject.Find("Dynamic");
            if (!tr)
            {
                tr = new GameObject("Dynamic");
            }
            return tr.transform;
        }

        public static GameObject FindOrCreate(string name)
        {
            GameObject obj = GameObject.Find(name);
            if (obj)
            {
                return obj;
            }

            obj = new GameObject(name);
            return obj;
        }

        public static GameObject FindOrCreate(string name, GameObject parent)
        {
            // The search is global. An existing object with this name is returned as it is, and
            // parent applies only to a newly created object.
            GameObject obj = GameObject.Find(name);
            if (obj)
            {
                return obj;
            }

            obj = new GameObject(name);
            obj.transform.SetParent(parent.transform);
            return obj;
        }

        public static GameObject Create(GameObject prefab)
        {
            return Create(prefab, Vector3.zero);
        }

        public static GameObject Create(GameObject prefab, Vector3 position)
        {
            return Create(prefab, position, Quaternion.identity);
        }

        public static GameObject Create(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            return Create(prefab, position, rotation, null);
        }

        public static GameObject Create(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent)
        {
            return Create(prefab, position, rotation, 1f, parent);
        }

        public static GameObject Create(GameObject prefab, Vector3 position, Quaternion rotation, float scale, Transform parent)
        {
            return Create(prefab, position, rotation, new Vector3(scale, scale, scale), parent, false);
        }

        public static GameObject Create(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent, bool pooling)
        {
            return Create(prefab, position, rotation, Vector3.one, parent, pooling);
        }

        public static GameObject Create(GameObject prefab, Vector3 position, Quaternion rotation, Vector3 scale, Transform parent, bool pooling)
        {
            if (!prefab)
            {
                return null;
            }

            GameObject obj = null;

            // Only the pooled Rent path receives the parent. The non-pooled path parents to the
            // given parent, or to dynamicTr when none is given.
            if (pooling)
            {
                if (TryGetPool(prefab, out GameObjectPool pool))
                {
                    obj = pool.Rent(position, rotation, parent);
                }
                else
                {
                    obj = MonoBehaviour.Instantiate(prefab, position, rotation);
                }
            }
            else
            {
                obj = MonoBehaviour.Instantiate(prefab, position, rotation);
                Transform tr = obj.transform;
                if (parent)
                {
                    tr.SetParent(parent);
                }
                else
                {
                    tr.SetParent(dynamicTr);
                }
            }
            // Multiplies the instance's local scale, so a prefab at (2, 2, 2) created with scale
            // 0.5 ends at (1, 1, 1).
            obj.transform.localScale = Vector3.Scale(obj.transform.localScale, scale);
            return obj;
        }

        public static T Create<T>(T prefab) where T : MonoBehaviour
        {
            return Create(prefab, Vector3.zero, Quaternion.identity, dynamicTr, false);
        }

        public static T Create<T>(T prefab, Vector3 position, Quaternion rotation) where T : MonoBehaviour
        {
            return Create(prefab, position, rotation, dynamicTr, false);
        }

        public static T Create<T>(T prefab, Vector3 position, Quaternion rotation, Transform parent) where T : MonoBehaviour
        {
            return Create(prefab, position, rotation, parent, false);
        }

        public static T Create<T>(T prefab, Vector3 position, Quaternion rotation, Transform parent, bool pooling) where T : MonoBehaviour
        {
            // Pooling requests always pass ignoreScaling as false.
            return Create(prefab, position, rotation, parent, false, pooling);
        }

        public static T Create<T>(T prefab, Vector3 position, Quaternion rotation, Transform parent, bool ignoreScaling, bool pooling) where T : MonoBehaviour
        {
            if (!prefab)
            {
                return null;
            }

            T obj = null;
            if (pooling)
            {
                if (TryGetPool(prefab.gameObject, out GameObjectPool pool))
                {
                    obj = pool.Rent(position, rotation, parent).GetComponent<T>();
                }
                else
                {
                    // pool doesn't exist
                    obj = MonoBehaviour.Instantiate(prefab, position, rotation);
                }
            }
            else
            {
                obj = MonoBehaviour.Instantiate(prefab, position, rotation);
            }

            // Reparenting happens for both rented and new instances.
            Transform tr = obj.transform;
            if (parent)
            {
                Vector3 s = tr.localScale;
                // Keeping the world pose makes Unity rewrite the local scale. Under a parent
                // scaled 2, a local scale of 1 becomes 0.5; ignoreScaling puts back 1, so the
                // object appears twice as large.
                tr.SetParent(parent, true);
                if (ignoreScaling)
                {
                    tr.localScale = s;
                }
            }
            else
            {
                tr.SetParent(dynamicTr);
            }

            return obj;
        }

        public static T Create<T>(T prefab, string name, Vector3 position, Quaternion rotation, Transform parent) where T : MonoBehaviour
        {
            return Create(prefab, name, position, rotation, parent, false);
        }

        public static T Create<T>(T prefab, string name, Vector3 position, Quaternion rotation, Transform parent, bool pooling) where T : MonoBehaviour
        { 
            // Ensure that the DummyParent has been created, only during loading should this happen.
            if (!hasDummyParent)
            {
                dummyParent = CreateDummyParent();
            }

            T obj = null;

            if (pooling)
            {
                if (TryGetPool(prefab.gameObject, out GameObjectPool pool))
                {
                    obj = pool.Rent(position, rotation, parent).GetComponent<T>();
                }
                else
                {
                    // pool doesn't exist
                    obj = MonoBehaviour.Instantiate(prefab, position, rotation, dummyParent.transform);
                }
            }
            else
            {
                // Instantiating under the inactive hidden parent leaves the new object inactive in
                // the hierarchy. Its Awake and OnEnable therefore wait until SetActive below,
                // after the name and parent are set.
                obj = MonoBehaviour.Instantiate(prefab, position, rotation, dummyParent.transform);
            }

            obj.name = name;

            // A null parent falls back to the Dynamic transform, which is found or created on
            // first use.
            if (parent == null)
            {
                if (dynamicTr == null)
                {
                    dynamicTr = CreateDynamicTransform();
                }
                parent = dynamicTr;
            }

            if (parent)
            {
                Transform tr = obj.transform;
                // The local scale is restored after reparenting, so it matches the instance's
                // scale from before the move.
                Vector3 s = tr.localScale;
                tr.SetParent(parent);
                tr.localScale = s;
            }

            // Activates the object even if the prefab itself was saved inactive.
            obj.gameObject.SetActive(true);
            return obj;
        }

        public static T CreateComponent<T>(T prefab, Vector3 position, Quaternion rotation) where T : Component
        {
            return CreateComponent(prefab, position, rotation, null);
        }

        /// <summary>
        /// Never pools. A null prefab returns null, and a missing parent falls back to dynamicTr.
        /// </summary>
        public static T CreateComponent<T>(T prefab, Vector3 position, Quaternion rotation, Transform parent) where T : Component
        {
            if (!prefab)
            {
                return null;
            }

            T obj = MonoBehaviour.Instantiate(prefab, position, rotation);
            Transform tr = obj.transform;

            if (parent)
            {
                tr.SetParent(parent);
                return obj;
            }
            
            tr.SetParent(dynamicTr);
            return obj;
        }



        static bool TryGetPool(GameObject prefab, out GameObjectPool pool)
        {
            // On a miss a pool is built and cached for this prefab, so this method always reports
            // success.
            if (pools.TryGetValue(prefab, out pool))
            {
                return true;
            }

            // pool havn't existed
            pool = new GameObjectPool(prefab, (IPoolPolicy<GameObject>)ExecuteEventsAlwaysPolicy.Execute);
            pools[prefab] = pool;
            return true;
        }
    }
}
