// Stand-in for UnityEngine.Transform and Space (Unity engine).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform parentInternal;
        internal List<Transform> childrenInternal = new List<Transform>();
        private Vector3 m_LocalPosition = Vector3.zero;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;

        public bool hasChanged { get; set; } = true;

        internal void TakeOver(Transform old)
        {
            m_LocalPosition = old.m_LocalPosition; m_LocalRotation = old.m_LocalRotation; m_LocalScale = old.m_LocalScale;
            parentInternal = old.parentInternal;
            if (parentInternal != null) { int i = parentInternal.childrenInternal.IndexOf(old); if (i >= 0) parentInternal.childrenInternal[i] = this; }
            childrenInternal = old.childrenInternal;
            foreach (Transform c in childrenInternal) c.parentInternal = this;
            old.childrenInternal = new List<Transform>();
            old.parentInternal = null;
        }
        internal void CopyLocalFrom(Transform src) { m_LocalPosition = src.m_LocalPosition; m_LocalRotation = src.m_LocalRotation; m_LocalScale = src.m_LocalScale; }

        // ---- local ----
        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = value.normalized; hasChanged = true; } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        // ---- world ----
        public Vector3 position
        {
            get => parentInternal == null ? m_LocalPosition : parentInternal.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            set => localPosition = parentInternal == null ? value : parentInternal.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentInternal == null ? m_LocalRotation : parentInternal.rotation * m_LocalRotation;
            set => localRotation = parentInternal == null ? value : Quaternion.Inverse(parentInternal.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// This stub multiplies the local scales of the object and its ancestors component by
        /// component and ignores their rotations. Unity reads the scale from the world matrix, so
        /// under a rotated parent with uneven scale the two give different values.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                if (parentInternal == null) return m_LocalScale;
                Vector3 ps = parentInternal.lossyScale;
                return new Vector3(ps.x * m_LocalScale.x, ps.y * m_LocalScale.y, ps.z * m_LocalScale.z);
            }
        }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return parentInternal == null ? local : parentInternal.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation) { position = this.position; rotation = this.rotation; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { this.localPosition = localPosition; this.localRotation = localRotation; }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
        public Vector3 TransformVector(float x, float y, float z) => TransformVector(new Vector3(x, y, z));
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);
        public Vector3 InverseTransformVector(float x, float y, float z) => InverseTransformVector(new Vector3(x, y, z));

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);
        public void Translate(Vector3 translation, Space relativeTo)
        {
            if (relativeTo == Space.World) position += translation;
            else position += TransformDirection(translation);
        }
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z), Space.Self);
        public void Translate(float x, float y, float z, Space relativeTo) => Translate(new Vector3(x, y, z), relativeTo);
        public void Translate(Vector3 translation, Transform relativeTo)
        {
            if (relativeTo != null) position += relativeTo.TransformDirection(translation);
            else position += translation;
        }

        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers.x, eulers.y, eulers.z);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public void LookAt(Transform target) { if (target != null) LookAt(target.position, Vector3.up); }
        public void LookAt(Transform target, Vector3 worldUp) { if (target != null) LookAt(target.position, worldUp); }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(dir, worldUp);
        }

        // ---- hierarchy ----
        public Transform parent { get => parentInternal; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentInternal != null) t = t.parentInternal; return t; } }
        public int childCount => childrenInternal.Count;
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= childrenInternal.Count) throw new UnityException("Transform child out of bounds");
            return childrenInternal[index];
        }
        public IEnumerator GetEnumerator() => childrenInternal.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            for (Transform t = p; t != null; t = t.parentInternal) if (t == this) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            var before = gameObject.ActiveStates();
            SetParentRaw(p);
            if (worldPositionStays)
            {
                rotation = wr;
                position = wp;
                if (p == null) localScale = ws;
                else
                {
                    Vector3 ps = p.lossyScale;
                    localScale = new Vector3(ps.x != 0 ? ws.x / ps.x : 0, ps.y != 0 ? ws.y / ps.y : 0, ps.z != 0 ? ws.z / ps.z : 0);
                }
            }
            GameObject.ApplyActiveChanges(before);
        }

        internal void SetParentRaw(Transform p)
        {
            if (parentInternal == p) return;
            if (parentInternal != null)
            {
                // an object taken out of a hierarchy stays in that hierarchy's scene
                gameObject.m_Scene = parentInternal.gameObject.scene;
                parentInternal.childrenInternal.Remove(this);
            }
            else if (p != null) SceneManagement.SceneManager.NoteRootChange();
            parentInternal = p;
            if (p != null)
            {
                p.childrenInternal.Add(this);
                gameObject.m_Scene = p.gameObject.scene;
            }
            hasChanged = true;
        }

        public void DetachChildren()
        {
            foreach (Transform c in childrenInternal.ToArray()) c.SetParent(null, true);
        }

        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                if (part == "..") next = current.parentInternal;
                else
                    foreach (Transform c in current.childrenInternal)
                        if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentInternal) if (t == p) return true;
            return false;
        }

        public int GetSiblingIndex() => parentInternal != null ? parentInternal.childrenInternal.IndexOf(this) : SceneManagement.SceneManager.RootIndex(this);
        public void SetSiblingIndex(int index)
        {
            // A transform with no parent keeps its place in this stub, even though GetSiblingIndex
            // above reports its index among the scene roots. Unity moves such a transform among
            // the scene's root objects.
            if (parentInternal == null) return;
            List<Transform> list = parentInternal.childrenInternal;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    }

    public partial class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception inner) : base(message, inner) { }
    }
}
