// Stand-in for the game engine's UnityEngine namespace, written from the calls that
// src/TheHybrid makes: objects holding components and children, their transforms, and the
// deep copy behind PrefabAPI.InstantiateClone. It renders and simulates nothing.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Copies the object, its children and their components. Every reference that points
        /// inside the original points at the copy; references to other objects are kept.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            var copies = new Dictionary<Object, Object>();
            // Unity names the clone after the original with "(Clone)" appended, but this stub
            // keeps the original's name through MemberwiseClone, so a caller that never renames
            // the clone ends up with two objects of the same name.
            GameObject copy = original.Copy(copies);
            foreach (Object made in copies.Values.ToList())
            {
                for (var type = made.GetType(); type != null; type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(made) is Object target && copies.TryGetValue(target, out Object moved))
                        {
                            field.SetValue(made, moved);
                        }
                    }
                }
            }
            return copy;
        }
    }

    public class GameObject : Object
    {
        private List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => GetComponent<Transform>();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }

        /// <summary>The components of this object and of every object below it.</summary>
        public T[] GetComponentsInChildren<T>() where T : Component
        {
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>()))
                .ToArray();
        }

        internal GameObject Copy(Dictionary<Object, Object> copies)
        {
            var copy = (GameObject)MemberwiseClone();
            copies[this] = copy;
            copy.components = components.Select(component => component.CopyTo(copy, copies)).ToList();
            copy.transform.children = transform.children.Select(child => child.gameObject.Copy(copies).transform).ToList();
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        /// <summary>A component's name is its object's name.</summary>
        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        internal Component CopyTo(GameObject owner, Dictionary<Object, Object> copies)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            copies[this] = copy;
            return copy;
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();

        public Vector3 localScale = new Vector3(1, 1, 1);
        public Vector3 localPosition;

        /// <summary>
        /// Unity's SetParent also takes the object out of its old parent and records the new
        /// parent, while this stub only appends it to the new parent's children and stores no
        /// parent link.
        /// </summary>
        public void SetParent(Transform parent)
        {
            parent.children.Add(this);
        }

        public void Translate(Vector3 translation)
        {
            localPosition += translation;
        }
    }

    public class CapsuleCollider : Component
    {
        public float radius;
        public float height;
        public Vector3 center;
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator *(Vector3 v, float factor) => new Vector3(v.x * factor, v.y * factor, v.z * factor);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public override string ToString() => $"({x:0.###}, {y:0.###}, {z:0.###})";
    }

    /// <summary>
    /// Unity's Color also has an alpha channel a, which its three-argument constructor sets to 1;
    /// this stub has no alpha at all.
    /// </summary>
    public struct Color
    {
        public float r;
        public float g;
        public float b;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }
    }

    public static class Resources
    {
        /// <summary>The game's asset at that path, or null for an unknown one.</summary>
        public static T Load<T>(string path) where T : Object
        {
            return RoR2.GameAssets.Prefabs.TryGetValue(path, out GameObject asset) ? asset as T : null;
        }
    }
}
