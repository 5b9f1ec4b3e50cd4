/*
 * Serializable track point wrapping a Transform, so position, forward and rotation are read live,
 * plus enter and exit UnityEvents carrying a GameObject that others can subscribe to or invoke.
 */
namespace Elnevel.Physics {
    using UnityEngine;
    using UnityEngine.Events;

    [System.Serializable]
    public class PlatformTrackNode {
        [SerializeField] private Transform transform;
        [Header("Events")]
        [SerializeField] private UnityEvent<GameObject> OnEnter;
        [SerializeField] private UnityEvent<GameObject> OnExit;
        public Transform Transform => transform;
        public Vector3 Position => transform.position;
        public Vector3 Forward => transform.forward;
        public Quaternion Rotation => transform.rotation;
        public UnityEvent<GameObject> OnEnterEvent => OnEnter;
        public UnityEvent<GameObject> OnExitEvent => OnExit;
    }
}
