using System.Collections.Generic;
using System.Linq;

using HarmonyLib;

using UnityEngine;

namespace DiskCardGame.Patches
{
	// Provide additional functionality to CardAnimationController which checks types and derives the more specific type on demand
	
	[HarmonyPatch(typeof(CardAnimationController))]
	public static class CardAnimationControllerExtension
	{
		#region PlayableCardView

		/// <summary>
		/// Returns the existing component of type T on the same GameObject, or adds one when none
		/// exists, so the caller always gets a non-null component.
		/// </summary>
		public static T ValidateComponent<T>(this Component __instance) where T : Component
		{
			T built = __instance.GetComponent<T>();
			if (built == null)
			{
				built = __instance.gameObject.AddComponent<T>();
			}
			return built;
		}

		#endregion
		#region CardAnimationController
		#region WeaponMesh

		/// <summary>
		/// Named like the WeaponParent property getter because the transpiler matches by method
		/// name, so a redirected property read lands here with the controller as the first
		/// argument. Returns null when the controller is not a DiskCardAnimationController and
		/// there is no manager to supply one.
		/// </summary>
		public static Transform get_WeaponParent(CardAnimationController __instance)
		{
			DiskCardAnimationController built = __instance as DiskCardAnimationController ?? __instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<DiskCardAnimationController>();
			if (built == null) return null;
			return built.WeaponParent;
		}

		#endregion
		#region WizardPortrait

		public static WizardBattle3DPortrait get_WizardPortrait(CardAnimationController __instance)
		{
			WizardCardAnimationController built = __instance as WizardCardAnimationController ?? __instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<WizardCardAnimationController>();
			if (built == null) return null;
			return built.WizardPortrait;
		}

		public static void set_WizardPortrait(CardAnimationController __instance, WizardBattle3DPortrait value)
		{
			WizardCardAnimationController built = __instance as WizardCardAnimationController ?? __instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<WizardCardAnimationController>();
			if (built == null) return;
			built.WizardPortrait = value;
		}
		#endregion
		#region StatsLayer

		/// <summary>
		/// Chooses the stats layer type by the concrete controller type, testing in this order, and
		/// searches inactive children too (includeInactive true), so a hidden layer is still found.
		/// </summary>
		public static RenderStatsLayer get_StatsLayer(CardAnimationController __instance)
		{
			// On paper cards, canvas stats layers are skipped and the first other
			// PaperRenderStatsLayer in hierarchy order wins; the result is null if none is left.
			if (__instance is PaperCardAnimationController) return __instance.GetComponentsInChildren<PaperRenderStatsLayer>(true).FirstOrDefault(x => x is not CanvasRenderStatsLayer);
			if (__instance is GravestoneCardAnimationController) return __instance.GetComponentInChildren<GravestoneRenderStatsLayer>(true);
			if (__instance is DiskCardAnimationController) return __instance.GetComponentInChildren<DiskRenderStatsLayer>(true);
			if (__instance is WizardCardAnimationController) return __instance.GetComponentInChildren<CanvasRenderStatsLayer>(true);
			// Any other controller type takes the first RenderStatsLayer of any kind.
			return __instance.GetComponentInChildren<RenderStatsLayer>(true);
		}

		#endregion
		#region PaperCardAnimationController

		/// <summary>
		/// Paper and gravestone controllers use their own animation. Every other controller
		/// glitches the model under the card's stats layer renderer.
		/// </summary>
		public static void PlayGlitchOutAnimation(this CardAnimationController __instance)
		{
			if (__instance is PaperCardAnimationController paper) paper.PlayGlitchOutAnimation();
			else if (__instance is GravestoneCardAnimationController gravestone) gravestone.PlayGlitchOutAnimation();
			else
			{
				// A wizard card also loses its 3D portrait. The portrait is destroyed after 0.2
				// seconds, and only if it still exists at that point.
				if (__instance is WizardCardAnimationController wizard)
				{
					CustomCoroutine.WaitThenExecute(0.2f, () =>
					{
						WizardBattle3DPortrait portrait = wizard.WizardPortrait;
						if (portrait != null) Object.Destroy(portrait.gameObject);
					});
				}
				GlitchOutAssetEffect.GlitchModel(__instance.Card.StatsLayer.Renderer.transform);
			}
		}

		/// <summary>
		/// Does nothing for controllers that are not CardAnimationController3D.
		/// </summary>
		public static void PlayBloodCostParticles(this CardAnimationController __instance)
		{
			if (__instance is CardAnimationController3D)
			{
				PaperCardAnimationController built = __instance as PaperCardAnimationController ?? __instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<PaperCardAnimationController>();
				if (built == null) return;
				built.PlayBloodCostParticles();
			}
		}

		/// <summary>
		/// Always tries to resolve a paper controller, including through the manager fallback,
		/// unlike PlayBloodCostParticles.
		/// </summary>
		public static void SetMarkedForFishHook(this CardAnimationController __instance, bool marked)
		{
			PaperCardAnimationController built = __instance as PaperCardAnimationController ?? __instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<PaperCardAnimationController>();
			if (built == null) return;
			built.SetMarkedForFishHook(marked);
		}
		
		#endregion
		#region DiskCardAnimationController

		public static void SpawnHoloPortrait(this CardAnimationController __instance, GameObject prefab)
		{
			DiskCardAnimationController built = __instance as DiskCardAnimationController ?? __instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<DiskCardAnimationController>();
			if (built == null) return;
			built.SpawnHoloPortrait(prefab);
		}

		public static void SetWeaponMesh(this CardAnimationController __instance, DiskCardWeapon weapon)
		{
			DiskCardAnimationController built = __instance as DiskCardAnimationController ?? __instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<DiskCardAnimationController>();
			if (built == null) return;
			built.SetWeaponMesh(weapon);
		}

		public static void ShowWeaponAnim(this CardAnimationController __instance)
		{
			DiskCardAnimationController built = __instance as DiskCardAnimationController ?? __instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<DiskCardAnimationController>();
			if (built == null) return;
			built.ShowWeaponAnim();
		}

		public static void HideWeaponAnim(this CardAnimationController __instance)
		{
			DiskCardAnimationController built = __instance as DiskCardAnimationController ?? __instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<DiskCardAnimationController>();
			if (built == null) return;
			built.HideWeaponAnim();
		}

		public static void AimWeaponAnim(this CardAnimationController __instance, Vector3 target)
		{
			DiskCardAnimationController built = __instance as DiskCardAnimationController ?? __instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<DiskCardAnimationController>();
			if (built == null) return;
			built.AimWeaponAnim(target);
		}

		/// <summary>
		/// Only acts when the controller already is a disk controller; there is no manager fallback
		/// here or in Contract.
		/// </summary>
		public static void Expand(this CardAnimationController __instance, bool immediate = false)
		{
			if (__instance is DiskCardAnimationController disk) disk.Expand(immediate);
		}

		public static void Contract(this CardAnimationController __instance)
		{
			if (__instance is DiskCardAnimationController disk) disk.Contract();
		}

		/// <summary>
		/// hologramMaterial is passed through unchanged, including when it is null.
		/// </summary>
		public static void SetHologramShown(this CardAnimationController __instance, bool shown, Material hologramMaterial = null)
		{
			DiskCardAnimationController built = __instance as DiskCardAnimationController ?? __instance.GetComponent<CardAnimationControllerManager>()?.AddAnim<DiskCardAnimationController>();
			if (built == null) return;
			built.SetHologramShown(shown, hologramMaterial);
		}

		#endregion
		#endregion
		#region Harmony Patches

		// Always override CardAnimationController3D::SetRendererYPos to account for giant scale

		[HarmonyPatch(typeof(CardAnimationController3D), "SetRendererYPos")]
		[HarmonyPostfix]
		static void SetRendererYPos(CardAnimationController3D __instance, float yPos)
		{
			if (!__instance.enabled) return; // This destroyed anim still gets referenced, so skip setting its pos so we don't mess up the one we're keeping
			CardAnimationControllerManager manager = __instance.GetComponent<CardAnimationControllerManager>();
			if (manager == null) return;
			// The postfix runs after the original SetRendererYPos. It records on the manager the
			// requested height minus the giant offset that GetGiantRendererYOffset works out for
			// this controller.
			manager.intendedRendererYPos = yPos - CardAnimationControllerManager.GetGiantRendererYOffset(__instance);
		}
		
		/// <summary>
		/// Priority.Last makes this prefix run after other prefixes, so __runOriginal shows whether
		/// one of them has already cancelled the original.
		/// </summary>
		[HarmonyPatch(typeof(PaperCardAnimationController), "PlayGlitchOutAnimation")]
		[HarmonyPriority(Priority.Last)]
		[HarmonyPrefix]
		static bool PlayGlitchOutAnimation(CardAnimationController __instance, bool __runOriginal)
		{
			// If the original is already cancelled, this prefix adds nothing and keeps it
			// cancelled.
			if (__runOriginal)
			{
				// Cards that have a PlayableCard keep the original animation.
				if (__instance.PlayableCard != null) return true;
				// Otherwise the model is glitched directly. Each link of the chain is checked for
				// null, so a card without a stats layer simply gets no effect.
				if (__instance.Card != null && __instance.Card.StatsLayer != null && __instance.Card.StatsLayer.Renderer != null) GlitchOutAssetEffect.GlitchModel(__instance.Card.StatsLayer.Renderer.transform);
			}
			// Returning false skips the original
			// PaperCardAnimationController.PlayGlitchOutAnimation.
			return false;
		}
		#endregion
	}

	/// <summary>
	/// Each method yielded by TargetMethods gets the same Transpiler.
	/// </summary>
	[HarmonyPatch]
	static class CardAnimationControllerExtensionPatches
	{
		// Patch methods that reference CardAnimationController3D subclasses so they can pick up the CardAnimationController extension method

		[HarmonyTargetMethods]
		static IEnumerable<System.Reflection.MethodBase> TargetMethods()
		{
			// Targets are looked up by exact type and member name, so renaming any of them changes
			// which methods are patched.
			yield return AccessTools.Method(typeof(BountyHunter), "Awake");
			yield return AccessTools.Method(typeof(ChessboardEnemyBattleSequencer), "GlitchOutCard");
			yield return AccessTools.Method(typeof(DiskTalkingCard), "SetWeaponMesh");
			yield return AccessTools.Method(typeof(FishHookGrab), "SetHookTargetSlot");
			yield return AccessTools.Method(typeof(HologramPortrait), "ApplyAppearance");
			yield return AccessTools.Method(typeof(Part3CombatPhaseManager), "VisualizeStartSniperAbility");
			yield return AccessTools.Method(typeof(Part3CombatPhaseManager), "VisualizeAimSniperAbility");
			yield return AccessTools.Method(typeof(PlayerHand), "OnCardSelected");
			yield return AccessTools.Method(typeof(Sentry), "Awake");
			// Lambda bodies are reached through the nested types that hold them, by their exact
			// names.
			yield return AccessTools.Method(AccessTools.Inner(typeof(CardSingleChoicesSequencer), "<>c__DisplayClass13_0"), "<CardSelectionSequence>b__2");
			yield return AccessTools.Method(AccessTools.Inner(typeof(TelegrapherBossOpponent), "<>c__DisplayClass20_0"), "<SendCardSequence>b__5");
			yield return AccessTools.Method(AccessTools.Inner(typeof(TelegrapherBossOpponent), "<>c__DisplayClass20_0"), "<SendCardSequence>b__6");
			// For iterator methods the body runs in the enumerator's MoveNext, so that method is
			// patched instead.
			yield return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(DiskDriveModSequencer), "ModifyCardSequence"));
			yield return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(Latch), "OnPreDeathAnimation"));
			yield return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(LeshyGoodbyeBattleSequencer), "EndSceneSequence"));
			yield return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(ModifySideDeckSequencer), "CreateAndInsertCard"));
			yield return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(Part3CombatPhaseManager), "ShowCardBlocked"));
			yield return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(PhotographerSnapshotManager), "ApplySlotState"));
			yield return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(Sentry), "FireAtOpposingSlot"));
			yield return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(Tutorial1BattleSequencer), "WaitForViewChange"));
		}

		[HarmonyTranspiler]
		static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
		{
			List<CodeInstruction> instructionList = instructions.ToList();
			// The Latch iterator's MoveNext is declared on a type nested inside Latch, which is
			// why the declaring type of the declaring type is compared.
			if (__originalMethod.DeclaringType.DeclaringType == typeof(Latch))
			{
				System.Reflection.MethodInfo resolveLatchAnim = AccessTools.Method(typeof(CardAnimationControllerExtensionPatches), "ResolveLatchAnim");
				foreach (CodeInstruction ci in instructionList)
				{
					// Swapping the isinst for a call to ResolveLatchAnim keeps the stack balanced:
					// both take one reference and leave one. Instead of null, a disk controller
					// obtained through the manager now takes the place of a failed cast.
					if (ci.Is(System.Reflection.Emit.OpCodes.Isinst, typeof(DiskCardAnimationController)))
					{
						ci.opcode = System.Reflection.Emit.OpCodes.Call;
						ci.operand = resolveLatchAnim;
					}
				}
				return instructionList;
			}
			else for (int i = 0; i < instructionList.Count; i++) if (instructionList[i].opcode == System.Reflection.Emit.OpCodes.Call || instructionList[i].opcode == System.Reflection.Emit.OpCodes.Callvirt) if (instructionList[i].operand is System.Reflection.MethodInfo method && !method.IsStatic && method.IsPublic && method.DeclaringType != null && method.DeclaringType.IsSubclassOf(typeof(CardAnimationController3D)) && method.Equals(method.GetBaseDefinition()) && (method.CallingConvention & System.Reflection.CallingConventions.VarArgs) == 0)
			{
				System.Reflection.MethodInfo extensionMethod = typeof(CardAnimationControllerExtension).GetMethod(method.Name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly);
				if (extensionMethod == null) continue;
				bool isConstrained = false;
				// Walks back over prefix opcodes. A call preceded by a constrained. prefix is left
				// as it is, because replacing it with a static call would leave an invalid prefix.
				for (int j = i - 1; j >= 0 && instructionList[j].opcode.OpCodeType == System.Reflection.Emit.OpCodeType.Prefix; j--) if (instructionList[j].opcode == System.Reflection.Emit.OpCodes.Constrained)
				{
					isConstrained = true;
					break;
				}
				if (isConstrained) continue;
				// stackDiff counts how many stack slots lie above the instance; at the start that
				// is just the call's arguments.
				int stackDiff = method.GetParameters().Length;
				// Branch targets and exception blocks break the straight backward walk, because
				// the stack there may come from elsewhere. If the call itself carries either, no
				// cast is widened, though the call is still redirected.
				bool canChangeObject = instructionList[i].labels.Count == 0 && instructionList[i].blocks.Count == 0;
				for (int j = i - 1; canChangeObject && j >= 0; j--)
				{
					if (instructionList[j].labels.Count > 0 || instructionList[j].blocks.Count > 0) break;
					int pops, pushes;
					if (instructionList[j].opcode == System.Reflection.Emit.OpCodes.Call || instructionList[j].opcode == System.Reflection.Emit.OpCodes.Callvirt || instructionList[j].opcode == System.Reflection.Emit.OpCodes.Newobj)
					{
						// Varargs calls and operands that are not methods give unknown stack
						// effects, so the search stops.
						if (!(instructionList[j].operand is System.Reflection.MethodBase methodOp) || (methodOp.CallingConvention & System.Reflection.CallingConventions.VarArgs) != 0) break;
						pops = methodOp.GetParameters().Length;
						// A constructor call pops only its arguments; an instance call also pops
						// the object it is called on.
						if (instructionList[j].opcode != System.Reflection.Emit.OpCodes.Newobj && !methodOp.IsStatic) pops++;
						// newobj always pushes the new object. A method pushes one value unless it
						// returns void.
						pushes = (instructionList[j].opcode == System.Reflection.Emit.OpCodes.Newobj || (methodOp is System.Reflection.MethodInfo methodOp2 && methodOp2.ReturnType != typeof(void))) ? 1 : 0;
					}
					else
					{
						// Only instructions that fall through to the next one are modelled;
						// branches, returns and throws end the search.
						if (instructionList[j].opcode.FlowControl != System.Reflection.Emit.FlowControl.Next) break;
						// Stack behaviours not listed here, such as variable pops, map to -1 and
						// end the search.
						pops = instructionList[j].opcode.StackBehaviourPop switch
						{
							System.Reflection.Emit.StackBehaviour.Pop0    => 0,
							System.Reflection.Emit.StackBehaviour.Pop1    => 1,
							System.Reflection.Emit.StackBehaviour.Popi    => 1,
							System.Reflection.Emit.StackBehaviour.Popref  => 1,
							System.Reflection.Emit.StackBehaviour.Popi_popi_popi         => 3,
							System.Reflection.Emit.StackBehaviour.Popref_popi_pop1       => 3,
							System.Reflection.Emit.StackBehaviour.Popref_popi_popi       => 3,
							System.Reflection.Emit.StackBehaviour.Popref_popi_popi8      => 3,
							System.Reflection.Emit.StackBehaviour.Popref_popi_popr4      => 3,
							System.Reflection.Emit.StackBehaviour.Popref_popi_popr8      => 3,
							System.Reflection.Emit.StackBehaviour.Popref_popi_popref     => 3,
							System.Reflection.Emit.StackBehaviour.Pop1_pop1     => 2,
							System.Reflection.Emit.StackBehaviour.Popi_pop1     => 2,
							System.Reflection.Emit.StackBehaviour.Popi_popi     => 2,
							System.Reflection.Emit.StackBehaviour.Popi_popi8    => 2,
							System.Reflection.Emit.StackBehaviour.Popi_popr4    => 2,
							System.Reflection.Emit.StackBehaviour.Popi_popr8    => 2,
							System.Reflection.Emit.StackBehaviour.Popref_pop1   => 2,
							System.Reflection.Emit.StackBehaviour.Popref_popi   => 2,
							_ => -1
						};
						pushes = instructionList[j].opcode.StackBehaviourPush switch
						{
							System.Reflection.Emit.StackBehaviour.Push0       => 0,
							System.Reflection.Emit.StackBehaviour.Push1       => 1,
							System.Reflection.Emit.StackBehaviour.Push1_push1 => 2,
							System.Reflection.Emit.StackBehaviour.Pushi       => 1,
							System.Reflection.Emit.StackBehaviour.Pushi8      => 1,
							System.Reflection.Emit.StackBehaviour.Pushr4      => 1,
							System.Reflection.Emit.StackBehaviour.Pushr8      => 1,
							System.Reflection.Emit.StackBehaviour.Pushref     => 1,
							_ => -1
						};
						if (pops < 0 || pushes < 0) break;
					}
					// When stackDiff drops below this instruction's pushes, this instruction
					// produced the instance. Example: ldloc anim; isinst
					// DiskCardAnimationController; ldarg weapon; callvirt SetWeaponMesh. stackDiff
					// starts at 1, ldarg brings it to 0, and isinst, which pushes 1, is the
					// producer.
					if (stackDiff < pushes)
					{
						// Only an isinst to the called member's type or a subtype of it is
						// widened. Any other producer is left alone.
						if (instructionList[j].opcode != System.Reflection.Emit.OpCodes.Isinst || !(instructionList[j].operand is System.Type type) || !method.DeclaringType.IsAssignableFrom(type)) break;
						instructionList[j].operand = typeof(CardAnimationController);
						break;
					}
					stackDiff += pops - pushes;
				}
				instructionList[i].opcode = System.Reflection.Emit.OpCodes.Call;
				instructionList[i].operand = extensionMethod;
			}
			return instructionList;
		}

		/// <summary>
		/// Returns anim itself when it is already a disk controller; otherwise it asks the manager
		/// for one, or returns null if there is no manager.
		/// </summary>
		static DiskCardAnimationController ResolveLatchAnim(CardAnimationController anim)
		{
			// The else belongs to the inner if, so it runs only when a manager was found.
			if (!(anim is DiskCardAnimationController resolved)) if (!(anim.GetComponent<CardAnimationControllerManager>() is CardAnimationControllerManager manager)) return null;
			else resolved = manager.AddAnim<DiskCardAnimationController>();
			return resolved;
		}
	}
}
