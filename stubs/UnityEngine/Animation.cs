// Stand-in for the Unity engine (UnityEngine): plain behaviour for the plug-in's tests and example.
using System;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>An animator controller asset.</summary>
public partial class RuntimeAnimatorController : Object
{
    public RuntimeAnimatorController(string name = "") { this.name = name; }
}

/// <summary>A clip with a length and no curves; SampleAnimation calls Sampler when one is set.</summary>
public sealed partial class AnimationClip : Object
{
    public AnimationClip(string name, float length) { this.name = name; this.length = length; }
    public float length { get; set; }
    public Action<GameObject, float> Sampler { get; set; }
    public void SampleAnimation(GameObject go, float time) => Sampler?.Invoke(go, time);
}

/// <summary>
/// Keeps what it is given, for tests to read: the controller, TriggerHistory (every SetTrigger
/// in order) and CurrentState (Play). Nothing animates. A clone starts with fresh state.
/// </summary>
public partial class Animator : Behaviour
{
    public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    public List<string> TriggerHistory { get; private set; } = new();
    public string CurrentState { get; private set; }

    public void SetTrigger(string name) => TriggerHistory.Add(name);
    public void SetBool(string name, bool value) { }
    public void Play(string stateName, int layer, float normalizedTime) => CurrentState = stateName;
    public void Rebind() { }
    internal override void AfterClone() { TriggerHistory = new(); CurrentState = null; }
}

public enum ParticleSystemScalingMode { Hierarchy, Local }

/// <summary>Keeps its settings and play state; main and emission write through to the system.</summary>
public partial class ParticleSystem : Component
{
    bool m_playing;
    MinMaxCurve m_rateOverTime = 10f;
    ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;

    public MainModule main => new(this);
    public EmissionModule emission => new(this);
    public bool isPlaying => m_playing;
    public void Play(bool withChildren = true) { foreach (var s in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) s.m_playing = true; }

    public partial struct MainModule
    {
        readonly ParticleSystem s;
        internal MainModule(ParticleSystem system) { s = system; }
        public ParticleSystemScalingMode scalingMode { get => s.m_scalingMode; set => s.m_scalingMode = value; }
    }

    public partial struct EmissionModule
    {
        readonly ParticleSystem s;
        internal EmissionModule(ParticleSystem system) { s = system; }
        public MinMaxCurve rateOverTime { get => s.m_rateOverTime; set => s.m_rateOverTime = value; }
    }

    public partial struct MinMaxCurve
    {
        public float constant { get; set; }
        public MinMaxCurve(float constant) : this() { this.constant = constant; }
        public static implicit operator MinMaxCurve(float constant) => new(constant);
    }
}

/// <summary>Keeps its settings. No sound.</summary>
public sealed partial class AudioSource : Behaviour
{
    public float volume { get; set; } = 1f;
    public float spatialBlend { get; set; }
}

public sealed partial class AnimationCurve { }
