// Stand-in for the game (Assembly-CSharp): a wizard card's 3D portrait in a portrait slot.
using System;
using System.Collections;
using Pixelplacement;
using UnityEngine;

namespace DiskCardGame
{
    // Declared whole and in this order: the plug-in patches the projectile lambda as
    // `<>c__DisplayClass22_0.<OnFireProjectileKeyframe>b__0`, so OnFireProjectileKeyframe must be
    // member 22 of the class (fields, the property and its getter, methods, counted in order).
    public class WizardBattle3DPortrait : ManagedBehaviour
    {
        private const float FireKeyframeTime = 7f / 60f;        // 0
        private const float ProjectileFlightTime = 0.15f;       // 1
        public Animator anim;                                   // 2
        public Transform projectileSpawnPoint;                  // 3
        public GameObject projectilePrefab;                     // 4
        public GemType gemType;                                 // 5
        public Transform impactPoint;                           // 6
        public float spawnDuration = 0.3f;                      // 7
        public float shrinkDuration = 0.2f;                     // 8
        public Action projectileImpactCallback;                 // 9
        public WizardBattlePortraitSlot projectileTargetSlot;   // 10
        public Vector3 projectileDestination;                   // 11
        private Vector3 restScale = Vector3.one;                // 12
        private bool keyframePending;                           // 13

        // 14, 15 (getter)
        public Vector3 ProjectileImpactPoint =>
            impactPoint != null ? impactPoint.position : transform.position + Vector3.up * 0.5f;

        // 16
        private void Awake()
        {
            if (anim == null)
                anim = GetComponentInChildren<Animator>(true);
            restScale = transform.localScale;
        }

        // 17
        public void PlaySpawnAnimation(bool immediateSpawn = false)
        {
            gameObject.SetActive(true);
            if (anim != null)
                anim.gameObject.SetActive(true);
            if (immediateSpawn)
            {
                transform.localScale = restScale;
                return;
            }
            transform.localScale = Vector3.zero;
            Tween.LocalScale(transform, restScale, spawnDuration, 0f, Tween.EaseOut, Tween.LoopType.None, null, null, true);
        }

        // 18
        public void PlayHitAnimation()
        {
            if (anim != null)
                anim.SetTrigger("hit");
        }

        // 19
        public void PlayDeathAnimation(float shrinkDelay = 0.5f)
        {
            if (anim != null)
                anim.SetTrigger("death");
            Tween.LocalScale(transform, Vector3.zero, shrinkDuration, shrinkDelay, Tween.EaseIn, Tween.LoopType.None, null, null, true);
            Destroy(gameObject, shrinkDelay + shrinkDuration);
        }

        // 20
        public void CleanUpAndDestroy()
        {
            projectileImpactCallback = null;
            Destroy(gameObject);
        }

        // 21
        public void PlayAttackAnimation(Action impactCallback, bool attackPlayer, CardSlot target)
        {
            WizardPortraitSlotManager slots = WizardPortraitSlotManager.Instance;
            WizardBattlePortraitSlot slot = slots != null && target != null ? slots.GetPortraitSlotForCardSlot(target) : null;
            projectileImpactCallback = impactCallback;
            projectileTargetSlot = slot;
            if (!attackPlayer && slot != null && slot.WizardPortrait != null)
                projectileDestination = slot.WizardPortrait.ProjectileImpactPoint;
            else if (slot != null)
                projectileDestination = slot.transform.position + Vector3.up * 5f;
            else
                projectileDestination = projectileSpawnPoint.position;
            if (anim != null)
                anim.SetTrigger("attack");
        }

        // 22: the projectile flies to the destination; its lambda (closure <>c__DisplayClass22_0,
        // capturing locals only) plays the target slot's impact and then the callback.
        public void OnFireProjectileKeyframe()
        {
            Vector3 destination = projectileDestination;
            WizardBattlePortraitSlot slot = projectileTargetSlot;
            Action impact = projectileImpactCallback;
            GemType gem = gemType;
            projectileImpactCallback = null;

            GameObject projectile = Instantiate(projectilePrefab, projectileSpawnPoint.position, Quaternion.identity);
            projectile.GetComponent<Renderer>().material.color = gem == GemType.Orange ? GameColors.Instance.gold
                : gem == GemType.Blue ? GameColors.Instance.brightBlue : GameColors.Instance.limeGreen;
            AudioController.Instance.PlaySound3D("wizard_cast", MixerGroup.TableObjectsSFX, projectileSpawnPoint.position);
            Tween.Position(projectile.transform, destination, ProjectileFlightTime, 0f, Tween.EaseLinear, Tween.LoopType.None, null, () =>
            {
                slot.PlayProjectileImpact(destination, gem);
                impact?.Invoke();
                Destroy(projectile);
            }, true);
        }

        // The engine stand-in sends no animation events: an attack that is waiting for the attack
        // clip's fire keyframe (its impact callback set, by PlayAttackAnimation or a patch that
        // stands in for it) fires after the keyframe's time.
        public override void ManagedUpdate()
        {
            if (projectileImpactCallback != null && !keyframePending)
                StartCoroutine(FireAtKeyframe());
        }

        private IEnumerator FireAtKeyframe()
        {
            keyframePending = true;
            yield return new WaitForSeconds(FireKeyframeTime);
            keyframePending = false;
            if (projectileImpactCallback != null)
                OnFireProjectileKeyframe();
        }
    }
}
