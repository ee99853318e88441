// Stand-in for the Unity engine (UnityEngine): plain behaviour for the plug-in's tests and example.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// The frame loop of the stand-in host. Nothing runs on its own: the example and the tests call
/// Frames.Run(count). Each frame:
///   1. advances the clock (Time.time + Frames.Step; Time.deltaTime = Step);
///   2. sends Start to behaviours enabled since the last frame (a Start returning IEnumerator runs as a coroutine);
///   3. resumes due coroutines: `yield return null` (and any other value) the next frame,
///      WaitForSeconds once the time has passed, a yielded Coroutine when it has finished; a
///      yielded IEnumerator runs nested at once and its caller resumes when it ends; a
///      coroutine whose behaviour is destroyed or inactive stops;
///   4. raises Updating (the game's managed updates), then LateUpdating;
///   5. performs the Destroy calls that are due (a plain Destroy: this frame's end, even when
///      called between frames; Destroy(obj, t): once t seconds have passed).
/// Exceptions thrown by messages, coroutines and handlers are logged (Debug.LogException), as Unity does.
/// </summary>
public static partial class Frames
{
    /// <summary>Seconds per frame (Time.deltaTime).</summary>
    public static float Step = 1f / 60f;
    /// <summary>Raised once per frame after the coroutines: the game stand-in runs its ManagedUpdate calls here.</summary>
    public static event Action Updating;
    /// <summary>Raised once per frame after Updating: the game stand-in runs its ManagedLateUpdate calls here.</summary>
    public static event Action LateUpdating;

    internal static int s_frame;
    internal static double s_time;
    internal static readonly List<MonoBehaviour> s_starts = new();
    static readonly List<Coroutine> s_running = new();
    static readonly List<(Object obj, double due)> s_destroys = new();

    /// <summary>Runs count frames (see the class summary for what a frame does).</summary>
    public static void Run(int count = 1)
    {
        for (int i = 0; i < count; i++) RunFrame();
    }

    /// <summary>Runs frames until at least the given seconds of frame time have passed.</summary>
    public static void RunSeconds(float seconds) => Run(Math.Max(1, (int)Math.Ceiling(seconds / Step - 1e-4)));

    static void RunFrame()
    {
        s_frame++;
        s_time += Step;
        var starts = s_starts.ToArray();
        s_starts.Clear();
        foreach (var b in starts)
        {
            if (b.m_started || !b.isActiveAndEnabled) continue;
            b.m_started = true;
            if (Object.Send(b, "Start") is IEnumerator e) b.StartCoroutine(e);
        }
        foreach (var co in s_running.ToArray())
        {
            if (co.m_done) continue;
            var o = co.m_owner;
            if (o.m_destroyed || !o.m_go.activeInHierarchy) { co.m_done = true; continue; }
            if (co.m_waitFor != null ? co.m_waitFor.m_done : co.m_until >= 0 ? s_time >= co.m_until - 1e-5 : s_frame >= co.m_frame) Advance(co);
        }
        s_running.RemoveAll(c => c.m_done);
        Raise(Updating);
        Raise(LateUpdating);
        for (int guard = 0; guard < 100; guard++)
        {
            var due = s_destroys.FindAll(d => d.due <= s_time + 1e-5);
            if (due.Count == 0) break;
            s_destroys.RemoveAll(d => d.due <= s_time + 1e-5);
            foreach (var d in due) Object.DestroyNow(d.obj);
        }
    }

    static void Raise(Action a)
    {
        if (a == null) return;
        foreach (Action h in a.GetInvocationList())
        {
            try { h(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    internal static void QueueDestroy(Object o, float delay) => s_destroys.Add((o, delay > 0 ? s_time + delay : double.MinValue));

    internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
    {
        var co = new Coroutine { m_owner = owner };
        co.m_stack.Push(routine);
        s_running.Add(co);
        Advance(co);
        return co;
    }

    static void Advance(Coroutine co)
    {
        while (!co.m_done)
        {
            var e = co.m_stack.Peek();
            bool moved;
            try { moved = e.MoveNext(); }
            catch (Exception ex) { Debug.LogException(ex); co.m_done = true; return; }
            if (co.m_done) return;
            if (!moved)
            {
                co.m_stack.Pop();
                if (co.m_stack.Count == 0) { co.m_done = true; return; }
                continue;
            }
            co.m_waitFor = null;
            co.m_until = -1;
            switch (e.Current)
            {
                case WaitForSeconds w: co.m_until = s_time + w.m_seconds; return;
                case Coroutine c when c.m_done: continue;
                case Coroutine c: co.m_waitFor = c; return;
                case IEnumerator nested: co.m_stack.Push(nested); continue;
                default: co.m_frame = s_frame + 1; return;
            }
        }
    }

    internal static void Stop(MonoBehaviour owner, Func<Coroutine, bool> which)
    {
        foreach (var co in s_running) if (co.m_owner == (object)owner && which(co)) co.m_done = true;
    }

    internal static void StopAll(MonoBehaviour owner) => Stop(owner, _ => true);
}

public static partial class Time
{
    public static float time => (float)Frames.s_time;
    public static float deltaTime => Frames.Step;
}

public partial class YieldInstruction { }

/// <summary>A running coroutine; yield it to wait until it has finished.</summary>
public sealed partial class Coroutine : YieldInstruction
{
    internal MonoBehaviour m_owner;
    internal readonly Stack<IEnumerator> m_stack = new();
    internal bool m_done;
    internal int m_frame;
    internal double m_until = -1;
    internal Coroutine m_waitFor;
    internal Coroutine() { }
}

public sealed partial class WaitForSeconds : YieldInstruction
{
    internal readonly float m_seconds;
    public WaitForSeconds(float seconds) { m_seconds = seconds; }
}

public enum LogType { Error, Assert, Warning, Log, Exception }

/// <summary>
/// Prints to the console: LogWarning "[Warning] message", LogError "[Error] message",
/// LogException "[Exception] type: message". Application.logMessageReceived sees each.
/// </summary>
public static partial class Debug
{
    static void Write(LogType type, object message, string prefix, string stack = "")
    {
        string text = message?.ToString() ?? "Null";
        Console.WriteLine(prefix + text);
        Application.Raise(text, stack, type);
    }
    public static void LogWarning(object message) => Write(LogType.Warning, message, "[Warning] ");
    public static void LogError(object message) => Write(LogType.Error, message, "[Error] ");
    public static void LogException(Exception exception) => Write(LogType.Exception, exception, "[Exception] ", exception?.StackTrace ?? "");
}

public static partial class Application
{
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    /// <summary>Raised for every Debug message.</summary>
    public static event LogCallback logMessageReceived;
    internal static void Raise(string text, string stack, LogType type) => logMessageReceived?.Invoke(text, stack, type);
}
