/*
 * Stand-in for Unity's 2D renderers and particles (UnityEngine.CoreModule and ParticleSystemModule):
 * Renderer with its materials, SpriteRenderer with sprite and colour (its sprite setter is a real
 * method that Harmony can patch), ParticleSystem with its main module's start colour.
 */
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
        /// <summary>
        /// Unity gives the renderer its own copy of the shared material on the first read of
        /// material; this stub returns the shared one itself, so a change made through it reaches
        /// every renderer holding that material.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] materials { get => mats; set => mats = value; }
        public int sortingOrder { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
        Sprite current;
        public Sprite sprite { get => current; [MethodImpl(MethodImplOptions.NoInlining)] set { bool other = current != value; current = value; if (other) Changed?.Invoke(this); } }
        public Color color { get; set; } = Color.white;
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        internal static event Events.UnityAction<SpriteRenderer> Changed;
        /// <summary>The callback runs whenever a renderer's sprite is set to another one.</summary>
        public void RegisterSpriteChangeCallback(Events.UnityAction<SpriteRenderer> callback) { Changed -= callback; Changed += callback; }
    }

    public class MeshRenderer : Renderer { }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
    }

    public sealed class CanvasRenderer : Component { }

    public class ParticleSystem : Component
    {
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public MinMaxGradient(Color c) { color = c; mode = ParticleSystemGradientMode.Color; }
            public static implicit operator MinMaxGradient(Color c) { return new MinMaxGradient(c); }
        }
        internal MinMaxGradient StartColor = new MinMaxGradient(Color.white);
        public MainModule main => new MainModule(this);
        public struct MainModule
        {
            readonly ParticleSystem owner;
            internal MainModule(ParticleSystem p) { owner = p; }
            public MinMaxGradient startColor { get => owner.StartColor; set => owner.StartColor = value; }
        }
    }
}
