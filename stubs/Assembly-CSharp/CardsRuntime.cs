// Stand-in for the game (Assembly-CSharp): behaviour base classes, singletons, coroutines, tweens,
// audio, colours and the small managers the card models call, with plain behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DiskCardGame
{
    public partial class ManagedBehaviour
    {
        // The engine's frame events update the live, enabled managed behaviours.
        static ManagedBehaviour()
        {
            Frames.Updating += () => ForEachLive(behaviour => behaviour.ManagedUpdate());
            Frames.LateUpdating += () => ForEachLive(behaviour => behaviour.ManagedLateUpdate());
        }

        public virtual void ManagedUpdate() { }

        public virtual void ManagedLateUpdate() { }

        private static void ForEachLive(Action<ManagedBehaviour> update)
        {
            foreach (ManagedBehaviour behaviour in FindObjectsOfType<ManagedBehaviour>())
            {
                try
                {
                    if (behaviour != null && behaviour.isActiveAndEnabled)
                    {
                        update(behaviour);
                    }
                }
                catch (Exception exception)
                {
                    // As in Unity, one failing behaviour does not stop the others' updates.
                    Debug.LogException(exception);
                }
            }
        }
    }

    public partial class Singleton<T>
    {
        private static T instance;

        // The live instance of T (or a subclass) in the loaded scenes. A destroyed cache reads as
        // null under Unity's equality, so the next live one is looked up.
        public static T Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = FindObjectOfType<T>();
                }
                return instance;
            }
        }
    }

    // Runs delayed actions for code that has no behaviour of its own to run them on.
    public class CustomCoroutine : Singleton<CustomCoroutine>
    {
        internal static CustomCoroutine Runner =>
            Instance != null ? Instance : new GameObject("CustomCoroutine").AddComponent<CustomCoroutine>();

        public static Coroutine WaitThenExecute(float wait, Action action, bool unscaled = false)
        {
            return Runner.StartCoroutine(WaitThenExecuteRoutine(wait, action));
        }

        private static IEnumerator WaitThenExecuteRoutine(float wait, Action action)
        {
            yield return new WaitForSeconds(wait);
            action?.Invoke();
        }
    }

    public enum MixerGroup { None, TableObjectsSFX, CardReference, CardPaperSFX }

    public static class AudioParams
    {
        public class Pitch
        {
            public enum Variation { None, VerySmall, Small }

            public Variation variation;

            public Pitch(Variation variation)
            {
                this.variation = variation;
            }
        }

        public class Randomization
        {
            public bool noRepeating;

            public Randomization(bool noRepeating = true)
            {
                this.noRepeating = noRepeating;
            }
        }
    }

    public class AudioController : Singleton<AudioController>
    {
        // Every sound played, with its mixer group and world position.
        public readonly List<(string Sound, MixerGroup Group, Vector3 Position)> played =
            new List<(string Sound, MixerGroup Group, Vector3 Position)>();

        // The game keeps one controller alive in every scene; one is made when a scene lacks it.
        public static new AudioController Instance =>
            Singleton<AudioController>.Instance != null
                ? Singleton<AudioController>.Instance
                : new GameObject("AudioController").AddComponent<AudioController>();

        public AudioSource PlaySound3D(string soundId, MixerGroup mixerGroup, Vector3 position, float volume = 1f,
            float skipToTime = 0f, AudioParams.Pitch pitch = null, AudioParams.Randomization randomization = null)
        {
            played.Add((soundId, mixerGroup, position));
            GameObject sound = new GameObject("Sound3D_" + soundId);
            sound.transform.SetParent(transform, false);
            sound.transform.position = position;
            AudioSource source = sound.AddComponent<AudioSource>();
            source.volume = volume;
            Destroy(sound, 1f);
            return source;
        }
    }

    public class GameColors
    {
        public static GameColors Instance { get; } = new GameColors();

        public Color limeGreen = new Color(0.55f, 1f, 0.2f);
        public Color lightGray = new Color(0.75f, 0.75f, 0.75f);
        public Color gold = new Color(1f, 0.78f, 0.2f);
        public Color brightBlue = new Color(0.25f, 0.6f, 1f);
    }

    public class ResourceBank
    {
        public static T Get<T>(string pathName) where T : UnityEngine.Object => Resources.Load<T>(pathName);
    }

    public class ResourcesManager : Singleton<ResourcesManager>
    {
        public List<GemType> gems = new List<GemType>();

        public bool HasGem(GemType gem) => gems.Contains(gem);
    }

    public enum GameState { Map, CardBattle }

    public class GameFlowManager : Singleton<GameFlowManager>
    {
        public GameState CurrentGameState = GameState.CardBattle;

        public static bool IsCardBattle => Instance != null && Instance.CurrentGameState == GameState.CardBattle;
    }

    // The table's shakes and flashes; scenes without a table have none.
    public class TableVisualEffectsManager : Singleton<TableVisualEffectsManager>
    {
        public void ThumpTable(float intensity) { }
    }

    // Glitches a model out of existence: the model is hidden and remembered.
    public class GlitchOutAssetEffect : MonoBehaviour
    {
        public static readonly List<Transform> glitchedModels = new List<Transform>();

        public static void GlitchModel(Transform model)
        {
            glitchedModels.Add(model);
            model.gameObject.AddComponent<GlitchOutAssetEffect>();
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }
        }
    }
}

namespace Pixelplacement
{
    // Tweens run as coroutines on the shared runner; a new tween of a kind on a target replaces
    // the running one, as the game's tween library does.
    public class TweenBase
    {
        internal Coroutine routine;
        internal (int Target, string Kind) key;

        public void Stop()
        {
            if (routine != null && DiskCardGame.CustomCoroutine.Instance != null)
            {
                DiskCardGame.CustomCoroutine.Instance.StopCoroutine(routine);
            }
            if (Tween.running.TryGetValue(key, out TweenBase current) && current == this)
            {
                Tween.running.Remove(key);
            }
        }
    }

    public static class Tween
    {
        public enum LoopType { None }

        /// <summary>
        /// These curves have no keys and serve only as markers that Ease compares by reference,
        /// while the Pixelplacement library's own ease curves are keyed and evaluated.
        /// </summary>
        public static AnimationCurve EaseLinear { get; } = new AnimationCurve();
        public static AnimationCurve EaseIn { get; } = new AnimationCurve();
        public static AnimationCurve EaseOut { get; } = new AnimationCurve();

        internal static readonly Dictionary<(int, string), TweenBase> running = new Dictionary<(int, string), TweenBase>();

        /// <summary>
        /// The loop and obeyTimescale arguments are ignored here and in the other tween methods: a
        /// tween always runs once, on scaled time. Unlike this stub, the Pixelplacement library
        /// offers looping types besides None and can run a tween on unscaled time when
        /// obeyTimescale is false.
        /// </summary>
        public static TweenBase Position(Transform target, Vector3 endValue, float duration, float delay,
            AnimationCurve easeCurve = null, LoopType loop = LoopType.None, Action startCallback = null,
            Action completeCallback = null, bool obeyTimescale = true) =>
            Run(target, "position", () => target.position, v => target.position = v, endValue,
                duration, delay, easeCurve, startCallback, completeCallback);

        public static TweenBase LocalPosition(Transform target, Vector3 endValue, float duration, float delay,
            AnimationCurve easeCurve = null, LoopType loop = LoopType.None, Action startCallback = null,
            Action completeCallback = null, bool obeyTimescale = true) =>
            Run(target, "localPosition", () => target.localPosition, v => target.localPosition = v, endValue,
                duration, delay, easeCurve, startCallback, completeCallback);

        public static TweenBase LocalScale(Transform target, Vector3 endValue, float duration, float delay,
            AnimationCurve easeCurve = null, LoopType loop = LoopType.None, Action startCallback = null,
            Action completeCallback = null, bool obeyTimescale = true) =>
            Run(target, "localScale", () => target.localScale, v => target.localScale = v, endValue,
                duration, delay, easeCurve, startCallback, completeCallback);

        public static TweenBase Rotation(Transform target, Quaternion endValue, float duration, float delay,
            AnimationCurve easeCurve = null, LoopType loop = LoopType.None, Action startCallback = null,
            Action completeCallback = null, bool obeyTimescale = true)
        {
            Quaternion start = default;
            return Start(target, "rotation", duration, delay, easeCurve, startCallback, completeCallback,
                () => start = target.rotation,
                t => target.rotation = Quaternion.Slerp(start, endValue, t));
        }

        public static TweenBase LocalRotation(Transform target, Vector3 endValue, float duration, float delay,
            AnimationCurve easeCurve = null, LoopType loop = LoopType.None, Action startCallback = null,
            Action completeCallback = null, bool obeyTimescale = true)
        {
            Quaternion start = default;
            Quaternion end = Quaternion.Euler(endValue);
            return Start(target, "localRotation", duration, delay, easeCurve, startCallback, completeCallback,
                () => start = target.localRotation,
                t => target.localRotation = Quaternion.Slerp(start, end, t));
        }

        private static TweenBase Run(Transform target, string kind, Func<Vector3> get, Action<Vector3> set,
            Vector3 endValue, float duration, float delay, AnimationCurve easeCurve, Action startCallback,
            Action completeCallback)
        {
            Vector3 start = default;
            return Start(target, kind, duration, delay, easeCurve, startCallback, completeCallback,
                () => start = get(), t => set(Vector3.LerpUnclamped(start, endValue, t)));
        }

        private static TweenBase Start(Transform target, string kind, float duration, float delay,
            AnimationCurve easeCurve, Action startCallback, Action completeCallback, Action begin, Action<float> apply)
        {
            var key = (target.GetInstanceID(), kind);
            if (running.TryGetValue(key, out TweenBase previous))
            {
                previous.Stop();
            }
            var tween = new TweenBase { key = key };
            running[key] = tween;
            tween.routine = DiskCardGame.CustomCoroutine.Runner.StartCoroutine(
                Animate(tween, target, duration, delay, easeCurve, startCallback, completeCallback, begin, apply));
            return tween;
        }

        private static IEnumerator Animate(TweenBase tween, Transform target, float duration, float delay,
            AnimationCurve easeCurve, Action startCallback, Action completeCallback, Action begin, Action<float> apply)
        {
            if (delay > 0f)
            {
                yield return new WaitForSeconds(delay);
            }
            if (target == null)
            {
                yield break;
            }
            begin();
            startCallback?.Invoke();
            // Progress always comes from Time.deltaTime, and the delay above always uses scaled
            // WaitForSeconds, so a tween made with obeyTimescale false still slows or stops with
            // Time.timeScale.
            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
            {
                apply(Ease(easeCurve, elapsed / duration));
                yield return null;
                if (target == null)
                {
                    yield break;
                }
            }
            apply(1f);
            running.Remove(tween.key);
            completeCallback?.Invoke();
        }

        /// <summary>
        /// Any curve other than EaseIn and EaseOut, including a caller's own AnimationCurve, is
        /// read as linear. For example, a curve rising to 1 by t = 0.5 still gives 0.5 at t = 0.5,
        /// whereas the library evaluates the curve that is passed in.
        /// </summary>
        private static float Ease(AnimationCurve curve, float t)
        {
            if (curve == EaseIn) return t * t;
            if (curve == EaseOut) return 1f - (1f - t) * (1f - t);
            return t;
        }
    }
}
