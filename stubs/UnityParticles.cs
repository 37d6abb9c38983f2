// Stand-in for Unity's particle system (UnityEngine.ParticleSystemModule): the system's settings
// and the modules that read and write them. As in the interop layer, a module is a handle onto its
// system, so setting a module's property writes through to the system. No particles are simulated
// or drawn.
using System;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2,
        TwoGradients = 3,
        RandomColor = 4,
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class ParticleSystem : Component
    {
        // The settings the modules read and write.
        private MinMaxGradient _startColor = new(Color.white);
        private float _simulationSpeed = 1f;
        private bool _colorOverLifetimeEnabled;
        private MinMaxGradient _colorOverLifetime = new(Color.white);
        private bool _trailsEnabled;
        private MinMaxGradient _trailColor = new(Color.white);
        private bool _sheetEnabled;
        private int _tilesX = 1, _tilesY = 1;
        private MinMaxCurve _frameOverTime;

        /// <summary>A particle system comes with its renderer.</summary>
        internal override void OnAdded()
        {
            if (GetComponent<ParticleSystemRenderer>() is null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        public MainModule main => new(this);
        public ColorOverLifetimeModule colorOverLifetime => new(this);
        public TrailModule trails => new(this);
        public TextureSheetAnimationModule textureSheetAnimation => new(this);

        /// <summary>Starts emitting (here and in the child systems); the stand-in emits no particles.</summary>
        public void Play(bool withChildren) { }

        /// <summary>Removes the live particles (here and in the child systems); the stand-in has none.</summary>
        public void Clear(bool withChildren) { }

        public sealed class MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) => _system = system;

            public MinMaxGradient startColor { get => _system._startColor; set => _system._startColor = value; }
            public float simulationSpeed { get => _system._simulationSpeed; set => _system._simulationSpeed = value; }
        }

        public sealed class ColorOverLifetimeModule
        {
            private readonly ParticleSystem _system;
            internal ColorOverLifetimeModule(ParticleSystem system) => _system = system;

            public bool enabled { get => _system._colorOverLifetimeEnabled; set => _system._colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => _system._colorOverLifetime; set => _system._colorOverLifetime = value; }
        }

        public sealed class TrailModule
        {
            private readonly ParticleSystem _system;
            internal TrailModule(ParticleSystem system) => _system = system;

            public bool enabled { get => _system._trailsEnabled; set => _system._trailsEnabled = value; }
            public MinMaxGradient colorOverLifetime { get => _system._trailColor; set => _system._trailColor = value; }
        }

        public sealed class TextureSheetAnimationModule
        {
            private readonly ParticleSystem _system;
            internal TextureSheetAnimationModule(ParticleSystem system) => _system = system;

            public bool enabled { get => _system._sheetEnabled; set => _system._sheetEnabled = value; }
            public int numTilesX { get => _system._tilesX; set => _system._tilesX = Math.Max(1, value); }
            public int numTilesY { get => _system._tilesY; set => _system._tilesY = Math.Max(1, value); }
            public MinMaxCurve frameOverTime { get => _system._frameOverTime; set => _system._frameOverTime = value; }
        }

        /// <summary>A colour setting: one colour, two, a gradient, two gradients or a random colour.</summary>
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
                colorMin = colorMax = color;
                gradient = gradientMin = gradientMax = null!;
            }

            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
        }

        /// <summary>A number setting: a curve times a multiplier.</summary>
        public struct MinMaxCurve
        {
            private readonly float _multiplier;
            private readonly AnimationCurve _curve;

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                _multiplier = multiplier;
                _curve = curve;
            }
        }
    }
}
