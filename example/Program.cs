// The example: the host's part and no more. It registers the game stand-in's content, lets the
// stand-in chainloader load the plug-in (with `--community` also the outside plug-in's stand-ins),
// loads a board scene (named on the command line, default Part3Board), has the game spawn and place
// a few cards of different temples through its own calls, runs a few frames and unloads the scene.
// The plug-in's logger and Debug print to the console, so the log shows what each job did.
//   dotnet run --project example [NatureBoard|GrimoraBoard|Part3Board|MagnificusBoard] [--community]
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using DiskCardGame;
using UnityEngine;
using UnityEngine.SceneManagement;

bool community = args.Contains("--community");
string sceneName = args.FirstOrDefault(arg => !arg.StartsWith("--")) ?? GameContent.Part3Board;

GameContent.Register();

List<Type> plugins = [typeof(Plugin)];
if (community)
{
    // The outside plug-in's stand-ins are found by their base type, so their names may change.
    plugins.AddRange(Assembly.Load("InscryptionAPI").GetTypes()
        .Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract));
}
Console.WriteLine($"== Loading plug-ins: {string.Join(", ", plugins.Select(type => type.Name))}");
Chainloader.LoadPlugins([.. plugins]);

Console.WriteLine($"== Loading scene {sceneName}");
SceneManager.LoadScene(sceneName, LoadSceneMode.Single);
Frames.Run();
Console.WriteLine("== Render cameras: " + string.Join(", ",
    (Plugin.CardRenderCameras ?? []).Select(camera => camera != null ? camera.name : "null")));

BoardManager board = BoardManager.Instance;
CardInfo[] played =
[
    GameContent.CardInfo(GameContent.NatureCard),
    GameContent.CardInfo(GameContent.UndeadCard),
    GameContent.CardInfo(GameContent.TechCard),
    GameContent.CardInfo(GameContent.WizardCard),
];
for (int i = 0; i < played.Length && i < board.playerSlots.Count; i++)
{
    PlayableCard card = CardSpawner.SpawnPlayableCard(played[i]);
    board.StartCoroutine(board.AssignCardToSlot(card, board.playerSlots[i]));
    Print($"player slot {i}", card);
}
PlayableCard giant = CardSpawner.SpawnPlayableCard(GameContent.CardInfo(GameContent.GiantCard));
board.StartCoroutine(board.AssignCardToSlot(giant, board.opponentSlots[0]));
Print("opponent slot 0", giant);

SelectableCardArray array = UnityEngine.Object.FindObjectOfType<SelectableCardArray>();
if (array != null)
    Print("selectable", array.CreateAndPlaceCard(GameContent.CardInfo(GameContent.TechCard), Vector3.zero));

Console.WriteLine("== Running frames");
Frames.Run(60);
foreach (CardSlot slot in board.playerSlots.Concat(board.opponentSlots).Where(slot => slot.Card != null))
    Print(slot.name, slot.Card);

Console.WriteLine($"== Unloading scene {sceneName}");
SceneManager.UnloadScene(sceneName);
Frames.Run();
Console.WriteLine("== Done");

static void Print(string where, Card card) =>
    Console.WriteLine($"   {where}: {card.Info?.name} ({card.Info?.temple}) from {card.name}: " +
        $"Anim={card.Anim?.GetType().Name}, StatsLayer={card.StatsLayer?.GetType().Name}" +
        (card.Anim is WizardCardAnimationController wizard ? $", portrait={(wizard.WizardPortrait != null ? wizard.WizardPortrait.name : "none")}" : ""));
