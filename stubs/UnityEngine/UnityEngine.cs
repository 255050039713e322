// Stand-in for UnityEngine, the game engine (not served): vectors with the math the code calls,
// the input and screen devices as plain settable state, and bare scene objects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized
        {
            get { float m = magnitude; return m > 1e-5f ? this * (1f / m) : new Vector3(); }
        }
        public static float SqrMagnitude(Vector3 v) => v.sqrMagnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum KeyCode { None = 0, Backspace = 8, Delete = 127, F1 = 282, LeftShift = 304, LeftControl = 306, LeftAlt = 308 }

    /// <summary>The input device: the host sets the pointer and the keys that went down or up this frame.</summary>
    public static class Input
    {
        public static Vector3 mousePosition;
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>(), KeysUp = new HashSet<KeyCode>(), KeysHeld = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
        public static bool GetKeyUp(KeyCode key) => KeysUp.Contains(key);
        public static bool GetKey(KeyCode key) => KeysHeld.Contains(key);
    }

    /// <summary>The display: no screen (height 0) until the host sets one.</summary>
    public static class Screen
    {
        public static int width, height;
        public static Rect safeArea;
    }

    public class Object { }

    public class GameObject : Object
    {
        bool active = true;
        // Every object gets a RectTransform here, as UI objects have.
        public Transform transform { get; } = new RectTransform();
        public bool activeSelf => active;
        public void SetActive(bool value) { active = value; }
    }

    public class Component : Object
    {
        GameObject owner;
        public GameObject gameObject => owner ?? (owner = new GameObject());
        public Transform transform => gameObject.transform;
    }

    public class Transform : Component { }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class Collider : Component { }
    public class Sprite : Object { }
}
