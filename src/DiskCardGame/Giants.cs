using HarmonyLib;
using UnityEngine;

namespace DiskCardGame;

// Giant cards.
public class GiantDiskCardAnimationController : DiskCardAnimationController;
/// <summary>
/// Subclasses that add nothing to their base types.
/// </summary>
public class GiantGravestoneCardAnimationController : GravestoneCardAnimationController;
public class GiantWizardCardAnimationController : WizardCardAnimationController;
