// A stand-in for Unity's engine, which can't be had here: vectors, rotations, colours and random
// values, with only the members that the project calls. The math hands on to System.Numerics.
using System;
using Numerics = System.Numerics;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) => (this.x, this.y) = (x, y);

        public static Vector2 operator *(float d, Vector2 a) => new(d * a.x, d * a.y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

        public static Vector3 zero => default;

        public float magnitude => ((Numerics.Vector3) this).Length();

        public Vector3 normalized => magnitude > 1E-05F ? Numerics.Vector3.Normalize(this) : zero;

        public static implicit operator Numerics.Vector3(Vector3 a) => new(a.x, a.y, a.z);

        public static implicit operator Vector3(Numerics.Vector3 a) => new(a.X, a.Y, a.Z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => Numerics.Vector3.Add(a, b);

        public static Vector3 operator -(Vector3 a, Vector3 b) => Numerics.Vector3.Subtract(a, b);

        public static Vector3 operator *(float d, Vector3 a) => d * (Numerics.Vector3) a;
    }

    public struct Quaternion
    {
        private const float Radians = MathF.PI / 180.0F;

        public float x, y, z, w;

        public static Quaternion identity => Numerics.Quaternion.Identity;

        public static implicit operator Numerics.Quaternion(Quaternion a) => new(a.x, a.y, a.z, a.w);

        public static implicit operator Quaternion(Numerics.Quaternion a) => new() { x = a.X, y = a.Y, z = a.Z, w = a.W };

        public static Quaternion operator *(Quaternion a, Quaternion b) => Numerics.Quaternion.Multiply(a, b);

        public static Vector3 operator *(Quaternion a, Vector3 b) => Numerics.Vector3.Transform(b, a);

        /// <summary>
        /// Unity's Angle gives 0 once the dot is within a millionth of 1, but this stub has no such
        /// snap. At a dot of 0.999999 it gives about 0.16 degrees, so RotateTowards then slerps
        /// instead of returning to.
        /// </summary>
        public static float Angle(Quaternion a, Quaternion b) =>
            2.0F * MathF.Acos(MathF.Min(MathF.Abs(Numerics.Quaternion.Dot(a, b)), 1.0F)) / Radians;

        /// <summary>
        /// Unity's order: about Z, then X, then Y.
        /// </summary>
        public static Quaternion Euler(Vector3 euler) =>
            Numerics.Quaternion.CreateFromYawPitchRoll(euler.y * Radians, euler.x * Radians, euler.z * Radians);

        public static Quaternion Inverse(Quaternion a) => Numerics.Quaternion.Inverse(a);

        /// <summary>
        /// Turns (0, 0, 1) toward forward, with up kept up.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward) => Euler(new Vector3(
            -MathF.Atan2(forward.y, MathF.Sqrt(forward.x * forward.x + forward.z * forward.z)) / Radians,
            MathF.Atan2(forward.x, forward.z) / Radians, 0.0F));

        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float angle = Angle(from, to);
            return angle == 0.0F ? to : Numerics.Quaternion.Slerp(from, to, MathF.Min(1.0F, maxDegreesDelta / angle));
        }
    }

    public static class Mathf
    {
        public static float Sign(float f) => f >= 0.0F ? 1.0F : -1.0F;
    }

    public static class Random
    {
        private static readonly System.Random Source = new();

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = 2.0F * MathF.PI * Source.NextSingle(), radius = MathF.Sqrt(Source.NextSingle());
                return new Vector2(radius * MathF.Cos(angle), radius * MathF.Sin(angle));
            }
        }

        /// <summary>
        /// The maximum is exclusive.
        /// </summary>
        public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);

        public static Color black => new(0.0F, 0.0F, 0.0F, 1.0F);
        public static Color blue => new(0.0F, 0.0F, 1.0F, 1.0F);
        public static Color green => new(0.0F, 1.0F, 0.0F, 1.0F);
        public static Color red => new(1.0F, 0.0F, 0.0F, 1.0F);
        public static Color white => new(1.0F, 1.0F, 1.0F, 1.0F);
    }

    public struct Color32
    {
        public byte r, g, b, a;
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);
    }
}
