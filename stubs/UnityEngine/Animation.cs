// Stand-in for the Unity engine (UnityEngine): plain behaviour for the plug-in's tests and example.
using System;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>An animator controller asset. Create one with new RuntimeAnimatorController("name").</summary>
public partial class RuntimeAnimatorController : Object
{
    public RuntimeAnimatorController(string name = "") { this.name = name; }
    public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
}

/// <summary>
/// A clip with a length and no curves. SampleAnimation remembers the last sample and calls
/// Sampler when one is set (the game stand-in can pose objects there).
/// </summary>
public sealed partial class AnimationClip : Object
{
    public AnimationClip() { }
    public AnimationClip(string name, float length) { this.name = name; this.length = length; }
    public float length { get; set; }
    public Action<GameObject, float> Sampler { get; set; }
    public GameObject LastSampledObject { get; private set; }
    public float LastSampledTime { get; private set; }
    public void SampleAnimation(GameObject go, float time) { LastSampledObject = go; LastSampledTime = time; Sampler?.Invoke(go, time); }
}

/// <summary>
/// Keeps what it is given, for tests to read: the controller, Triggers (set and not reset),
/// TriggerHistory (every SetTrigger in order), Bools, Integers, Floats, PlayedStates and CurrentState
/// (Play), RebindCount. Nothing animates. A clone starts with fresh state.
/// </summary>
public partial class Animator : Behaviour
{
    static readonly Dictionary<int, string> s_hashes = new();
    public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    public float speed { get; set; } = 1f;
    public bool applyRootMotion { get; set; }
    public HashSet<string> Triggers { get; private set; } = new();
    public List<string> TriggerHistory { get; private set; } = new();
    public Dictionary<string, bool> Bools { get; private set; } = new();
    public Dictionary<string, int> Integers { get; private set; } = new();
    public Dictionary<string, float> Floats { get; private set; } = new();
    public List<string> PlayedStates { get; private set; } = new();
    public string CurrentState { get; private set; }
    public int RebindCount { get; private set; }

    /// <summary>A stable hash; the hash-taking calls record the name again.</summary>
    public static int StringToHash(string name)
    {
        int h = unchecked((int)2166136261);
        foreach (char c in name) h = unchecked((h ^ c) * 16777619);
        lock (s_hashes) s_hashes[h] = name;
        return h;
    }
    static string N(int hash) { lock (s_hashes) return s_hashes.TryGetValue(hash, out var n) ? n : "#" + hash; }

    public void SetTrigger(string name) { Triggers.Add(name); TriggerHistory.Add(name); }
    public void SetTrigger(int id) => SetTrigger(N(id));
    public void ResetTrigger(string name) => Triggers.Remove(name);
    public void ResetTrigger(int id) => ResetTrigger(N(id));
    public void SetBool(string name, bool value) => Bools[name] = value;
    public void SetBool(int id, bool value) => SetBool(N(id), value);
    public bool GetBool(string name) => Bools.TryGetValue(name, out var v) && v;
    public void SetInteger(string name, int value) => Integers[name] = value;
    public void SetInteger(int id, int value) => SetInteger(N(id), value);
    public int GetInteger(string name) => Integers.TryGetValue(name, out var v) ? v : 0;
    public void SetFloat(string name, float value) => Floats[name] = value;
    public void SetFloat(int id, float value) => SetFloat(N(id), value);
    public float GetFloat(string name) => Floats.TryGetValue(name, out var v) ? v : 0f;
    public void Play(string stateName) => Play(stateName, -1, float.NegativeInfinity);
    public void Play(string stateName, int layer) => Play(stateName, layer, float.NegativeInfinity);
    public void Play(string stateName, int layer, float normalizedTime) { CurrentState = stateName; PlayedStates.Add(stateName); }
    public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(N(stateNameHash), layer, normalizedTime);
    public void CrossFade(string stateName, float normalizedTransitionDuration) => Play(stateName);
    /// <summary>Counts the call; recorded parameters and states are kept.</summary>
    public void Rebind() => RebindCount++;
    public void Update(float deltaTime) { }
    internal override void AfterClone() { Triggers = new(); TriggerHistory = new(); Bools = new(); Integers = new(); Floats = new(); PlayedStates = new(); CurrentState = null; RebindCount = 0; }
}

public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
public enum ParticleSystemSimulationSpace { Local, World, Custom }

/// <summary>
/// Keeps its settings and play state; nothing is simulated (a played system plays until Stop).
/// main and emission are views that write through to the system.
/// </summary>
public partial class ParticleSystem : Component
{
    bool m_playing, m_emission = true, m_loop = true, m_playOnAwake = true;
    float m_duration = 5f;
    MinMaxCurve m_startLifetime = 5f, m_startSpeed = 5f, m_startSize = 1f, m_rateOverTime = 10f;
    MinMaxGradient m_startColor = Color.white;
    ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
    ParticleSystemSimulationSpace m_simulationSpace;

    public MainModule main => new(this);
    public EmissionModule emission => new(this);
    public bool isPlaying => m_playing;
    public bool isStopped => !m_playing;
    public bool isEmitting => m_playing && m_emission;
    public int particleCount { get; private set; }
    ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    public void Play(bool withChildren = true) { foreach (var s in Systems(withChildren)) s.m_playing = true; }
    public void Stop(bool withChildren = true) { foreach (var s in Systems(withChildren)) s.m_playing = false; }
    public void Clear(bool withChildren = true) { foreach (var s in Systems(withChildren)) s.particleCount = 0; }
    public void Emit(int count) => particleCount += count;

    public partial struct MainModule
    {
        readonly ParticleSystem s;
        internal MainModule(ParticleSystem system) { s = system; }
        public float duration { get => s.m_duration; set => s.m_duration = value; }
        public bool loop { get => s.m_loop; set => s.m_loop = value; }
        public bool playOnAwake { get => s.m_playOnAwake; set => s.m_playOnAwake = value; }
        public MinMaxCurve startLifetime { get => s.m_startLifetime; set => s.m_startLifetime = value; }
        public MinMaxCurve startSpeed { get => s.m_startSpeed; set => s.m_startSpeed = value; }
        public MinMaxCurve startSize { get => s.m_startSize; set => s.m_startSize = value; }
        public MinMaxGradient startColor { get => s.m_startColor; set => s.m_startColor = value; }
        public ParticleSystemScalingMode scalingMode { get => s.m_scalingMode; set => s.m_scalingMode = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => s.m_simulationSpace; set => s.m_simulationSpace = value; }
    }

    public partial struct EmissionModule
    {
        readonly ParticleSystem s;
        internal EmissionModule(ParticleSystem system) { s = system; }
        public bool enabled { get => s.m_emission; set => s.m_emission = value; }
        public MinMaxCurve rateOverTime { get => s.m_rateOverTime; set => s.m_rateOverTime = value; }
        public float rateOverTimeMultiplier { get => s.m_rateOverTime.constant; set => s.m_rateOverTime = value; }
    }

    public partial struct MinMaxCurve
    {
        public float constant { get; set; }
        public MinMaxCurve(float constant) : this() { this.constant = constant; }
        public static implicit operator MinMaxCurve(float constant) => new(constant);
    }

    public partial struct MinMaxGradient
    {
        public Color color { get; set; }
        public MinMaxGradient(Color color) : this() { this.color = color; }
        public static implicit operator MinMaxGradient(Color color) => new(color);
    }
}

/// <summary>An audio asset: a name and a length.</summary>
public sealed partial class AudioClip : Object
{
    public AudioClip(string name = "", float length = 0f) { this.name = name; this.length = length; }
    public float length { get; set; }
}

/// <summary>Keeps its settings; Play/Stop set isPlaying. No sound.</summary>
public sealed partial class AudioSource : Behaviour
{
    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public float spatialBlend { get; set; }
    public bool loop { get; set; }
    public bool isPlaying { get; private set; }
    public void Play() => isPlaying = true;
    public void Stop() => isPlaying = false;
    public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
}

public partial struct Keyframe
{
    public float time, value, inTangent, outTangent;
    public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
    public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
}

/// <summary>Keys evaluated with cubic Hermite segments (tangents per key); clamped outside the keys.</summary>
public sealed partial class AnimationCurve
{
    public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
    public Keyframe[] keys { get; set; }
    public int length => keys.Length;
    public Keyframe this[int index] => keys[index];
    public int AddKey(float time, float value) { var l = new List<Keyframe>(keys) { new(time, value) }; l.Sort((a, b) => a.time.CompareTo(b.time)); keys = l.ToArray(); return l.FindIndex(k => k.time == time); }
    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
    {
        float s = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
        return new(new Keyframe(timeStart, valueStart, 0f, s), new Keyframe(timeEnd, valueEnd, s, 0f));
    }
    public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    public float Evaluate(float time)
    {
        if (keys.Length == 0) return 0f;
        if (time <= keys[0].time) return keys[0].value;
        for (int i = 1; i < keys.Length; i++)
        {
            Keyframe a = keys[i - 1], b = keys[i];
            if (time > b.time) continue;
            float d = b.time - a.time, t = d > 0 ? (time - a.time) / d : 1f, t2 = t * t, t3 = t2 * t;
            return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * d * a.outTangent + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * d * b.inTangent;
        }
        return keys[keys.Length - 1].value;
    }
}
