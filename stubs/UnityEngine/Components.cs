// Stand-in for the Unity engine (not the engine itself): cameras, canvases, materials, sprites,
// sound, renderers and bodies keep their values; nothing is drawn, played or simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }

    // Cameras look along +x, as the game's do: screen right is -z and screen up is +y.
    public class Camera : Behaviour
    {
        public int cullingMask = -1;
        public float orthographicSize = 10f;

        public static Camera main
        {
            get
            {
                foreach (Camera c in allCameras) if (c.tag == "MainCamera") return c;
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                var found = new List<Camera>();
                foreach (Camera c in Resources.FindObjectsOfTypeAll<Camera>()) if (c.isActiveAndEnabled) found.Add(c);
                return found.ToArray();
            }
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 at = transform.position;
            float perUnit = RectTransform.ScreenHeight / (2f * orthographicSize);
            return new Vector3(RectTransform.ScreenWidth / 2f - (p.z - at.z) * perUnit,
                RectTransform.ScreenHeight / 2f + (p.y - at.y) * perUnit, p.x - at.x);
        }
    }

    public static class RectTransformUtility
    {
        // Canvases here lay out in screen pixels whatever their render mode, so a canvas point is
        // already a screen point.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) { return new Vector2(worldPoint.x, worldPoint.y); }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public float planeDistance = 100f;
        public int sortingOrder;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true;
    }

    public class Material : Object
    {
        public Color color = Color.white;
        public Material() { }
        public Material(Material source) { name = source.name; color = source.color; }
    }

    public class Sprite : Object
    {
        public Vector4 border;
    }

    public class AudioClip : Object { }

    // Says what it plays on standard output, since nothing is heard.
    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public AudioClip lastPlayed;

        public void PlayOneShot(AudioClip clip)
        {
            lastPlayed = clip;
            Console.WriteLine("[Sound] " + clip.name);
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class LineRenderer : Renderer { }
    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Color color = Color.white;
    }

    public class ParticleSystem : Component
    {
        public Color startColor = Color.white;
        public MainModule main { get { return new MainModule(this); } }

        // A view on the particle system: what is set through it is written to the system.
        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public MinMaxGradient startColor
            {
                get { return new MinMaxGradient { color = system.startColor }; }
                set { system.startColor = value.color; }
            }
        }

        public struct MinMaxGradient
        {
            public Color color;
            public static implicit operator MinMaxGradient(Color c) { return new MinMaxGradient { color = c }; }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
    }

    public class Collider : Component { }

    public class Collision
    {
        public Collider collider;
    }
}
