/*
 * Gives mage and priest battle portraits an attack and a hit motion by sampling clips on a pivot
 * object inserted above the animated rig, so the clip moves the whole rig. Attach does nothing for
 * other animators or when the hand bone is absent. Attack plays the clip and launches a projectile
 * after a short delay. TrackImpact wraps the impact callback so the card's attack flag stays
 * raised until every tracked projectile has landed.
 */
using System;
using System.Collections;
using UnityEngine;

namespace DiskCardGame;

internal sealed class MagePortraitMotion : MonoBehaviour
{
    /// <summary>
    /// 7/60 s, about 0.117 s or seven frames at 60 fps, is the wait after the attack clip starts
    /// before the projectile is spawned.
    /// </summary>
    private const float ReleaseTime = 7f / 60f;
    private Transform pivot;
    private AnimationClip attack, hit;
    private Coroutine motion;
    private int pendingImpacts;

    internal static void Attach(WizardBattle3DPortrait portrait)
    {
        if (portrait.anim == null || portrait.anim.runtimeAnimatorController == null) return;
        var hand = portrait.anim.runtimeAnimatorController.name switch
        {
            "PriestAnim" => "priest_root/priest_hip/priest_spinelow/priest_spinelow1/priest_spinemid/priest_spineupper/priest_clavicle_l/priest_clavicleshoulder_l/priest_shoulder_l/priest_elbow_l/priest_arm_l/Gem",
            "MageAnim" => "000/Bip01/Bip01Pelvis/Bip01Spine/Bip01Spine1/Bip01Neck/Bip01RClavicle/Bip01RUpperArm/Bip01RForearm/Bip01RHand",
            _ => null,
        };
        if (hand is null) return;
        var root = portrait.anim.transform;
        var spawn = root.Find(hand);
        if (spawn == null) return;
        var motion = portrait.gameObject.AddComponent<MagePortraitMotion>();
        portrait.projectileSpawnPoint = spawn;
        motion.attack = Resources.Load<AnimationClip>("Animation/WizardBattle/basic_attack");
        motion.hit = Resources.Load<AnimationClip>("Animation/WizardBattle/basic_hit");
        motion.pivot = new GameObject("MageCombatMotion").transform;
        motion.pivot.SetParent(root.parent, false);
        // The pivot gets an identity local transform under the rig's old parent, and the rig keeps
        // its local pose under the pivot, so nothing moves until a clip is sampled.
        root.SetParent(motion.pivot, false);
    }

    internal Action TrackImpact(WizardCardAnimationController card, Action callback)
    {
        var owner = card.WizardPortrait;
        pendingImpacts++;
        card.DoingAttackAnimation = true;
        var landed = false;
        // Each returned action runs its body once, however often it is called. With two tracked
        // attacks the count reaches 2. The first landing drops it to 1 and keeps the flag; the
        // second drops it to 0 and clears the flag, unless the card has since moved to another
        // portrait.
        return () =>
        {
            if (landed) return;
            landed = true;
            if (--pendingImpacts == 0 && card != null && card.WizardPortrait == owner) card.DoingAttackAnimation = false;
            callback?.Invoke();
        };
    }

    internal void Attack(WizardBattle3DPortrait portrait, Action impact, WizardBattlePortraitSlot slot, Vector3 destination)
    {
        Play(attack);
        var hand = portrait.projectileSpawnPoint;
        var lastPosition = hand.position;
        var gem = portrait.gemType;
        var prefab = portrait.projectilePrefab;
        CustomCoroutine.WaitThenExecute(ReleaseTime, () =>
        {
            // The hand can be destroyed during the delay, in which case the position captured when
            // Attack was called is used.
            var position = hand != null ? hand.position : lastPosition;
            AudioController.Instance.PlaySound3D("wizard_cast", MixerGroup.TableObjectsSFX, position, 1f, 0f, new AudioParams.Pitch(AudioParams.Pitch.Variation.Small)).spatialBlend = 0.5f;
            var projectile = Instantiate(prefab, position, Quaternion.identity);
            projectile.GetComponent<Renderer>().material.color = gem == GemType.Orange ? GameColors.Instance.gold : GameColors.Instance.brightBlue;
            Pixelplacement.Tween.Position(projectile.transform, destination, 0.075f, 0f, Pixelplacement.Tween.EaseLinear, Pixelplacement.Tween.LoopType.None, null, () =>
            {
                impact?.Invoke();
                WizardBattlePortraitPatches.PlayProjectileImpact(slot, destination, gem);
                Pixelplacement.Tween.LocalScale(projectile.transform, Vector3.zero, 0.1f, 0f, Pixelplacement.Tween.EaseIn, Pixelplacement.Tween.LoopType.None, null, null, true);
                Destroy(projectile, 0.2f);
                // The material copy made when the colour was set goes with the projectile.
                Destroy(projectile.GetComponent<Renderer>().material, 0.2f);
            }, true);
        }, false);
    }

    internal void Hit()
    {
        Play(hit);
    }

    private void Play(AnimationClip clip)
    {
        // Stopping any running clip first keeps two samplers from driving the pivot at once.
        ResetPose();
        if (clip != null) motion = StartCoroutine(SamplePose(clip));
    }

    private IEnumerator SamplePose(AnimationClip clip)
    {
        // Time advances by each frame's delta, so the clip plays at real speed at any frame rate.
        // The pivot is put back to rest when the clip ends.
        for (var time = 0f; time < clip.length; time += Time.deltaTime)
        {
            clip.SampleAnimation(pivot.gameObject, time);
            yield return null;
        }
        pivot.localPosition = Vector3.zero;
        pivot.localRotation = Quaternion.identity;
        motion = null;
    }

    internal void ResetPose()
    {
        if (motion != null) StopCoroutine(motion);
        motion = null;
        if (pivot != null) { pivot.localPosition = Vector3.zero; pivot.localRotation = Quaternion.identity; }
    }

    /// <summary>
    /// A disabled object stops its coroutines, so the pose is reset here instead of being left
    /// mid-clip.
    /// </summary>
    private void OnDisable() => ResetPose();
}
