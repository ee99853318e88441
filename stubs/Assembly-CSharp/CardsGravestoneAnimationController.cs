// Stand-in for the game (Assembly-CSharp): the gravestone card model's animation controller, with
// plain behaviour for the plug-in's patches.
using Pixelplacement;
using UnityEngine;

namespace DiskCardGame
{
    // Member order matters: the plug-in names the death animation's lambda
    // <PlayDeathAnimation>b__10_0, so PlayDeathAnimation is member 10 of this class (fields and
    // methods counted in declaration order) and its lambda captures only this.
    public class GravestoneCardAnimationController : CardAnimationController3D
    {
        public Animator armAnim;                                // 0
        public GameObject damageMarks;                          // 1
        public GameObject negationLight;                        // 2
        public ParticleSystem deathParticles;                   // 3
        public float deathFallAngle = 90f;                      // 4
        private const float DeathFallDelay = 0.25f;             // 5

        // The arm and damage marks turn with the stone; the stone itself stays upright.
        public override void SetCardRendererFlipped(bool flipped)   // 6
        {
            armAnim.transform.localRotation = flipped ? Quaternion.Euler(0f, 0f, 180f) : Quaternion.identity;
            damageMarks.transform.localRotation = flipped ? Quaternion.Euler(0f, 0f, 180f) : Quaternion.identity;
        }

        public override void LightNegationEffect()              // 7
        {
            if (negationLight != null)
            {
                negationLight.SetActive(true);
            }
        }

        protected override RenderStatsLayer FindStatsLayer() =>   // 8
            GetComponentInChildren<GravestoneRenderStatsLayer>(true);

        public void PlayGlitchOutAnimation()                    // 9
        {
            GlitchOutAssetEffect.GlitchModel(cardRenderer.transform);
        }

        // The stone sinks, then falls to a random side in a shower of dust.
        public override void PlayDeathAnimation(bool playSound = true)   // 10
        {
            if (playSound)
            {
                AudioController.Instance.PlaySound3D("gravestone_death", MixerGroup.CardReference, PlayableCard.transform.position);
            }
            SetTrigger(Random.value < 0.5f ? "death_left" : "death_right");
            CustomCoroutine.WaitThenExecute(DeathFallDelay, () =>
            {
                float angle = Random.value < 0.5f ? -deathFallAngle : deathFallAngle;
                Tween.LocalRotation(cardRenderer.transform, cardRenderer.transform.localEulerAngles + new Vector3(angle, 0f, 0f), 0.2f, 0f, Tween.EaseIn);
                if (deathParticles != null)
                {
                    deathParticles.transform.position = PlayableCard.transform.position;
                    deathParticles.Play();
                }
            });
        }
    }
}
