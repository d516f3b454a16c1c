// Stand-in for the Unity engine's Transform: parent, children and local position and scale (the
// plug-in only uses identity rotations, so rotation is kept but not applied).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps parent, children and local position and scale; unlike Unity, rotation is stored but
    /// never applied, so position and TransformPoint use only scale and offset.
    /// </summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public void SetParent(Transform value, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
            if (worldPositionStays)
                position = world;
            Engine.Activate(gameObject);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = new Vector3(point.x * localScale.x, point.y * localScale.y, point.z * localScale.z) + localPosition;
            return parent == null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = (parent == null ? point : parent.InverseTransformPoint(point)) - localPosition;
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
    }
}
