// Stand-in for the game (Assembly-CSharp): the card models' animation controllers (paper, disk and
// wizard; the gravestone one has its own file), with plain behaviour for the plug-in's patches.
// Methods the plug-in patches on CardAnimationController are overridden only by the models the
// patches leave alone, so the patched base still runs for the others.
using System;
using System.Collections;
using System.Linq;
using Pixelplacement;
using UnityEngine;

namespace DiskCardGame
{
    // A weapon model a disk card can hold.
    public class DiskCardWeapon : MonoBehaviour { }

    public abstract partial class CardAnimationController
    {
        public Renderer cardRenderer;
        public Animator anim;
        public GameObject sacrificeMarker;
        public GameObject sacrificeHoveringMarker;
        private Action impactCallback;

        // The card's animator; a copied reference to a destroyed one falls back to the card's own.
        public Animator Anim => anim != null ? anim : anim = GetComponent<Animator>();

        public Card Card => GetComponent<Card>();

        public PlayableCard PlayableCard => GetComponent<PlayableCard>();

        public bool FaceDown { get; set; }

        public bool DoingAttackAnimation { get; set; }

        // The stats layer of this controller's model family, inactive ones included.
        public RenderStatsLayer StatsLayer => FindStatsLayer();

        protected virtual RenderStatsLayer FindStatsLayer() => GetComponentInChildren<RenderStatsLayer>(true);

        protected void SetTrigger(string trigger)
        {
            if (Anim != null && Anim.isActiveAndEnabled)
            {
                Anim.SetTrigger(trigger);
            }
        }

        public void SetFaceDown(bool faceDown, bool immediate = false)
        {
            FaceDown = faceDown;
            PlayFaceDownAnimation(faceDown, immediate);
        }

        // Shows the face-down side without changing the state the card keeps.
        public void FakeFlipFacedown(bool immediate = false)
        {
            PlayFaceDownAnimation(true, immediate);
        }

        public virtual void PlayFaceDownAnimation(bool faceDown, bool immediate = false)
        {
            if (Anim != null && Anim.isActiveAndEnabled)
            {
                Anim.SetBool("facedown", faceDown);
            }
        }

        public virtual void SetCardRendererFlipped(bool flipped)
        {
            cardRenderer.transform.localRotation = flipped ? Quaternion.Euler(0f, 0f, 180f) : Quaternion.identity;
        }

        public void PlayAttackAnimation(bool attackPlayer, CardSlot targetSlot, Action impactCallback)
        {
            this.impactCallback = impactCallback;
            DoingAttackAnimation = true;
            StartAttack(attackPlayer, targetSlot);
        }

        // The impact lands on the animation's keyframe; the stand-in's clips have none, so it
        // lands after the swing.
        protected virtual void StartAttack(bool attackPlayer, CardSlot targetSlot)
        {
            SetTrigger(attackPlayer ? "attack_player" : "attack_creature");
            CustomCoroutine.WaitThenExecute(0.15f, OnAttackImpact);
        }

        public void OnAttackImpact()
        {
            Action callback = impactCallback;
            impactCallback = null;
            DoingAttackAnimation = false;
            callback?.Invoke();
        }

        public void ExitBoard(float tweenLength, Vector3 destinationOffset)
        {
            Tween.Position(transform, transform.position + destinationOffset, tweenLength, 0f, Tween.EaseIn);
        }

        public void SetMarkedForSacrifice(bool marked)
        {
            if (sacrificeMarker != null)
            {
                sacrificeMarker.SetActive(marked);
            }
        }

        public void SetSacrificeHoverMarkerShown(bool shown)
        {
            if (sacrificeHoveringMarker != null)
            {
                sacrificeHoveringMarker.SetActive(shown);
            }
        }

        public virtual void SetHovering(bool hovering)
        {
            if (Anim != null && Anim.isActiveAndEnabled)
            {
                Anim.SetBool("hovering", hovering);
            }
        }

        // Model parts only some models have: the others show nothing.
        public virtual void SetShielded(bool shielded) { }

        public virtual void SetOverclocked(bool overclocked) { }

        public virtual void SetExplosive(bool explosive) { }

        public virtual void ShowLatchAbility() { }

        public virtual IEnumerator ClearLatchAbility()
        {
            yield break;
        }

        public virtual void LightNegationEffect() { }

        public virtual void PlayRiffleSound() { }

        public virtual void PlayQuickRiffleSound() { }

        public virtual void PlaySacrificeSound() { }

        public virtual void PlayLandOnBoardEffects() { }

        public virtual void PlaySacrificeParticles() { }

        public virtual void PlayTransformAnimation() => SetTrigger("transform");

        public virtual void PlayJumpAnimation() => SetTrigger("jump");

        public virtual void PlayAttackInAirAnimation() => SetTrigger("attack_in_air");

        public virtual IEnumerator FlipInAir()
        {
            SetTrigger("flip_in_air");
            yield return new WaitForSeconds(0.25f);
        }

        public virtual void PlayHitAnimation() => SetTrigger("take_hit");

        public virtual void PlayDeathAnimation(bool playSound = true) => SetTrigger("death");

        // Only the disk model has a permanent death of its own; the others keep their death for it.
        public virtual void PlayPermaDeathAnimation(bool playSound = true) { }
    }

    public partial class CardAnimationController3D
    {
        public float intendedRendererYPos;

        // Reads the renderer's resting height; a controller without a renderer fails here.
        public void Awake()
        {
            intendedRendererYPos = cardRenderer.transform.localPosition.y;
        }

        public void SetRendererYPos(float yPos)
        {
            intendedRendererYPos = yPos;
            Vector3 position = cardRenderer.transform.localPosition;
            cardRenderer.transform.localPosition = new Vector3(position.x, yPos, position.z);
        }

        public void NegationEffect(bool strong)
        {
            SetTrigger(strong ? "negation_strong" : "negation");
        }
    }

    public partial class PaperCardAnimationController
    {
        public GameObject damageMarks;
        public ParticleSystem damageParticles;
        public ParticleSystem deathParticles;
        public ParticleSystem dustParticles;
        public ParticleSystem bloodCostParticles;
        public ParticleSystem sacrificeParticles;
        public GameObject fishHookMarker;
        public bool deathAnimationStarted;

        // A wizard card shares the paper layer's object with its canvas layer; paper is the plain one.
        protected override RenderStatsLayer FindStatsLayer() =>
            GetComponentsInChildren<PaperRenderStatsLayer>(true).FirstOrDefault(layer => !(layer is CanvasRenderStatsLayer));

        // Declared again here so a call made through a paper cast binds to this model's member.
        public new RenderStatsLayer StatsLayer => FindStatsLayer();

        public override void PlayRiffleSound()
        {
            AudioController.Instance.PlaySound3D("card", MixerGroup.CardPaperSFX, transform.position);
        }

        public override void PlayQuickRiffleSound()
        {
            AudioController.Instance.PlaySound3D("cardquick", MixerGroup.CardPaperSFX, transform.position);
        }

        public override void PlaySacrificeSound()
        {
            AudioController.Instance.PlaySound3D("sacrifice_default", MixerGroup.CardReference, transform.position);
        }

        public override void PlayLandOnBoardEffects() => Play(dustParticles);

        public override void PlaySacrificeParticles() => Play(sacrificeParticles);

        public void PlayBloodCostParticles() => Play(bloodCostParticles);

        public void SetMarkedForFishHook(bool marked)
        {
            fishHookMarker.SetActive(marked);
        }

        // The card glitches out of play with its model.
        public void PlayGlitchOutAnimation()
        {
            AudioController.Instance.PlaySound3D("card_glitch", MixerGroup.CardReference, PlayableCard.Slot.transform.position);
            GlitchOutAssetEffect.GlitchModel(cardRenderer.transform);
        }

        // The paper crumples: its stats layer bends with the card.
        public override void PlayDeathAnimation(bool playSound = true)
        {
            deathAnimationStarted = true;
            PaperRenderStatsLayer layer = GetComponentInChildren<RenderStatsLayer>() as PaperRenderStatsLayer;
            if (layer != null)
            {
                layer.SetBendable(true);
            }
            SetTrigger("death");
            Play(deathParticles);
            if (playSound)
            {
                AudioController.Instance.PlaySound3D("card_death", MixerGroup.CardPaperSFX, transform.position);
            }
        }

        private static void Play(ParticleSystem particles)
        {
            if (particles != null)
            {
                particles.Play();
            }
        }
    }

    public partial class GiantCardAnimationController { }

    public partial class DiskCardAnimationController
    {
        public Transform weaponParent;
        public Transform holoPortraitParent;
        public GameObject shieldParent;
        public GameObject overclockedParent;
        public GameObject fuseParent;
        public GameObject latchParent;
        public DiskCardWeapon weapon;
        public GameObject holoPortrait;
        public Material hologramMaterial;
        public Vector3 weaponAimTarget;

        public Transform WeaponParent => weaponParent;

        protected override RenderStatsLayer FindStatsLayer() => GetComponentInChildren<DiskRenderStatsLayer>(true);

        // Declared again here so a call made through a disk cast binds to this model's member.
        public new RenderStatsLayer StatsLayer => FindStatsLayer();

        // The disk's right axis points down when it lies flipped.
        public override void SetCardRendererFlipped(bool flipped)
        {
            cardRenderer.transform.localRotation = Quaternion.Euler(0f, -180f, flipped ? -90f : 90f);
        }

        public override void SetShielded(bool shielded) => SetShown(shieldParent, shielded);

        public override void SetOverclocked(bool overclocked) => SetShown(overclockedParent, overclocked);

        public override void SetExplosive(bool explosive) => SetShown(fuseParent, explosive);

        public override void ShowLatchAbility() => SetShown(latchParent, true);

        public override IEnumerator ClearLatchAbility()
        {
            yield return new WaitForSeconds(0.1f);
            SetShown(latchParent, false);
        }

        public void SetWeaponMesh(DiskCardWeapon weapon)
        {
            this.weapon = weapon;
            weaponParent.gameObject.SetActive(weapon != null);
        }

        public void ShowWeaponAnim() => weaponParent.gameObject.SetActive(true);

        public void HideWeaponAnim() => weaponParent.gameObject.SetActive(false);

        public void AimWeaponAnim(Vector3 target)
        {
            weaponAimTarget = target;
            weaponParent.rotation = Quaternion.LookRotation(target - weaponParent.position);
        }

        public void SpawnHoloPortrait(GameObject prefab)
        {
            if (holoPortrait != null)
            {
                Destroy(holoPortrait);
            }
            holoPortrait = Instantiate(prefab, holoPortraitParent);
        }

        public void SetHologramShown(bool shown, Material hologramMaterial = null)
        {
            if (hologramMaterial != null)
            {
                this.hologramMaterial = hologramMaterial;
            }
            holoPortraitParent.gameObject.SetActive(shown);
        }

        public void Expand(bool immediate = false) { }

        public void Contract() { }

        // The table shakes under the hit; a scene without table effects has no manager.
        public override void PlayHitAnimation()
        {
            Singleton<TableVisualEffectsManager>.Instance.ThumpTable(0.1f);
        }

        public override void PlayDeathAnimation(bool playSound = true)
        {
            Contract();
            if (playSound)
            {
                AudioController.Instance.PlaySound3D("disk_card_death", MixerGroup.CardReference, transform.position);
            }
        }

        public override void PlayPermaDeathAnimation(bool playSound = true)
        {
            if (Anim != null)
            {
                Anim.enabled = true;
                Anim.SetTrigger("permadie");
            }
            PlayDeathAnimation(playSound);
        }

        private static void SetShown(GameObject part, bool shown)
        {
            if (part != null)
            {
                part.SetActive(shown);
            }
        }
    }

    public partial class WizardCardAnimationController
    {
        public WizardBattle3DPortrait WizardPortrait { get; set; }

        protected override RenderStatsLayer FindStatsLayer() => GetComponentInChildren<CanvasRenderStatsLayer>(true);

        // Declared again here so a call made through a wizard cast binds to this model's member.
        public new RenderStatsLayer StatsLayer => FindStatsLayer();

        // A wizard with a portrait attacks through it; the portrait's projectile brings the impact.
        protected override void StartAttack(bool attackPlayer, CardSlot targetSlot)
        {
            if (WizardPortrait != null)
            {
                WizardPortrait.PlayAttackAnimation(OnAttackImpact, attackPlayer, targetSlot);
            }
            else
            {
                base.StartAttack(attackPlayer, targetSlot);
            }
        }

        public override void PlayHitAnimation()
        {
            WizardPortrait.PlayHitAnimation();
            base.PlayHitAnimation();
        }

        public override void PlayDeathAnimation(bool playSound = true)
        {
            base.PlayDeathAnimation(playSound);
            if (playSound)
            {
                AudioController.Instance.PlaySound3D("wizard_card_death", MixerGroup.CardReference, transform.position);
            }
        }
    }
}
