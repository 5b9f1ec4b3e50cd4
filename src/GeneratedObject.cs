/*
 * Lets a spawned object keep its world position and rotation through the save system. Awake caches
 * the transform, records the starting pose and registers this component with SaveLoadManager as an
 * object save. OnDestroy removes it again. SaveData returns a boxed StateData, and LoadData
 * expects exactly that type back.
 */
using UnityEngine;
using Elnevel.Saving;

namespace Elnevel
{
    public class GeneratedObject : MonoBehaviour, ISaveComponent
    {
        /// <summary>
        /// Every instance shares version 0.0.0.
        /// </summary>
        static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
        public string LoadID => "generated";
        public bool ShouldSave => true;
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.Transform;

        public struct StateData
        {
            public Vector3 position;
            public Quaternion rotation;
        }

        public object SaveData()
        {
            StateData data = new()
            {
                position = tr.position,
                rotation = tr.rotation
            };
            return data;
        }

        public void LoadData(object dataIn)
        {
            // Unboxing from object: any type other than StateData throws InvalidCastException.
            StateData data = (StateData)dataIn;
            tr.position = data.position;
            tr.rotation = data.rotation;
        }

        // Components
        Vector3 startPosition;
        Quaternion startRotation;

        Transform tr;
        
        void Awake()
        {
            // components
            tr = GetComponent<Transform>();

            // state
            startPosition = tr.position;
            startRotation = tr.rotation;

            SaveLoadManager.AddSaveComponent(gameObject, SaveObjectType.Object, this);
        }

        void OnDestroy()
        {
            SaveLoadManager.RemoveSaveObject(gameObject);
        }
    }
}
