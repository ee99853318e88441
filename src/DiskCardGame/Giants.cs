using HarmonyLib;
using UnityEngine;

namespace DiskCardGame;

// Giant cards: subclasses that add nothing to their base types.
public class GiantDiskCardAnimationController : DiskCardAnimationController;
public class GiantGravestoneCardAnimationController : GravestoneCardAnimationController;
public class GiantWizardCardAnimationController : WizardCardAnimationController;
