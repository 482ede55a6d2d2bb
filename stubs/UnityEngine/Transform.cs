// Stand-in for Unity's Transform: a parent/child hierarchy with local and world position,
// rotation and scale.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 local) => position + rotation * Vector3.Scale(lossyScale, local);

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            var s = lossyScale;
            var v = Quaternion.Inverse(rotation) * (world - position);
            return new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var worldPos = position;
            var worldRot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (p != null && gameObject.scene.Handle != p.gameObject.scene.Handle) gameObject.MoveToScene(p.gameObject.scene);
            if (!worldPositionStays) return;
            position = worldPos;
            rotation = worldRot;
        }

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            position = worldPosition;
            rotation = worldRotation;
        }

        /// <summary>True for this transform and for any transform below parentTransform.</summary>
        public bool IsChildOf(Transform parentTransform)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == parentTransform) return true;
            return false;
        }

        /// <summary>
        /// Matches only a direct child's exact name; Unity's Transform.Find also accepts a path
        /// with '/' separators.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (var c in Children)
                if (c.name == n) return c;
            return null;
        }

        internal void CopyLocalFrom(Transform other)
        {
            localPosition = other.localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
        }
    }
}
