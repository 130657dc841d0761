// Stand-in for the game engine (UnityEngine, UnityEngine.AI, TMPro, Unity.Collections), not the
// engine: objects and components in memory, transforms, vector math, sphere colliders for raycasts,
// and a frame call that advances the clocks and runs each live MonoBehaviour's Update. No rendering,
// physics bodies or navigation mesh.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.Live.SelectMany(g => g.components).OfType<T>().ToArray();
        }

        /// <summary>
        /// Removes the object at once, unlike Unity, which destroys it only after the current
        /// frame's Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject g)
            {
                GameObject.Live.Remove(g);
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
            }
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        public Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Live.Add(this);
        }

        // Like the engine, this calls the new component's Awake where it has one.
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this, name = name };
            components.Add(c);
            Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        internal static void Call(object target, string method)
        {
            var m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            m?.Invoke(target, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null)
                {
                    return c;
                }
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
    }

    // Positions are world positions; parent only links the hierarchy for GetComponentInParent.
    public class Transform : Component
    {
        private Vector3 forwardDirection = new Vector3(0f, 0f, 1f);
        public Vector3 position;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Transform parent;

        public Vector3 forward
        {
            get => forwardDirection;
            set => forwardDirection = value.normalized;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public float magnitude => (float)Math.Sqrt(Dot(this, this));
        /// <summary>
        /// Only an exact zero vector gives zero here; Unity also returns zero for vectors shorter
        /// than about 1e-5.
        /// </summary>
        public Vector3 normalized => magnitude > 0f ? this * (1f / magnitude) : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        // In degrees, 0 to 180.
        public static float Angle(Vector3 from, Vector3 to)
        {
            // A zero vector normalizes to zero, so the cosine is 0 and the angle 90 degrees. Unity
            // instead returns 0 when either vector is near zero.
            float cos = Dot(from.normalized, to.normalized);
            return (float)(Math.Acos(Math.Clamp(cos, -1f, 1f)) * 180.0 / Math.PI);
        }
    }

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        // Stand-in only: one engine frame of the given length.
        public static void Frame(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            realtimeSinceStartup += seconds;
            foreach (var b in Object.FindObjectsOfType<MonoBehaviour>())
            {
                GameObject.Call(b, "Update");
            }
        }
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    // A sphere around its transform's position.
    public class Collider : Component
    {
        public float radius = 0.5f;
    }

    public static class Physics
    {
        /// <summary>
        /// A ray whose origin is inside a sphere hits it at distance 0 here. In Unity, Raycast does
        /// not report colliders that contain its origin.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0)
                {
                    continue;
                }
                // How far along the ray it passes nearest the centre, how far it passes from it, and
                // where it enters the sphere.
                var toCentre = c.transform.position - ray.origin;
                float along = Vector3.Dot(toCentre, ray.direction);
                float miss = (toCentre - ray.direction * along).magnitude;
                if (miss > c.radius)
                {
                    continue;
                }
                float half = (float)Math.Sqrt(c.radius * c.radius - miss * miss);
                float enter = Math.Max(along - half, 0f);
                if (along + half < 0f || enter > maxDistance || (hitInfo.collider != null && enter >= hitInfo.distance))
                {
                    continue;
                }
                hitInfo = new RaycastHit { collider = c, distance = enter };
            }
            return hitInfo.collider != null;
        }
    }

    public class Camera : Behaviour
    {
    }

    public class Rigidbody : Component
    {
    }

    public class AudioClip : Object
    {
    }

    public class Animator : Behaviour
    {
        // What it was asked to play, in order, for a reader.
        public readonly List<string> triggers = new List<string>();

        public void SetTrigger(string name) => triggers.Add(name);
    }

    public class AudioSource : Behaviour
    {
        // What it was asked to play, in order, for a reader.
        public readonly List<AudioClip> played = new List<AudioClip>();

        public void PlayOneShot(AudioClip clip) => played.Add(clip);
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public bool isOnNavMesh = true;
        public bool isStopped;
        public bool hasPath;
        public Vector3 velocity;
        public Vector3 destination;

        /// <summary>
        /// Nothing moves the agent in this stub: hasPath is set at once and velocity never changes.
        /// In Unity the agent computes a path and walks it over frames.
        /// </summary>
        public bool SetDestination(Vector3 target)
        {
            destination = target;
            hasPath = true;
            return true;
        }

        public void ResetPath() => hasPath = false;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text = "";
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp,
    }
}
