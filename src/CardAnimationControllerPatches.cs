/*
 * Harmony patches that make paper, disk, gravestone and wizard card visuals work together on one
 * card. Most postfixes look up a CardAnimationControllerManager on the same GameObject and forward
 * the call to a sibling controller of another style, which AddAnim creates when absent and GetAnim
 * only finds; many of these forwards are gated by Plugin.Config flags. Face-down and flipped
 * states are written to the manager, because the controllers only push them to the renderer.
 * Wizard cards whose portrait WizardBattlePortraitPatches.CanAnimate rejects, or that have no
 * portrait, get their attacks, hits and movement from helper objects or paper siblings instead.
 * Transpilers make disk hit effects skip null TableVisualEffectsManager receivers, make gravestone
 * death read Card with a fixed random value, and make paper death pick a non-canvas stats layer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace DiskCardGame.Patches;

/// <summary>
/// The class-level attribute makes CardAnimationController the target type for every patch below
/// that names only a method.
/// </summary>
[HarmonyPatch(typeof(CardAnimationController))]
static class CardAnimationControllerPatches
{
	/// <summary>
	/// For a wizard card whose portrait cannot animate, this borrows a WizardBattle3DPortrait on a
	/// temporary object to fire the projectile from the card. If there is no target slot or the
	/// prefab fails to load, OnAttackImpact is called directly so the attack still resolves.
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPatch(nameof(CardAnimationController.PlayAttackAnimation), [typeof(bool), typeof(CardSlot), typeof(Action)])]
	static void PlayAttackAnimation(CardAnimationController __instance, bool attackPlayer, CardSlot targetSlot)
	{
		if (__instance is WizardCardAnimationController wizard && !WizardBattlePortraitPatches.CanAnimate(wizard.WizardPortrait))
		{
			// Resources.Load returns null when nothing exists at this path, which sends control to
			// the direct-impact fallback below.
			GameObject prefab = Resources.Load<GameObject>("Prefabs/FinaleMagnificus/Wizard3DProjectile");
			if (targetSlot == null || prefab == null)
			{
				wizard.OnAttackImpact();
				return;
			}

			// The object is made inactive before the component is added, so Unity does not run
			// that component's Awake or Update. Only the explicit calls below drive it.
			GameObject sourceObject = new("WizardProjectileSource");
			sourceObject.SetActive(false);
			sourceObject.transform.SetParent(wizard.transform);
			// The projectile starts at the centre of the card renderer's bounds, in world space.
			sourceObject.transform.position = wizard.cardRenderer.bounds.center;
			WizardBattle3DPortrait source = sourceObject.AddComponent<WizardBattle3DPortrait>();
			// The projectile colour comes from the first gem in the card's gem cost. Cards with no
			// gem list, or an empty one, fall back to a fixed enum value.
			source.gemType = wizard.Card.Info.gemsCost is List<GemType> gems && gems.Count > 0
				? gems[0]
				: (GemType)3;
			source.projectilePrefab = prefab;
			// Using the helper as its own spawn point makes the projectile leave from the card
			// centre set above.
			source.projectileSpawnPoint = sourceObject.transform;
			source.PlayAttackAnimation(wizard.OnAttackImpact, attackPlayer, targetSlot);
			// Calling the keyframe handler directly fires the projectile right away, instead of
			// waiting for an animation event. OnAttackImpact was handed over on the previous line
			// as the impact callback.
			source.OnFireProjectileKeyframe();
			// The one-second delay keeps the helper alive while the projectile it launched is in
			// flight.
			UnityEngine.Object.Destroy(sourceObject, 1f);
		}
	}

	/// <summary>
	/// Postfix that records the requested face-down state on the manager. The immediate flag has no
	/// effect here.
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPatch(nameof(CardAnimationController.SetFaceDown))]
	static void SetFaceDown(CardAnimationController __instance, bool faceDown, bool immediate = false)
	{
		// Sync card states... The card animation controller only syncs state to the renderer, so it doesn't hold state by itself. We do need the state to persist.
		if (__instance is not CardAnimationController3D controller)
			return;
		// Controllers without a manager are left untouched, so only managed cards keep this state.
		CardAnimationControllerManager manager = controller.GetComponent<CardAnimationControllerManager>();
		if (manager == null)
			return;
		manager.faceDown = faceDown;
	}

	/// <summary>
	/// Before a non-disk 3D card leaves the board, this starts ClearLatchAbility. The pass-through
	/// patch further down extends that coroutine to clear the latch on a disk sibling too, when
	/// that config option is on.
	/// </summary>
	[HarmonyPrefix]
	[HarmonyPatch(nameof(CardAnimationController.ExitBoard))]
	static void ExitBoard(CardAnimationController __instance, float tweenLength, Vector3 destinationOffset)
	{
		if (__instance is not CardAnimationController3D controller || controller is DiskCardAnimationController)
			return;
		__instance.StartCoroutine(__instance.ClearLatchAbility());
	}

	/// <summary>
	/// Returning false skips the gravestone's own flip when armAnim or damageMarks is missing.
	/// Harmony still runs the postfixes, so the flipped state is recorded anyway.
	/// </summary>
	[HarmonyPrefix]
	[HarmonyPatch(typeof(GravestoneCardAnimationController), nameof(GravestoneCardAnimationController.SetCardRendererFlipped))]
	static bool GravestoneSetCardRendererFlipped(GravestoneCardAnimationController __instance)
	{
		return __instance.armAnim != null && __instance.damageMarks != null;
	}

	/// <summary>
	/// Disabled controllers are ignored here, so their flip requests never reach the manager's
	/// flipped field.
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPatch(nameof(CardAnimationController.SetCardRendererFlipped))]
	static void SetCardRendererFlipped(CardAnimationController __instance, bool flipped)
	{
		// Sync card states... The card animation controller only syncs state to the renderer, so it doesn't hold state by itself. We do need the state to persist.
		if (__instance is not CardAnimationController3D controller || !controller.enabled)
			return;
		CardAnimationControllerManager manager = controller.GetComponent<CardAnimationControllerManager>();
		if (manager == null)
			return;
		manager.flipped = flipped;
	}

	// Harmony patches one target per patch method, so each override gets its own postfix.
	[HarmonyPostfix]
	[HarmonyPatch(typeof(DiskCardAnimationController), nameof(DiskCardAnimationController.SetCardRendererFlipped))]
	static void SetDiskCardRendererFlipped(CardAnimationController __instance, bool flipped) => SetCardRendererFlipped(__instance, flipped);

	/// <summary>
	/// This also runs when the prefix above has skipped the gravestone's body, so the manager still
	/// learns the new flipped value.
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPatch(typeof(GravestoneCardAnimationController), nameof(GravestoneCardAnimationController.SetCardRendererFlipped))]
	static void SetGravestoneCardRendererFlipped(CardAnimationController __instance, bool flipped) => SetCardRendererFlipped(__instance, flipped);

	/// <summary>
	/// FakeFlipFacedown always stores true on the manager, whatever the card was showing before.
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPatch(nameof(CardAnimationController.FakeFlipFacedown))]
	static void FakeFlipFacedown(CardAnimationController __instance, bool immediate = false)
	{
		// Sync card states... The card animation controller only syncs state to the renderer, so it doesn't hold state by itself. We do need the state to persist.
		if (__instance is not CardAnimationController3D controller)
			return;
		CardAnimationControllerManager manager = controller.GetComponent<CardAnimationControllerManager>();
		if (manager == null)
			return;
		manager.faceDown = true;
	}

	/// <summary>
	/// As a prefix, this runs before the base method reads sacrificeMarker. When the marker is
	/// missing, it adds a paper sibling and copies that sibling's marker into this controller
	/// through the callback.
	/// </summary>
	[HarmonyPrefix]
	[HarmonyPatch(nameof(CardAnimationController.SetMarkedForSacrifice))]
	static void SetMarkedForSacrifice(CardAnimationController __instance, bool marked)
	{
		// The base game doesn't set the sacrifice marker if there's no renderer.
		if (__instance is CardAnimationController3D && __instance.sacrificeMarker == null)
			__instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<PaperCardAnimationController>(true, x => __instance.sacrificeMarker = x.sacrificeMarker);
	}

	/// <summary>
	/// Same approach as SetMarkedForSacrifice: the hover marker is borrowed from a paper sibling
	/// before the original method needs it.
	/// </summary>
	[HarmonyPrefix]
	[HarmonyPatch(nameof(CardAnimationController.SetSacrificeHoverMarkerShown))]
	static void SetSacrificeHoverMarkerShown(CardAnimationController __instance, bool shown)
	{
		// The base game doesn't set the sacrifice hover marker if there's no renderer.
		if (__instance is CardAnimationController3D && __instance.sacrificeHoveringMarker == null)
			__instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<PaperCardAnimationController>(true, x => __instance.sacrificeHoveringMarker = x.sacrificeHoveringMarker);
	}

	/// <summary>
	/// Wizard controllers get a randomized 3D riffle sound at the card's position, on top of
	/// whatever the original method did.
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPatch(nameof(CardAnimationController.PlayRiffleSound))]
	static void PlayRiffleSound(CardAnimationController __instance)
	{
		if (__instance is not WizardCardAnimationController)
			return;
		AudioController.Instance.PlaySound3D("card", MixerGroup.TableObjectsSFX, __instance.transform.position, randomization: new(true));
	}

	[HarmonyPostfix]
	[HarmonyPatch(nameof(CardAnimationController.PlayQuickRiffleSound))]
	static void PlayQuickRiffleSound(CardAnimationController __instance)
	{
		if (__instance is not WizardCardAnimationController)
			return;
		AudioController.Instance.PlaySound3D("cardquick", MixerGroup.TableObjectsSFX, __instance.transform.position, randomization: new(true));
	}

	/// <summary>
	/// Every controller except the paper one gets the default sacrifice sound, with a small pitch
	/// variation.
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPatch(nameof(CardAnimationController.PlaySacrificeSound))]
	static void PlaySacrificeSound(CardAnimationController __instance)
	{
		if (__instance is PaperCardAnimationController)
			return;
		AudioController.Instance.PlaySound3D("sacrifice_default", MixerGroup.CardReference, __instance.transform.position, pitch: new(AudioParams.Pitch.Variation.Small));
	}

	/// <summary>
	/// Only wizard cards with no portrait at all forward their hover state. They forward it to a
	/// paper sibling, created if needed.
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPatch(nameof(CardAnimationController.SetHovering))]
	static void SetHovering(CardAnimationController __instance, bool hovering)
	{
		if (__instance is not WizardCardAnimationController wizard || wizard.WizardPortrait != null)
			return;
		// Only need to set the main controller's hover...
		__instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<PaperCardAnimationController>(true)?.SetHovering(hovering);
	}

	/// <summary>
	/// Both the config flag and the controller type gate this. Only non-disk 3D controllers forward
	/// the state, and they forward it to a disk sibling.
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPatch(nameof(CardAnimationController.SetShielded))]
	static void SetShielded(CardAnimationController __instance, bool shielded)
	{
		if (!Plugin.Config.UsingDiskShielded)
			return;
		if (__instance is not CardAnimationController3D controller || controller is DiskCardAnimationController)
			return;
		__instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<DiskCardAnimationController>(true)?.SetShielded(shielded);
	}

	[HarmonyPostfix]
	[HarmonyPatch(nameof(CardAnimationController.SetOverclocked))]
	static void SetOverclocked(CardAnimationController __instance, bool overclocked)
	{
		if (!Plugin.Config.UsingDiskOverclocked)
			return;
		// Same forwarding rule as SetShielded, gated by its own config flag.
		if (__instance is not CardAnimationController3D controller || controller is DiskCardAnimationController)
			return;
		__instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<DiskCardAnimationController>(true)?.SetOverclocked(overclocked);
	}

	[HarmonyPostfix]
	[HarmonyPatch(nameof(CardAnimationController.SetExplosive))]
	static void SetExplosive(CardAnimationController __instance, bool explosive)
	{
		if (!Plugin.Config.UsingDiskExplosive)
			return;
		if (__instance is not CardAnimationController3D controller || controller is DiskCardAnimationController)
			return;
		DiskCardAnimationController disk = __instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<DiskCardAnimationController>(true);
		// With no manager, no disk sibling, or no fuse object, nothing is forwarded.
		if (disk == null || disk.fuseParent == null)
			return;
		// Means the fuse was disabled when the base game spawned it...
		if (explosive)
		{
			// The true argument includes inactive children. Every fuse renderer is switched back
			// on before the disk sibling shows the explosive state.
			foreach (Renderer renderer in disk.fuseParent.GetComponentsInChildren<Renderer>(true))
				renderer.forceRenderingOff = false;
		}
		disk.SetExplosive(explosive);
	}

	[HarmonyPostfix]
	[HarmonyPatch(nameof(CardAnimationController.ShowLatchAbility))]
	static void ShowLatchAbility(CardAnimationController __instance)
	{
		if (!Plugin.Config.UsingDiskLatchAbility)
			return;
		if (__instance is not CardAnimationController3D controller || controller is DiskCardAnimationController)
			return;
		// The disk sibling is created if needed, so the latch visual can appear on non-disk cards.
		__instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<DiskCardAnimationController>(true)?.ShowLatchAbility();
	}

	/// <summary>
	/// Pass-through postfix: Harmony hands the original coroutine in as the first argument, and the
	/// enumerator returned here replaces it. Yielding it first makes Unity run it to the end before
	/// the disk sibling is touched.
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPatch(nameof(CardAnimationController.ClearLatchAbility))]
	static IEnumerator ClearLatchAbility(IEnumerator original, CardAnimationController __instance)
	{
		yield return original;
		if (!Plugin.Config.UsingDiskLatchAbility)
			yield break;
		if (__instance is not CardAnimationController3D controller || controller is DiskCardAnimationController)
			yield break;
		CardAnimationControllerManager manager = __instance.GetComponent<CardAnimationControllerManager>();
		// GetAnim does not create a sibling. Without one, the expression is null and the yield
		// only waits a frame.
		yield return manager?.GetAnim<DiskCardAnimationController>(true)?.ClearLatchAbility();
	}

	[HarmonyPostfix]
	[HarmonyPatch(nameof(CardAnimationController.PlayLandOnBoardEffects))]
	static void PlayLandOnBoardEffects(CardAnimationController __instance)
	{
		if (!Plugin.Config.UsingPaperDustParticles)
			return;
		// Paper controllers are excluded, so only other 3D styles borrow the paper dust effect.
		if (__instance is not CardAnimationController3D controller || controller is PaperCardAnimationController)
			return;
		__instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<PaperCardAnimationController>(true)?.PlayLandOnBoardEffects();
	}

	[HarmonyPostfix]
	[HarmonyPatch(nameof(CardAnimationController.PlaySacrificeParticles))]
	static void PlaySacrificeParticles(CardAnimationController __instance)
	{
		if (!Plugin.Config.UsingPaperSacrificeParticles)
			return;
		if (__instance is not CardAnimationController3D controller || controller is PaperCardAnimationController)
			return;
		// Same forwarding pattern as the dust effect, driven by its own config flag.
		__instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<PaperCardAnimationController>(true)?.PlaySacrificeParticles();
	}

	[HarmonyPostfix]
	[HarmonyPatch(nameof(CardAnimationController.PlayTransformAnimation))]
	static void PlayTransformAnimation(CardAnimationController __instance)
	{
		// Gravestone controllers return early, so they get no extra transform effect.
		if (__instance is GravestoneCardAnimationController)
		{
			return;
		}
		// Only wizard cards with no portrait forward the transform animation to a paper sibling.
		if (__instance is WizardCardAnimationController wizard && wizard.WizardPortrait == null)
			__instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<PaperCardAnimationController>(true)?.PlayTransformAnimation();
	}

	[HarmonyPostfix]
	[HarmonyPatch(nameof(CardAnimationController.PlayJumpAnimation))]
	static void PlayJumpAnimation(CardAnimationController __instance)
	{
		if (__instance is not WizardCardAnimationController wizard || wizard.WizardPortrait != null)
			return;
		// Same portrait-less wizard forwarding as SetHovering, here for the jump animation.
		__instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<PaperCardAnimationController>(true)?.PlayJumpAnimation();
	}

	[HarmonyPostfix]
	[HarmonyPatch(nameof(CardAnimationController.PlayAttackInAirAnimation))]
	static void PlayAttackInAirAnimation(CardAnimationController __instance)
	{
		if (__instance is not WizardCardAnimationController wizard || wizard.WizardPortrait != null)
			return;
		__instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<PaperCardAnimationController>(true)?.PlayAttackInAirAnimation();
	}

	/// <summary>
	/// Pass-through coroutine: the original flip runs first. A gravestone then waits 0.95 s and
	/// lights its negation effect, and a wizard with no portrait also plays the paper sibling's
	/// flip.
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPatch(nameof(CardAnimationController.FlipInAir))]
	static IEnumerator FlipInAir(IEnumerator original, CardAnimationController __instance)
	{
		yield return original;
		if (__instance is GravestoneCardAnimationController)
		{
			yield return new WaitForSeconds(0.95f);
			__instance.LightNegationEffect();
		}
		else if (__instance is WizardCardAnimationController wizard && wizard.WizardPortrait == null)
		{
			CardAnimationControllerManager manager = __instance.GetComponent<CardAnimationControllerManager>();
			yield return manager?.AddAnim<PaperCardAnimationController>(true)?.FlipInAir();
		}
	}

	/// <summary>
	/// Targets the disk override; the gravestone and wizard death postfixes below reuse it. Only an
	/// existing paper sibling is changed, through GetAnim: its fish-hook marker is hidden, the
	/// first non-canvas stats layer is made rigid, and the sibling is flagged as dying.
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPatch(typeof(DiskCardAnimationController), nameof(DiskCardAnimationController.PlayDeathAnimation))]
	static void PlayDeathAnimation(CardAnimationController __instance, bool playSound = true)
	{
		PaperCardAnimationController paper = __instance.GetComponent<CardAnimationControllerManager>()?.GetAnim<PaperCardAnimationController>(true);
		if (paper != null)
		{
			if (paper.fishHookMarker != null)
				paper.fishHookMarker.gameObject.SetActive(false);
			// Make sure this doesn't bend...
			PaperRenderStatsLayer[] layers = __instance.GetComponentsInChildren<PaperRenderStatsLayer>(true);
			// Array.Find returns the first match in hierarchy order, or null when every layer is a
			// canvas layer.
			PaperRenderStatsLayer layer = Array.Find(layers, x => x is not CanvasRenderStatsLayer);
			if (layer != null)
				layer.SetBendable(false);
			paper.deathAnimationStarted = true;
		}
	}

	[HarmonyPostfix]
	[HarmonyPatch(typeof(GravestoneCardAnimationController), nameof(GravestoneCardAnimationController.PlayDeathAnimation))]
	static void PlayGravestoneDeathAnimation(CardAnimationController __instance, bool playSound = true) => PlayDeathAnimation(__instance, playSound);

	[HarmonyPostfix]
	[HarmonyPatch(typeof(WizardCardAnimationController), nameof(WizardCardAnimationController.PlayDeathAnimation))]
	static void PlayWizardDeathAnimation(CardAnimationController __instance, bool playSound = true) => PlayDeathAnimation(__instance, playSound);

	[HarmonyPostfix]
	[HarmonyPatch(nameof(CardAnimationController.PlayPermaDeathAnimation))]
	static void PlayPermaDeathAnimation(CardAnimationController __instance, bool playSound = true)
	{
		// Paper, gravestone and portrait-less wizard cards play the disk permadeath motion before
		// dying. Everything else, or a missing clip, falls through to the plain death below.
		if (__instance is PaperCardAnimationController or GravestoneCardAnimationController || __instance is WizardCardAnimationController wizard && wizard.WizardPortrait == null)
		{
			AnimationClip clip = Resources.Load<AnimationClip>("Animation/Cards/DiskCards/diskcard_permadie");
			// StartCoroutine needs an active, enabled behaviour. Otherwise the code uses the
			// fallback below.
			if (clip != null && __instance.isActiveAndEnabled)
			{
				__instance.StartCoroutine(PlayPermaDeathWindup(__instance, clip, playSound));
				return;
			}
		}
		// Disk controllers are left to their own permadeath. Any other controller goes straight to
		// its normal death.
		if (__instance is not DiskCardAnimationController)
			__instance.PlayDeathAnimation(playSound);
	}

	/// <summary>
	/// The clip is played on a throwaway child object, and its sampled position is copied onto the
	/// card as an offset. Clip time is capped at 0.8333333 s, and death starts 1.0666667 s after
	/// the start.
	/// </summary>
	static IEnumerator PlayPermaDeathWindup(CardAnimationController controller, AnimationClip clip, bool playSound)
	{
		Transform card = controller.transform;
		Vector3 origin = card.localPosition;
		GameObject sample = new("DiskPermadeathMotion");
		sample.transform.SetParent(card, false);
		float started = Time.time;
		while (true)
		{
			float elapsed = Time.time - started;
			// Sampling is clamped, so a late frame still gets the clip's last pose rather than one
			// past its end.
			clip.SampleAnimation(sample, Mathf.Min(elapsed, 0.8333333f));
			// The sampled offset is scaled by the card's local scale, rotated by its local
			// rotation, and added to the starting position. The card moves in its parent's space
			// while following the clip.
			card.localPosition = origin + card.localRotation * Vector3.Scale(card.localScale, sample.transform.localPosition);
			if (elapsed >= 0.8333333f)
				break;
			yield return null;
		}
		UnityEngine.Object.Destroy(sample);
		// Example: if the loop ends 0.85 s after the start, it waits about 0.2167 s. If frames ran
		// past 1.0666667 s, there is no wait.
		float remaining = 1.0666667f - (Time.time - started);
		if (remaining > 0f)
			yield return new WaitForSeconds(remaining);
		controller.PlayDeathAnimation(playSound);
	}

	// Disable rendering of cards that do not have a renderer ...

	[HarmonyPrefix]
	[HarmonyPatch(typeof(CardAnimationController3D), nameof(CardAnimationController3D.Awake))]
	static bool Awake(CardAnimationController3D __instance)
	{
		return __instance != null && __instance.cardRenderer != null;
	}

	[HarmonyPostfix]
	[HarmonyPatch(typeof(CardAnimationController3D), nameof(CardAnimationController3D.NegationEffect))]
	static void NegationEffect(CardAnimationController __instance, bool strong)
	{
	}

	/// <summary>
	/// When the portrait can animate, the original hit animation runs. Otherwise the original is
	/// skipped, and only a live card with an active animator gets the take_hit trigger.
	/// </summary>
	[HarmonyPrefix]
	[HarmonyPatch(typeof(WizardCardAnimationController), nameof(WizardCardAnimationController.PlayHitAnimation))]
	static bool WizardPlayHitAnimation(WizardCardAnimationController __instance)
	{
		if (WizardBattlePortraitPatches.CanAnimate(__instance.WizardPortrait))
			return true;
		if (__instance.PlayableCard != null && !__instance.PlayableCard.Dead && __instance.Anim != null && __instance.Anim.isActiveAndEnabled)
			__instance.Anim.SetTrigger("take_hit");
		return false;
	}

	/// <summary>
	/// Wraps every instance call on a TableVisualEffectsManager type, so a null receiver skips the
	/// call. Low priority makes Harmony apply this after higher-priority transpilers, so calls they
	/// emit are wrapped too.
	/// </summary>
	[HarmonyTranspiler]
	[HarmonyPatch(typeof(DiskCardAnimationController), nameof(DiskCardAnimationController.PlayHitAnimation))]
	[HarmonyPriority(Priority.Low)]
	static IEnumerable<CodeInstruction> DiskPlayHitAnimation(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
	{
		List<CodeInstruction> list = instructions.ToList();
		for (int i = 0; i < list.Count; i++)
		{
			if (list[i].opcode != OpCodes.Call && list[i].opcode != OpCodes.Callvirt ||
				list[i].operand is not MethodInfo method ||
				method.IsStatic || method.DeclaringType == null || !typeof(TableVisualEffectsManager).IsAssignableFrom(method.DeclaringType))
			{
				yield return list[i];
				continue;
			}

			// A prefix opcode must come directly before its call. Inserting code between them
			// would separate the pair, so these calls are left alone.
			if (i > 0 && (
				list[i - 1].opcode == OpCodes.Constrained ||
				list[i - 1].opcode == OpCodes.Tailcall ||
				list[i - 1].opcode == OpCodes.Readonly ||
				list[i - 1].opcode == OpCodes.Volatile ||
				list[i - 1].opcode == OpCodes.Unaligned))
			{
				yield return list[i];
				continue;
			}

			// Calls that carry exception-block markers are emitted unchanged, so the block
			// structure stays where it is.
			if (list[i].blocks.Count > 0)
			{
				yield return list[i];
				continue;
			}

			ParameterInfo[] parameters = method.GetParameters();
			Type returnType = method.ReturnType;
			// By-ref, pointer and open generic signatures cannot be held in plain locals, so these
			// calls are also left alone.
			if (method.ContainsGenericParameters ||
				parameters.Any(p => p.ParameterType.IsByRef || p.ParameterType.IsPointer || p.ParameterType.ContainsGenericParameters) ||
				returnType.IsByRef || returnType.IsPointer || returnType.ContainsGenericParameters)
			{
				yield return list[i];
				continue;
			}

			Label invoke = generator.DefineLabel();
			Label end = generator.DefineLabel();
			LocalBuilder[] locals = parameters.Select(p => generator.DeclareLocal(p.ParameterType)).ToArray();

			// Preserve a branch that targets the original call instead of targeting this whole pattern.
			yield return new CodeInstruction(OpCodes.Nop) { labels = list[i].labels };
			// Arguments are popped last-first. For M(a, b), the stack holds receiver, a, b: b goes
			// into locals[1], then a into locals[0], and the receiver stays on top.
			for (int p = locals.Length - 1; p >= 0; p--)
				yield return new CodeInstruction(OpCodes.Stloc, locals[p]);
			// The duplicated receiver is tested. A non-null one jumps to the call, and a null one
			// is popped on the next line.
			yield return new CodeInstruction(OpCodes.Dup);
			yield return new CodeInstruction(OpCodes.Brtrue, invoke);
			yield return new CodeInstruction(OpCodes.Pop);
			// On the skip path, a default result is pushed: zeroed memory for value types, null
			// for references. Both paths then leave the same stack shape at the end label.
			if (returnType != typeof(void))
			{
				if (returnType.IsValueType)
				{
					LocalBuilder result = generator.DeclareLocal(returnType);
					yield return new CodeInstruction(OpCodes.Ldloca, result);
					yield return new CodeInstruction(OpCodes.Initobj, returnType);
					yield return new CodeInstruction(OpCodes.Ldloc, result);
				}
				else
				{
					yield return new CodeInstruction(OpCodes.Ldnull);
				}
			}
			yield return new CodeInstruction(OpCodes.Br, end);

			yield return new CodeInstruction(OpCodes.Nop) { labels = { invoke } };
			// On the invoke path, the receiver is still on the stack, and the arguments are
			// reloaded in their original order.
			for (int p = 0; p < locals.Length; p++)
				yield return new CodeInstruction(OpCodes.Ldloc, locals[p]);
			// The copy keeps the opcode and operand but drops the labels, which were moved onto
			// the leading nop.
			yield return new CodeInstruction(list[i]) { labels = [] };
			yield return new CodeInstruction(OpCodes.Nop) { labels = { end } };
		}
	}

	/// <summary>
	/// Rewrites gravestone death to read Card instead of PlayableCard, and to replace each
	/// Random.value with a constant 1.
	/// </summary>
	[HarmonyTranspiler]
	[HarmonyPatch(typeof(GravestoneCardAnimationController), nameof(GravestoneCardAnimationController.PlayDeathAnimation))]
	static IEnumerable<CodeInstruction> GravestonePlayDeathAnimation(IEnumerable<CodeInstruction> instructions)
	{
		MethodInfo getPlayableCard = AccessTools.PropertyGetter(typeof(CardAnimationController), nameof(CardAnimationController.PlayableCard));
		MethodInfo getRandomValue = AccessTools.PropertyGetter(typeof(UnityEngine.Random), nameof(UnityEngine.Random.value));

		foreach (CodeInstruction instruction in instructions)
		{
			yield return instruction;
			if (instruction.Calls(getPlayableCard))
			{
				// The operand is changed after the yield. It is the same CodeInstruction object
				// that was handed out, so the change still reaches the emitted code.
				instruction.operand = AccessTools.PropertyGetter(typeof(CardAnimationController), nameof(CardAnimationController.Card));
			}
			else if (instruction.Calls(getRandomValue))
			{
				// The random float is popped and 1f is pushed, so every branch on this value
				// behaves as if it were 1.
				yield return new CodeInstruction(OpCodes.Pop);
				yield return new CodeInstruction(OpCodes.Ldc_R4, 1f);
			}
		}
	}

	/// <summary>
	/// The lambda inside PlayDeathAnimation is named here by string and gets the same rewrite.
	/// </summary>
	[HarmonyTranspiler]
	[HarmonyPatch(typeof(GravestoneCardAnimationController), "<PlayDeathAnimation>b__10_0")]
	static IEnumerable<CodeInstruction> GravestonePlayDeathAnimationLambda(IEnumerable<CodeInstruction> instructions) => GravestonePlayDeathAnimation(instructions);

	/// <summary>
	/// Static predicate that the transpiler below turns into a delegate with a null target.
	/// </summary>
	internal static bool IsNotCanvasLayer(PaperRenderStatsLayer layer) => layer is not CanvasRenderStatsLayer;

	/// <summary>
	/// Replaces the single-layer lookup in paper death with: all PaperRenderStatsLayer children,
	/// inactive ones included, filtered by FirstOrDefault(IsNotCanvasLayer). The result is null
	/// when none match.
	/// </summary>
	[HarmonyTranspiler]
	[HarmonyPatch(typeof(PaperCardAnimationController), nameof(PaperCardAnimationController.PlayDeathAnimation))]
	static IEnumerable<CodeInstruction> PlayDeathAnimation(IEnumerable<CodeInstruction> instructions)
	{
		MethodInfo getStatsLayer = AccessTools.Method(typeof(Component), nameof(Component.GetComponentInChildren), [], [typeof(RenderStatsLayer)]);
		foreach (CodeInstruction instruction in instructions)
		{
			if (instruction.Calls(getStatsLayer))
			{
				// This pushes true as includeInactive onto the receiver already on the stack. The
				// labels and blocks move here, so jumps to the old call land on the new sequence.
				yield return new CodeInstruction(OpCodes.Ldc_I4_1).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
				yield return new CodeInstruction(instruction.opcode, AccessTools.Method(typeof(Component), nameof(Component.GetComponentsInChildren), [typeof(bool)], [typeof(PaperRenderStatsLayer)]));
				// The null target plus the function pointer build the Func delegate for the static
				// predicate. FirstOrDefault then takes the layer array and the delegate.
				yield return new CodeInstruction(OpCodes.Ldnull);
				yield return new CodeInstruction(OpCodes.Ldftn, new Func<PaperRenderStatsLayer, bool>(IsNotCanvasLayer).Method);
				yield return new CodeInstruction(OpCodes.Newobj, AccessTools.Constructor(typeof(Func<PaperRenderStatsLayer, bool>), [typeof(object), typeof(IntPtr)], false));
				yield return new CodeInstruction(OpCodes.Call, new Func<IEnumerable<PaperRenderStatsLayer>, Func<PaperRenderStatsLayer, bool>, PaperRenderStatsLayer>(Enumerable.FirstOrDefault<PaperRenderStatsLayer>).Method);
			}
			else
			{
				yield return instruction;
			}
		}
	}
}
