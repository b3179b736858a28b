// Stand-in for Unity's Transform and its math types (UnityEngine): hierarchy, local and world
// position, rotation and scale, Quaternion.Euler in Unity's Z, X, Y order. Plain: no native engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        Transform _parent;
        readonly List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform root => _parent == null ? this : _parent.root;

        /// <summary>Setting the parent keeps the world pose, as Unity does.</summary>
        public Transform parent
        {
            get => _parent;
            set
            {
                Vector3 p = position;
                Quaternion r = rotation;
                SetParentLocal(value);
                position = p;
                rotation = r;
            }
        }

        internal void SetParentLocal(Transform value)
        {
            _parent?._children.Remove(this);
            _parent = value;
            _parent?._children.Add(this);
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            // Scales the local position by the parent's lossyScale and then rotates it. Unity goes
            // through the full world matrix, so the two differ when a rotated transform sits under
            // a non-uniformly scaled ancestor: with a scale S above a rotation R, Unity applies S
            // after R, while this applies R after S.
            get => _parent == null ? localPosition : _parent.rotation * Vector3.Scale(_parent.lossyScale, localPosition) + _parent.position;
            set
            {
                if (_parent == null) { localPosition = value; return; }
                Vector3 s = _parent.lossyScale;
                Vector3 v = Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
                localPosition = new Vector3(v.x / s.x, v.y / s.y, v.z / s.z);
            }
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>
        /// Each enumeration walks a snapshot of the children taken when it starts, so reparenting
        /// inside a foreach does not change what is visited; Unity's Transform enumerator reads the
        /// live child list by index at each step instead.
        /// </summary>
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        /// <summary>Degrees; Unity turns about Z, then X, then Y.</summary>
        public static Quaternion Euler(float x, float y, float z)
            => Axis(0, 1, 0, y) * Axis(1, 0, 0, x) * Axis(0, 0, 1, z);

        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2}, {w:F2})";
    }
}
