using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace Elnevel.Host
{
    /// <summary>
    /// What a scene file and an asset file give Unity: objects with their serialized fields set.
    /// Set writes one field by name (private [SerializeField] ones too); Defaults does what Unity's
    /// deserializer does to every serialized field left empty in the file.
    /// </summary>
    internal static class Build
    {
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>Sets a serialized field, as the scene or asset file holds it; the field must exist.</summary>
        public static T Set<T>(T target, string field, object value)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, InstanceFields);
                if (f == null) continue;
                f.SetValue(target, value);
                return target;
            }
            throw new MissingFieldException(target.GetType().FullName, field);
        }

        /// <summary>Reads a serialized field (to fill a nested [Serializable] value in place).</summary>
        public static object Get(object target, string field)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, InstanceFields);
                if (f != null) return f.GetValue(target);
            }
            throw new MissingFieldException(target.GetType().FullName, field);
        }

        /// <summary>An asset: a ScriptableObject made with CreateInstance, its empty fields as Unity reads them.</summary>
        public static T Asset<T>(string name, params (string field, object value)[] fields) where T : ScriptableObject
        {
            T asset = ScriptableObject.CreateInstance<T>();
            asset.name = name;
            Defaults(asset);
            foreach (var (field, value) in fields) Set(asset, field, value);
            return asset;
        }

        /// <summary>A GameObject of the scene being built (or of a template when the parent is one).</summary>
        public static GameObject Go(string name, Transform parent = null, Vector3 position = default)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            return go;
        }

        /// <summary>Adds a component whose serialized fields are then set as the file gives them.</summary>
        public static T Add<T>(GameObject go, params (string field, object value)[] fields) where T : Component
        {
            T c = go.GetComponent<T>() is T existing && typeof(T) == existing.GetType() ? existing : go.AddComponent<T>();
            if (IsProjectType(c.GetType())) Defaults(c);
            foreach (var (field, value) in fields) Set(c, field, value);
            return c;
        }

        /// <summary>A child object holding one component.</summary>
        public static T Child<T>(Transform parent, string name, params (string field, object value)[] fields) where T : Component
            => Add<T>(Go(name, parent), fields);

        private static bool IsProjectType(Type t) => t.Assembly == typeof(GameManager).Assembly;

        /// <summary>
        /// Unity never leaves a serialized field null after loading: strings are empty, arrays and
        /// lists are empty, [Serializable] classes (UnityEvents too) are made. Object references stay
        /// as they are.
        /// </summary>
        public static void Defaults(object target) => Defaults(target, 0);

        private static void Defaults(object target, int depth)
        {
            if (target == null || depth > 7) return;
            for (Type t = target.GetType(); t != null && t != typeof(object) && IsProjectOrSerializable(t); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(InstanceFields))
                {
                    if (!IsSerialized(f)) continue;
                    object value = f.GetValue(target);
                    if (value == null)
                    {
                        value = Blank(f.FieldType);
                        if (value == null) continue;
                        f.SetValue(target, value);
                    }
                    if (!typeof(Object).IsAssignableFrom(f.FieldType) && IsPlainClass(f.FieldType))
                        Defaults(value, depth + 1);
                    else if (value is Array arr && IsPlainClass(f.FieldType.GetElementType()))
                        foreach (object item in arr) Defaults(item, depth + 1);
                }
            }
        }

        private static bool IsProjectOrSerializable(Type t) => IsProjectType(t) || t.IsDefined(typeof(SerializableAttribute), false);

        private static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
            if (typeof(Delegate).IsAssignableFrom(f.FieldType)) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
        }

        private static bool IsPlainClass(Type t) =>
            t != null && t.IsClass && !t.IsAbstract && t != typeof(string) && !typeof(Object).IsAssignableFrom(t)
            && !typeof(Delegate).IsAssignableFrom(t) && !t.IsArray && !(t.Namespace ?? "").StartsWith("System")
            && (t.IsDefined(typeof(SerializableAttribute), false) || typeof(UnityEventBase).IsAssignableFrom(t));

        private static object Blank(Type t)
        {
            if (t == typeof(string)) return "";
            if (t.IsArray && t.GetArrayRank() == 1) return Array.CreateInstance(t.GetElementType(), 0);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(t);
            if (IsPlainClass(t) && !t.ContainsGenericParameters)
            {
                try { return Activator.CreateInstance(t, true); }
                catch (MissingMethodException) { return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
            }
            return null;
        }

        /// <summary>
        /// The plain parts of a prefab or window that carry no logic of the project's own: each empty
        /// field of a Unity UI/engine component type gets a child holding that component, each empty
        /// field of an art type (texture, sprite, mesh, clip, material, mixer) a blank placeholder.
        /// </summary>
        public static T Widgets<T>(T c) where T : Component => Widgets(c, c.transform);

        /// <summary>The same, with the placeholder children made under <paramref name="owner"/> (a window's canvas).</summary>
        public static T Widgets<T>(T c, Transform owner) where T : Component
        {
            Fill(c, owner, 0);
            return c;
        }

        private static void Fill(object target, Transform owner, int depth)
        {
            if (depth > 3) return;
            for (Type t = target.GetType(); t != null && t != typeof(object) && IsProjectOrSerializable(t); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(InstanceFields))
                {
                    if (!IsSerialized(f)) continue;
                    object value = f.GetValue(target);
                    if (value is Object uo && uo) continue;
                    if (value != null && !(value is Object))
                    {
                        if (IsPlainClass(f.FieldType) && !typeof(UnityEventBase).IsAssignableFrom(f.FieldType)) Fill(value, owner, depth + 1);
                        continue;
                    }
                    Object made = Placeholder(f.FieldType, f.Name, owner);
                    if (made != null) f.SetValue(target, made);
                }
            }
        }

        private static readonly Type[] ArtTypes =
        {
            typeof(Texture2D), typeof(Sprite), typeof(Mesh), typeof(AudioClip), typeof(Material),
            typeof(UnityEngine.Audio.AudioMixer), typeof(UnityEngine.Audio.AudioMixerGroup), typeof(TMPro.TMP_ColorGradient)
        };

        private static Object Placeholder(Type type, string name, Transform owner)
        {
            if (type.Assembly != typeof(Object).Assembly) return null;   // project types are wired by hand
            foreach (Type art in ArtTypes)
                if (type.IsAssignableFrom(art)) return Blank(art, name);
            if (!typeof(Component).IsAssignableFrom(type) || type == typeof(Transform)) return null;
            // a reference to a component of the object itself, as prefabs mostly wire them; but a
            // graphic a script names (a highlight, an icon, a target image) is a child of its own,
            // since the script shows and hides it by switching that object on and off
            if (!typeof(UnityEngine.UI.Graphic).IsAssignableFrom(type) && owner.GetComponent(type) is Component own) return own;
            // bodies and colliders are placed by hand: a stray one would stop physics queries
            if (typeof(Collider).IsAssignableFrom(type) || typeof(Rigidbody).IsAssignableFrom(type)) return null;
            Type concrete = type == typeof(TMPro.TMP_Text) ? typeof(TMPro.TextMeshProUGUI) : type;
            if (concrete.IsAbstract) return null;
            var go = Go(name, owner);
            if (typeof(UnityEngine.UI.Graphic).IsAssignableFrom(concrete) || typeof(UnityEngine.UI.Selectable).IsAssignableFrom(concrete)
                || concrete == typeof(Canvas) || concrete == typeof(CanvasGroup))
                go.AddComponent<RectTransform>();
            if (concrete == typeof(RectTransform)) return go.GetComponent<RectTransform>() ?? go.AddComponent<RectTransform>();
            return go.AddComponent(concrete);
        }

        private static Object Blank(Type art, string name)
        {
            Object o;
            if (art == typeof(Texture2D)) o = new Texture2D(4, 4);
            else if (art == typeof(Sprite)) o = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
            else if (art == typeof(Material)) o = new Material((Shader)null);
            else if (art == typeof(AudioClip)) o = AudioClip.Create(name, 44100, 1, 44100, false);
            else o = (Object)(typeof(ScriptableObject).IsAssignableFrom(art) ? ScriptableObject.CreateInstance(art) : Activator.CreateInstance(art, true));
            o.name = name;
            return o;
        }
    }
}
