/*
 * Stand-in for the game engine's math types (UnityEngine): Mathf, vectors, quaternion, colour and
 * bounds, with only the members this project calls.
 */
using System;

namespace UnityEngine;

public static class Mathf
{
    public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    public static float Pow(float f, float p) => MathF.Pow(f, p);
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Sin(float f) => MathF.Sin(f);
}

public record struct Vector2(float x, float y)
{
    public static float Distance(Vector2 a, Vector2 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
}

/// <summary>
/// Its == compares exactly, as a record struct does, while Unity's Vector3 == treats nearly equal
/// vectors as equal.
/// </summary>
public record struct Vector3(float x, float y, float z)
{
    public static Vector3 zero => new(0f, 0f, 0f);
    public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
    public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
}

public record struct Quaternion(float x, float y, float z, float w)
{
    public static Quaternion identity => new(0f, 0f, 0f, 1f);
}

public record struct Color(float r, float g, float b, float a = 1f)
{
    public static Color white => new(1f, 1f, 1f);
}

public record struct Bounds(Vector3 center, Vector3 size)
{
    public Vector3 extents => size * 0.5f;
}
