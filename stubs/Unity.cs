/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.EventSystems,
 * UnityEngine.Events), which is not on these machines. It keeps only what the plug-in calls:
 * GameObjects with components (AddComponent calls Awake, Destroy calls OnDestroy, SendMessage calls
 * a method by name, as the engine's frame loop would), a transform tree with sibling order, a flat
 * 2-D RectTransform layout in which a screen point is a world point, input state that the host
 * sets, and UI graphics that EventSystem.RaycastAll hits topmost first. Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color black => new Color(0, 0, 0, 1);
        public static Color white => new Color(1, 1, 1, 1);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    public enum KeyCode { None = 0, Return = 13, KeypadEnter = 271 }
    public enum TextAnchor { UpperLeft, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public static class Time { public static float unscaledTime; }

    /// <summary>Input state for the current frame, set by the host.</summary>
    public static class Input
    {
        public static Vector3 mousePosition;
        public static readonly bool[] mouseButton = new bool[3], mouseButtonDown = new bool[3], mouseButtonUp = new bool[3];
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static bool GetMouseButton(int button) => mouseButton[button];
        public static bool GetMouseButtonDown(int button) => mouseButtonDown[button];
        public static bool GetMouseButtonUp(int button) => mouseButtonUp[button];
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    public class Object
    {
        public string name { get; set; }
        /// <summary>Destroys at once: a GameObject with its children and components, or one component.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component component) component.gameObject.RemoveComponent(component);
        }
    }

    public class Sprite : Object { }
    public class Font : Object { }
    public class Camera : Component { }

    public class GameObject : Object
    {
        /// <summary>Scene roots in creation order, walked by the raycaster.</summary>
        internal static readonly List<Transform> roots = new List<Transform>();
        readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            roots.Add(transform);
            foreach (Type type in components) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }
        public GameObject() : this("GameObject") { }

        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            component.Invoke("Awake");
            return component;
        }
        public T GetComponent<T>() where T : class { foreach (var c in components) if (c is T t) return t; return null; }
        /// <summary>Calls the named method on each component that has one, as the engine calls Update.</summary>
        public void SendMessage(string methodName) { foreach (var c in components.ToArray()) c.Invoke(methodName); }
        internal void RemoveComponent(Component component) { if (components.Remove(component)) component.Invoke("OnDestroy"); }
        internal void DestroyNow()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) if (c != transform) RemoveComponent(c);
            transform.SetParent(null, false);
            roots.Remove(transform);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        internal void Invoke(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            method?.Invoke(this, null);
        }
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get => GetLocalPosition(); set => SetLocalPosition(value); }
        Vector3 position;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null) parent.children.Remove(this); else GameObject.roots.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this); else if (gameObject != null) GameObject.roots.Add(this);
        }
        public int GetSiblingIndex() => parent != null ? parent.children.IndexOf(this) : GameObject.roots.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            var list = parent != null ? parent.children : GameObject.roots;
            list.Remove(this); list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform ancestor) { for (var t = this; t != null; t = t.parent) if (t == ancestor) return true; return false; }
        /// <summary>No rotation or scale: a world point less this transform's own point.</summary>
        public Vector3 InverseTransformPoint(Vector3 world) => world - WorldPoint();
        internal virtual Vector3 WorldPoint() => parent == null ? position : parent.WorldPoint() + position;
        protected virtual Vector3 GetLocalPosition() => position;
        protected virtual void SetLocalPosition(Vector3 value) => position = value;
    }

    /// <summary>
    /// Flat layout: the anchors pick a point of the parent's rectangle, anchoredPosition moves the
    /// pivot from there and sizeDelta is the size. A root is placed from the origin.
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f), anchoredPosition, sizeDelta;
        public Rect rect { get { Vector2 size = Size(); return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y); } }

        Rect ParentRect() => parent is RectTransform p ? p.WorldRect() : new Rect(0, 0, 0, 0);
        Vector2 Size() { Rect p = ParentRect(); return new Vector2(p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y); }
        Vector2 AnchorPoint()
        {
            Rect p = ParentRect();
            float ax = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x, ay = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
            return new Vector2(p.x + p.width * ax, p.y + p.height * ay);
        }
        internal override Vector3 WorldPoint() => AnchorPoint() + anchoredPosition;
        internal Rect WorldRect() { Vector2 size = Size(), point = WorldPoint(); return new Rect(point.x - pivot.x * size.x, point.y - pivot.y * size.y, size.x, size.y); }
        protected override Vector3 GetLocalPosition() => parent == null ? WorldPoint() : WorldPoint() - parent.WorldPoint();
        protected override void SetLocalPosition(Vector3 value) => anchoredPosition = (Vector2)((parent == null ? Vector3.zero : parent.WorldPoint()) + value) - AnchorPoint();
        /// <summary>Bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = WorldRect();
            corners[0] = new Vector3(r.x, r.y, 0); corners[1] = new Vector3(r.x, r.y + r.height, 0);
            corners[2] = new Vector3(r.x + r.width, r.y + r.height, 0); corners[3] = new Vector3(r.x + r.width, r.y, 0);
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }

    public sealed class CanvasGroup : Behaviour { public float alpha = 1; public bool interactable = true, blocksRaycasts = true; }
    public sealed class Canvas : Behaviour { public Camera worldCamera; }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour { public Color color = Color.white; public bool raycastTarget = true; }
    public class Image : Graphic { public Sprite sprite; public bool preserveAspect; }
    public class Text : Graphic
    {
        public string text = "";
        public Font font; public int fontSize = 14, resizeTextMinSize, resizeTextMaxSize;
        public TextAnchor alignment; public HorizontalWrapMode horizontalOverflow; public VerticalWrapMode verticalOverflow;
        public bool resizeTextForBestFit;
    }
    public class Shadow : MonoBehaviour { public Color effectColor; public Vector2 effectDistance; }
    public class Button : MonoBehaviour
    {
        public Graphic targetGraphic;
        public Button.ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
        public class ButtonClickedEvent : Events.UnityEvent { }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public class PointerEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 position;
        public InputButton button;
        public Camera pressEventCamera;
    }

    public struct RaycastResult { public GameObject gameObject; }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current;
        /// <summary>Active, enabled raycast-target graphics whose rectangle holds the point, topmost (drawn last) first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            var hits = new List<RaycastResult>();
            void Walk(Transform t)
            {
                if (!t.gameObject.activeSelf) return;
                var graphic = t.GetComponent<Graphic>();
                if (graphic != null && graphic.enabled && graphic.raycastTarget && t is RectTransform rect && rect.WorldRect().Contains(eventData.position))
                    hits.Add(new RaycastResult { gameObject = t.gameObject });
                foreach (var child in t.children) Walk(child);
            }
            foreach (var root in GameObject.roots.ToArray()) Walk(root);
            hits.Reverse();
            raycastResults.AddRange(hits);
        }
    }
}
