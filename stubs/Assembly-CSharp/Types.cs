// Stand-in for the game (Assembly-CSharp): the class hierarchy of the game's types that the
// plug-in names. Members live in the files beside this one.
using UnityEngine;

namespace DiskCardGame
{
    public enum CardTemple { Nature, Undead, Tech, Wizard }

    public enum GemType { Green, Orange, Blue }

    // Behaviours
    public partial class ManagedBehaviour : MonoBehaviour { }
    public partial class Singleton<T> : ManagedBehaviour where T : ManagedBehaviour { }

    // Cards
    public partial class Card : ManagedBehaviour { }
    public partial class PlayableCard : Card { }
    public partial class SelectableCard : Card { }
    public partial class CardSlot : ManagedBehaviour { }

    // Card models (GravestoneCardAnimationController is declared whole in its own file: the
    // plug-in names one of its compiler-generated lambdas).
    public abstract partial class CardAnimationController : ManagedBehaviour { }
    public partial class CardAnimationController3D : CardAnimationController { }
    public partial class PaperCardAnimationController : CardAnimationController3D { }
    public partial class GiantCardAnimationController : PaperCardAnimationController { }
    public partial class DiskCardAnimationController : CardAnimationController3D { }
    public partial class WizardCardAnimationController : CardAnimationController3D { }

    // Stats layers
    public abstract partial class RenderStatsLayer : ManagedBehaviour { }
    public partial class PaperRenderStatsLayer : RenderStatsLayer { }
    public partial class RenderLiveStatsLayer : PaperRenderStatsLayer { }
    public partial class CanvasRenderStatsLayer : PaperRenderStatsLayer { }
    public partial class DiskRenderStatsLayer : RenderStatsLayer { }
    public partial class GravestoneRenderStatsLayer : RenderStatsLayer { }

    // Displayers and the render camera
    public partial class CardDisplayer : MonoBehaviour { }
    public partial class CardDisplayer3D : CardDisplayer { }
    public partial class DiskScreenCardDisplayer : CardDisplayer3D { }
    public partial class GravestoneCardDisplayer : CardDisplayer3D { }
    public partial class CardRenderCamera : Singleton<CardRenderCamera> { }

    // Board
    public partial class BoardManager : Singleton<BoardManager> { }
    public partial class BoardManager3D : BoardManager { }
    public partial class MagnificusBoardManager : BoardManager3D { }
    public partial class CardSpawner : Singleton<CardSpawner> { }
    public partial class TurnManager : Singleton<TurnManager> { }
    public partial class ConduitCircuitManager : Singleton<ConduitCircuitManager> { }

}
