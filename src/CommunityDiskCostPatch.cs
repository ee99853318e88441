/*
 * Redirects a legacy static cost renderer, found as Part3CardCostRender, onto the 3D disk card.
 * Its Harmony patches apply only when that renderer has the legacy shape. Prepare methods bind the
 * renderer's static helpers into shared delegate fields, which the prefixes and transpilers then
 * call. Disk piece lookups go through GetDiskCostPiece, and gem costs become clones of the disk's
 * own gem meshes placed in the upper gem container and tracked per layer in ownedGemClones.
 * DisplayAlternateCostSingle is rewritten so energy-only cards keep the native energy lights,
 * while other costs take the container path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using DiskCardGame;
using DiskCardGame.Patches;
using HarmonyLib;
using UnityEngine;

namespace DiskCardGame.Patches
{
    // Restores the legacy 3D disk cost rendering for Community Patch: energy stays in the native
    // bank and gem costs are cloned into the upper gem container.
    [HarmonyPatch]
    internal static class CommunityDiskCostPatch
    {
        /// <summary>
        /// Static helpers of the legacy renderer, bound by PrepareContainers and PrepareGems. They
        /// stay null until binding succeeds, and each patch that calls them is enabled only by a
        /// Prepare that checked them.
        /// </summary>
        private static Func<RenderStatsLayer, List<GameObject>> getCostContainers;
        private static Func<Card, int, GameObject> createCostContainer;
        private static Func<RenderStatsLayer, List<Tuple<GemType, int, Renderer>>> getGemCostContainers;
        private static Func<List<Tuple<GemType, int, Renderer>>, Card, bool> validateGemCosts;
        private static Func<PlayableCard, List<GemType>> getPlayableGemsCost;
        /// <summary>
        /// The renderer's own private static CardRenderReverseLookup instance, so cards added here
        /// by BuildGemCosts and GetCardIfAvailable are visible to the renderer too.
        /// </summary>
        private static ConditionalWeakTable<RenderStatsLayer, Card> cardLookup;
        private const string Part3CardCostRender = "Part3CardCostRender";
        private const string DiskPath = "Anim/CardBase/";
        /// <summary>
        /// GetDiskCostPiece maps this exact key to the layer's energyCells when they are set.
        /// </summary>
        private const string EnergyLights = DiskPath + "Top/EnergyCostLights";
        /// <summary>
        /// Whether this piece exists decides if cloned gem costs can be shown at all.
        /// </summary>
        private const string UpperGemContainer = DiskPath + "Top/Gems";
        /// <summary>
        /// Gem clones this class instantiated, kept per layer and paired with the entry also added
        /// to the layer's gem list. The weak table lets a layer's list go with the layer, and the
        /// entry's renderer reference is the identity used to match and remove entries.
        /// </summary>
        private static readonly ConditionalWeakTable<RenderStatsLayer, List<(GameObject Object, Tuple<GemType, int, Renderer> Entry)>> ownedGemClones = new ConditionalWeakTable<RenderStatsLayer, List<(GameObject, Tuple<GemType, int, Renderer>)>>();
        /// <summary>
        /// Signature of the GetGemCostContainer overload. It must match DiskGems.Prefix and
        /// GetOwnedGemCostContainers, because the transpiler swaps calls by operand only.
        /// </summary>
        private static readonly Type[] GemContainerParameters = { typeof(Card), typeof(bool), typeof(GameObject), typeof(bool), typeof(GemType?), typeof(float) };
        /// <summary>
        /// Reroutes GetPiece lookups inside two legacy helpers to GetDiskCostPiece, so
        /// disk-relative paths resolve under the disk layer.
        /// </summary>
        [HarmonyPatch]
        private static class DiskNodeLookups
        {
            /// <summary>
            /// The patch is skipped when neither method qualifies. LegacyMethod returns null for
            /// non-legacy owners or non-static candidates.
            /// </summary>
            private static bool Prepare() => TargetMethods().Any();

            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                var additional = LegacyMethod("GenerateSingleAdditionalCostContainer", typeof(Card), typeof(int));
                var resetBlueGem = LegacyMethod("ResetBlueGemifyGem", typeof(Card), typeof(bool), typeof(bool));
                // Nulls are filtered out so one missing method doesn't block patching the other.
                return new[] { additional, resetBlueGem }.Where(method => method != null);
            }

            private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
            {
                var getPiece = FindMethod(__originalMethod.DeclaringType, "GetPiece", typeof(Card), typeof(string));
                foreach (CodeInstruction instruction in instructions)
                {
                    // Only the operand changes. GetDiskCostPiece takes the same (Card, string)
                    // arguments and returns GameObject, so the stack stays balanced.
                    if (instruction.Calls(getPiece))
                        instruction.operand = AccessTools.Method(typeof(CommunityDiskCostPatch), nameof(GetDiskCostPiece));
                    yield return instruction;
                }
            }
        }

        /// <summary>
        /// Replaces GetCostContainers(Card, int) for disk layers. It reuses the layer's live
        /// containers, pads them to the requested count, and clears out stale cost children.
        /// </summary>
        [HarmonyPatch]
        private static class DiskPanels
        {
            /// <summary>
            /// Binding happens here as a side effect. The prefix calls the delegates without null
            /// checks, so it runs only when all of them are bound.
            /// </summary>
            private static bool Prepare() => TargetMethod() != null && PrepareContainers() && PrepareGems();
            private static System.Reflection.MethodInfo TargetMethod() => LegacyMethod("GetCostContainers", typeof(Card), typeof(int));

            private static bool Prefix(Card __0, int __1, ref List<GameObject> __result)
            {
                // A null card, or a card without a stats layer, gets an empty list, and the
                // original is skipped.
                var layer = __0 == null ? null : __0.StatsLayer;
                if (layer == null)
                {
                    __result = new List<GameObject>();
                    return false;
                }
                // Non-disk layers keep the original behaviour.
                if (!(layer is DiskRenderStatsLayer))
                    return true;

                List<GameObject> containers = getCostContainers(layer);
                // Drops containers already destroyed, because Unity's null check treats those as
                // null. This mutates the list the delegate returned.
                containers.RemoveAll(container => container == null);
                if (GetDiskCostPiece(__0, UpperGemContainer) != null)
                {
                    // Pads to the requested count. For example, with two containers and __1 = 4,
                    // containers are created at indexes 2 and 3.
                    while (containers.Count < __1)
                        containers.Add(createCostContainer(__0, containers.Count));

                    List<Tuple<GemType, int, Renderer>> gemEntries = getGemCostContainers(layer);
                    ownedGemClones.TryGetValue(layer, out List<(GameObject Object, Tuple<GemType, int, Renderer> Entry)> ownedGems);
                    // Destroys every child except the TextureDisplayer, children holding a
                    // registered gem renderer that is not one of this class's clones, and the
                    // clones themselves. RemoveGemCosts handles the clones next, so their gem-list
                    // entries go too.
                    foreach (GameObject container in containers)
                        foreach (Transform child in container.transform)
                            if (child.name != "TextureDisplayer" && !ContainsForeignGem(child, gemEntries, ownedGems) && (ownedGems == null || !ownedGems.Any(gem => gem.Object == child.gameObject)))
                                UnityEngine.Object.Destroy(child.gameObject);
                }
                // Runs for every disk layer, even without an upper container, so clones never
                // outlive a container rebuild.
                RemoveGemCosts(layer);
                __result = containers;
                return false;
            }
        }

        /// <summary>
        /// For disk layers, GetGemCostContainer is answered entirely by BuildGemCosts. Null cards
        /// or layers get an empty list, and other layers run the original.
        /// </summary>
        [HarmonyPatch]
        private static class DiskGems
        {
            private static bool Prepare() => TargetMethod() != null && PrepareGems();
            private static System.Reflection.MethodInfo TargetMethod() => LegacyMethod("GetGemCostContainer", GemContainerParameters);

            private static bool Prefix(Card __0, bool __1, GameObject __2, bool __3, GemType? __4, float __5, ref List<Tuple<GemType, int, Renderer>> __result)
            {
                var layer = __0 == null ? null : __0.StatsLayer;
                if (layer == null)
                {
                    __result = new List<Tuple<GemType, int, Renderer>>();
                    return false;
                }
                if (!(layer is DiskRenderStatsLayer disk))
                    return true;
                __result = BuildGemCosts(__0, disk, __1, __2, __3, __4, __5);
                return false;
            }
        }

        [HarmonyPatch]
        private static class DiskGemUpdates
        {
            private static bool Prepare() => TargetMethod() != null && PrepareGems();
            private static System.Reflection.MethodInfo TargetMethod() => LegacyMethod("UpdateGemsCost", typeof(DiskRenderStatsLayer));

            private static void Prefix(DiskRenderStatsLayer __0)
            {
                // Purges entries whose renderer is null or destroyed before the original walks the
                // list.
                getGemCostContainers(__0).RemoveAll(item => item?.Item3 == null);
            }

            private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
            {
                var getCard = FindMethod(__originalMethod.DeclaringType, "GetCard", typeof(RenderStatsLayer));
                foreach (CodeInstruction instruction in instructions)
                {
                    // Swaps GetCard for a lookup that returns null instead of requiring a
                    // registered card.
                    if (instruction.Calls(getCard))
                        instruction.operand = AccessTools.Method(typeof(CommunityDiskCostPatch.DiskGemUpdates), nameof(GetCardIfAvailable));
                    yield return instruction;
                }
            }

            /// <summary>
            /// Returns the cached card, or else the nearest Card up the hierarchy, caching it only
            /// when found. A miss adds nothing, so a later call can still succeed.
            /// </summary>
            private static Card GetCardIfAvailable(RenderStatsLayer layer)
            {
                if (cardLookup.TryGetValue(layer, out Card card))
                    return card;
                card = layer.GetComponentInParent<Card>();
                return card == null ? null : cardLookup.GetValue(layer, _ => card);
            }
        }

        /// <summary>
        /// Per-type cache of open-instance delegates for the cost type's CostId and CostContainer
        /// getters. They are built on first use of a given T, which must expose both properties.
        /// </summary>
        private static class GemCost<T> where T : class
        {
            internal static readonly Func<T, string> GetId = (Func<T, string>)AccessTools.PropertyGetter(typeof(T), "CostId").CreateDelegate(typeof(Func<T, string>));
            internal static readonly Func<T, GameObject> GetContainer = (Func<T, GameObject>)AccessTools.PropertyGetter(typeof(T), "CostContainer").CreateDelegate(typeof(Func<T, GameObject>));
        }

        /// <summary>
        /// Yields null when the method is missing or its return type differs from the delegate's.
        /// Parameter compatibility is left to CreateDelegate.
        /// </summary>
        private static T Bind<T>(System.Reflection.MethodInfo method) where T : Delegate =>
            method?.ReturnType == typeof(T).GetMethod("Invoke").ReturnType ? (T)method.CreateDelegate(typeof(T)) : null;

        private static bool PrepareContainers()
        {
            getCostContainers = Bind<Func<RenderStatsLayer, List<GameObject>>>(LegacyMethod("GetCostContainers", typeof(RenderStatsLayer)));
            createCostContainer = Bind<Func<Card, int, GameObject>>(LegacyMethod("GenerateSingleAdditionalCostContainer", typeof(Card), typeof(int)));
            return getCostContainers != null && createCostContainer != null;
        }

        private static bool PrepareGems()
        {
            getGemCostContainers = Bind<Func<RenderStatsLayer, List<Tuple<GemType, int, Renderer>>>>(LegacyMethod("GetGemCostContainer", typeof(RenderStatsLayer)));
            validateGemCosts = Bind<Func<List<Tuple<GemType, int, Renderer>>, Card, bool>>(LegacyMethod("ValidateContainer", typeof(List<Tuple<GemType, int, Renderer>>), typeof(Card)));
            // GemsCost is resolved from the plugin's CardExtensions type, so without that plugin
            // the gem patches stay off.
            getPlayableGemsCost = Bind<Func<PlayableCard, List<GemType>>>(FindMethod(CommunityPatchCompatibility.FindPluginType("cyantist.inscryption.api", "InscryptionAPI.Card.CardExtensions"), "GemsCost", typeof(PlayableCard)));
            cardLookup = CommunityPatchCompatibility.FindType(Part3CardCostRender)?.GetField("CardRenderReverseLookup", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?.GetValue(null) as ConditionalWeakTable<RenderStatsLayer, Card>;
            return getGemCostContainers != null && validateGemCosts != null && getPlayableGemsCost != null && cardLookup != null;
        }

        /// <summary>
        /// True when a live gem entry's renderer is the child or sits under it, and that renderer
        /// is not one of the clones. The object cast compares references, so a destroyed clone
        /// still matches its entry.
        /// </summary>
        private static bool ContainsForeignGem(Transform child, IEnumerable<Tuple<GemType, int, Renderer>> gems, IEnumerable<(GameObject Object, Tuple<GemType, int, Renderer> Entry)> clones) =>
            gems.Any(gem => gem?.Item3 != null && (gem.Item3.transform == child || gem.Item3.transform.IsChildOf(child)) && (clones == null || !clones.Any(clone => (object)clone.Entry.Item3 == gem.Item3)));

        /// <summary>
        /// Stands in for GetGemCostContainer calls in the rewritten DisplayAlternateCostSingle. It
        /// builds costs first, then returns a new list of only this class's live clones parented
        /// directly to the container and of the requested type.
        /// </summary>
        private static List<Tuple<GemType, int, Renderer>> GetOwnedGemCostContainers(Card card, bool force, GameObject container, bool verify, GemType? gemType, float stretchFactor)
        {
            // A non-disk card or a null container yields an empty list without building anything.
            if (!(card.StatsLayer is DiskRenderStatsLayer layer) || container == null)
                return new List<Tuple<GemType, int, Renderer>>();

            BuildGemCosts(card, layer, force, container, verify, gemType, stretchFactor);
            if (!ownedGemClones.TryGetValue(layer, out List<(GameObject Object, Tuple<GemType, int, Renderer> Entry)> savedGems))
                return new List<Tuple<GemType, int, Renderer>>();

            return savedGems
                .Where(gem => gem.Object != null && gem.Object.transform.parent == container.transform && (!gemType.HasValue || gem.Entry.Item1 == gemType.Value))
                .Select(gem => gem.Entry)
                .ToList();
        }

        /// <summary>
        /// Builds or reuses a layer's gem cost entries. The cloned gems are added both to the
        /// layer's gem list and to ownedGemClones.
        /// </summary>
        private static List<Tuple<GemType, int, Renderer>> BuildGemCosts(Card card, DiskRenderStatsLayer layer, bool force, GameObject container, bool verify, GemType? gemType, float stretchFactor)
        {
            List<Tuple<GemType, int, Renderer>> costEntries = getGemCostContainers(layer);
            // Without CardInfo, the list is returned as it is, not even cleaned.
            if (card.Info == null)
                return costEntries;

            costEntries.RemoveAll(item => item?.Item3 == null);
            // With force, this class's clones (only of gemType when given) are removed and
            // rebuilt. Otherwise the list is reused when verify is set and it validates, or when
            // any entry has the requested type (any entry at all when gemType is null); since &&
            // binds tighter than ||, that last test also applies when verify is false.
            if (force)
                RemoveGemCosts(layer, gemType);
            else if (verify && validateGemCosts(costEntries, card) ||
                costEntries.Any(item => !gemType.HasValue || item.Item1 == gemType.Value))
                return costEntries;

            // An explicit container wins. Otherwise the upper gem container is used, and without
            // one nothing is built.
            GameObject upperGemContainer = container != null ? container : GetDiskCostPiece(card, UpperGemContainer);
            if (upperGemContainer == null)
                return costEntries;
            // Registers the card for this layer only if it is absent.
            cardLookup.GetValue(layer, _ => card);

            // Playable cards use the plugin's GemsCost, falling back to Info.GemsCost when that
            // returns null.
            List<GemType> gemsCost = card is PlayableCard playable ? getPlayableGemsCost(playable) ?? card.Info.GemsCost : card.Info.GemsCost;
            // Sorts by descending numeric GemType value. OrderBy is stable, so equal gems keep
            // their order.
            gemsCost = gemsCost.Where(gem => !gemType.HasValue || gemType.Value == gem)
                .OrderBy(gem => -(int)gem).ToList();
            var cloneCountByGem = new Dictionary<GemType, int>();
            List<(GameObject Object, Tuple<GemType, int, Renderer> Entry)> createdClones = ownedGemClones.GetOrCreateValue(layer);
            int positionIndex = 0;
            // Three or fewer gems sit 0.3 apart starting at -0.3, so they land at -0.3, 0 and 0.3.
            float maxXMagnitude = gemsCost.Count <= 3 ? 0.3f : 0.1f * stretchFactor + 0.2f;
            // More gems spread over 2 * maxXMagnitude in count - 1 gaps. For example, five gems
            // with stretchFactor 1 give 0.3 and 0.15, placing them at -0.3, -0.15, 0, 0.15 and
            // 0.3.
            float gemDistance = gemsCost.Count <= 3 ? 0.3f : 2.0f * maxXMagnitude / (gemsCost.Count - 1);
            foreach (GemType gem in gemsCost)
            {
                (string path, float yPosition) = gem switch
                {
                    GemType.Blue => (DiskPath + "Top/Gems/Gem_Blue", 0.36f),
                    GemType.Green => (DiskPath + "Bottom/Gems/Gem_Green", 0.39f),
                    GemType.Orange => (DiskPath + "Bottom/Gems/Gem_Orange", 0.41f),
                    _ => (null, 0f)
                };
                // Each known type clones a fixed source mesh at its own height. Other types map to
                // a null path and are skipped.
                GameObject sourceGem = path == null ? null : GetDiskCostPiece(card, path);
                // Skipped gems don't advance positionIndex, so later gems shift left while spacing
                // still counts the full filtered list.
                if (sourceGem == null || sourceGem.GetComponent<Renderer>() == null) continue;

                GameObject cost = UnityEngine.Object.Instantiate(sourceGem, upperGemContainer.transform);
                // Names are 1-based in placement order.
                cost.name = $"Gem_Cost_{positionIndex + 1}";
                // Height scales inversely with stretchFactor; for example, 2 gives 100.
                cost.transform.localScale = new Vector3(650f, 200 / stretchFactor, 450f);
                cost.transform.localEulerAngles = new Vector3(270, 90, 0);
                cost.transform.localPosition = new Vector3(-maxXMagnitude + gemDistance * positionIndex++, yPosition, 0);
                // Item2 numbers gems per type from 1. For example, two green gems get 1 and 2 even
                // with another type between them.
                cloneCountByGem.TryGetValue(gem, out int previousClones);
                cloneCountByGem[gem] = previousClones + 1;
                var entry = new Tuple<GemType, int, Renderer>(gem, previousClones + 1, cost.GetComponent<Renderer>());
                // The same entry instance goes to both lists, which RemoveGemCosts later matches
                // by renderer reference.
                createdClones.Add((cost, entry));
                costEntries.Add(entry);
            }
            return costEntries;
        }

        /// <summary>
        /// Destroys this layer's recorded clones, all of them or only those of gemType, and removes
        /// their entries from the layer's gem list.
        /// </summary>
        private static void RemoveGemCosts(RenderStatsLayer layer, GemType? gemType = null)
        {
            if (!ownedGemClones.TryGetValue(layer, out List<(GameObject Object, Tuple<GemType, int, Renderer> Entry)> clones)) return;
            List<Tuple<GemType, int, Renderer>> costEntries = getGemCostContainers(layer);
            List<GameObject> destroyedClones = null;
            // Walks backwards so RemoveAt leaves the unvisited indices valid.
            for (int index = clones.Count - 1; index >= 0; index--)
            {
                (GameObject clone, Tuple<GemType, int, Renderer> entry) = clones[index];
                // A live clone of a type other than gemType is kept. Dead clones are always
                // purged, whatever the filter.
                if (clone != null && gemType.HasValue && gemType.Value != entry.Item1) continue;
                costEntries.RemoveAll(gem => (object)gem?.Item3 == entry.Item3);
                clones.RemoveAt(index);
                if (clone != null) (destroyedClones ?? (destroyedClones = new List<GameObject>())).Add(clone);
            }
            if (destroyedClones == null)
                return;
            // Renderers are hidden first because Destroy takes effect only at the end of the
            // frame.
            foreach (GameObject clone in destroyedClones)
            {
                foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
                    renderer.enabled = false;
                UnityEngine.Object.Destroy(clone);
            }
        }

        private static System.Reflection.MethodInfo FindMethod(Type owner, string name, params Type[] parameters) => CommunityPatchCompatibility.FindDeclaredMethod(owner, name, parameters);

        /// <summary>
        /// The legacy shape means no GetDiskCostPiece(Card, string), and a
        /// GenerateSingleAdditionalCostContainer(Card, int) that returns GameObject.
        /// </summary>
        private static bool IsLegacy(Type owner) => FindMethod(owner, "GetDiskCostPiece", typeof(Card), typeof(string)) == null &&
            FindMethod(owner, "GenerateSingleAdditionalCostContainer", typeof(Card), typeof(int))?.ReturnType == typeof(GameObject);

        /// <summary>
        /// Resolves a static method on the renderer only when IsLegacy holds. Otherwise it returns
        /// null, which disables the patches that need it.
        /// </summary>
        private static System.Reflection.MethodInfo LegacyMethod(string name, params Type[] parameters)
        {
            Type owner = CommunityPatchCompatibility.FindType(Part3CardCostRender);
            var method = IsLegacy(owner) ? FindMethod(owner, name, parameters) : null;
            return method?.IsStatic == true ? method : null;
        }

        private static bool Prepare()
        {
            return TargetMethod() != null && PrepareContainers() && PrepareGems();
        }

        private static System.Reflection.MethodInfo TargetMethod()
        {
            return LegacyMethod("DisplayAlternateCostSingle", typeof(Card));
        }

        /// <summary>
        /// Skips the original entirely when the card or its Info is null.
        /// </summary>
        private static bool Prefix(Card __0)
        {
            return __0 != null && __0.Info != null;
        }

        /// <summary>
        /// Rewrites DisplayAlternateCostSingle. Energy-light lookups become null-tolerant, the gem
        /// list is no longer cleared, and missing gem costs skip their block instead of throwing.
        /// The cost callback region is replaced by a branch: costs that are native-only go to the
        /// energy lights after hiding old costs, and anything else jumps to the cost container
        /// code.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod, ILGenerator generator)
        {
            var code = instructions.ToList();
            Type renderer = __originalMethod.DeclaringType;
            if (!IsLegacy(renderer)) return code;
            var getPiece = FindMethod(renderer, "GetPiece", typeof(Card), typeof(string));
            var getCostContainers = FindMethod(renderer, "GetCostContainers", typeof(Card), typeof(int));
            var getGemCostContainers = FindMethod(renderer, "GetGemCostContainer", GemContainerParameters);
            var setActive = AccessTools.Method(typeof(GameObject), nameof(GameObject.SetActive));
            Type costType = renderer.GetNestedType("CustomCostRenderInfo");
            var containerConstructor = costType?.GetConstructor(new[] { typeof(string) });
            // Every WarnInvalidRender return comes before the first edit, so an unrecognized
            // method is returned unchanged.
            if (getPiece == null || getCostContainers == null || getGemCostContainers == null || containerConstructor == null || code.Count < 5) return WarnInvalidRender(code);
            Type costs = typeof(List<>).MakeGenericType(costType);
            var costCount = AccessTools.PropertyGetter(costs, "Count");
            var clearGems = AccessTools.Method(typeof(List<Tuple<GemType, int, Renderer>>), nameof(List<Tuple<GemType, int, Renderer>>.Clear));
            // Matches ldarg.0, ldstr EnergyLights, GetPiece, one value push, then SetActive. The
            // range keeps i - 2 and i + 2 inside the list.
            var diskPieceCalls = Enumerable.Range(2, code.Count - 4)
                .Where(i => code[i].Calls(getPiece) && LoadsString(code[i - 1], EnergyLights) && code[i - 2].IsLdarg(0) && code[i + 2].Calls(setActive))
                .ToArray();
            // The "Energy" string must be passed straight into the CustomCostRenderInfo(string)
            // constructor.
            int energyVisibility = code.FindIndex(item => LoadsString(item, "Energy"));
            // Expects GetCostContainers(this card, list.Count), with the card, the list local and
            // Count directly before the call.
            int legacyCostLoader = code.FindIndex(item => item.Calls(getCostContainers));
            if (diskPieceCalls.Length != 2 || energyVisibility < 0 || energyVisibility >= code.Count - 1 || !Equals(code[energyVisibility + 1].operand, containerConstructor) ||
                legacyCostLoader < 3 || !code[legacyCostLoader - 3].IsLdarg(0) || !code[legacyCostLoader - 2].IsLdloc() || !code[legacyCostLoader - 1].Calls(costCount))
                return WarnInvalidRender(code);

            int energyLightsStart = diskPieceCalls[0] - 2;
            Type costCallback = typeof(Action<,>).MakeGenericType(typeof(CardInfo), costs);
            // FindLastIndex searches backwards from just before the energy lights. A miss gives -1
            // + 1 = 0, which the next check rejects.
            int callbackStart = code.FindLastIndex(energyLightsStart - 1, item => item.operand is System.Reflection.MethodInfo method && method.Name == "Invoke" && method.DeclaringType == costCallback) + 1;
            int callbackEnd = energyLightsStart;
            // The replaced region must hold exactly two Count reads and no exception block
            // boundaries.
            if (callbackStart == 0 || callbackStart >= callbackEnd || code.GetRange(callbackStart, callbackEnd - callbackStart).Count(item => item.Calls(costCount)) != 2 ||
                code.Skip(callbackStart).Take(callbackEnd - callbackStart).Any(item => item.blocks.Count != 0)) return WarnInvalidRender(code);

            // The four First<CustomCostRenderInfo> calls after the container loader, each paired
            // with the gem list loader that follows it.
            int[] sourceFinds = Enumerable.Range(legacyCostLoader, code.Count - legacyCostLoader)
                .Where(i => code[i].operand is System.Reflection.MethodInfo method && method.DeclaringType == typeof(System.Linq.Enumerable) && method.Name == "First" && method.IsGenericMethod && method.GetGenericArguments()[0] == costType)
                .ToArray();
            int[] gemCostLoaders = Enumerable.Range(legacyCostLoader, code.Count - legacyCostLoader)
                .Where(i => code[i].Calls(getGemCostContainers))
                .ToArray();
            int unusedGemList = code.FindIndex(item => item.Calls(clearGems));
            if (sourceFinds.Length != 4 || gemCostLoaders.Length != sourceFinds.Length || unusedGemList <= gemCostLoaders.Last()) return WarnInvalidRender(code);
            var skipFinds = new Label[sourceFinds.Length];
            for (int index = 0; index < sourceFinds.Length; index++)
            {
                // The Leave target found before each loader's endfinally becomes the jump used
                // when a cost lookup finds nothing.
                int endFinally = code.FindIndex(gemCostLoaders[index], item => item.opcode == OpCodes.Endfinally);
                if (endFinally < 0 || sourceFinds[index] >= gemCostLoaders[index] || !code[sourceFinds[index] + 1].IsStloc()) return WarnInvalidRender(code);
                int leaveFind = code.FindLastIndex(endFinally, endFinally - gemCostLoaders[index], item => item.opcode == OpCodes.Leave || item.opcode == OpCodes.Leave_S);
                if (leaveFind < 0 || !(code[leaveFind].operand is Label beyondFind)) return WarnInvalidRender(code);
                skipFinds[index] = beyondFind;
            }
            foreach (int call in diskPieceCalls)
            {
                code[call].operand = AccessTools.Method(typeof(CommunityDiskCostPatch), nameof(GetDiskCostPiece));
                // A static call is used because a callvirt on a missing piece would throw.
                code[call + 2].opcode = OpCodes.Call;
                code[call + 2].operand = AccessTools.Method(typeof(CommunityDiskCostPatch), nameof(SetActiveIfPresent));
            }
            // Pop consumes the list reference that Clear would have taken, so the stack stays
            // balanced and the layer's gem list survives.
            code[unusedGemList].opcode = OpCodes.Pop;
            code[unusedGemList].operand = null;
            // Goes backwards so inserting two instructions doesn't shift the indexes still to be
            // visited.
            for (int index = sourceFinds.Length - 1; index >= 0; index--)
            {
                code[gemCostLoaders[index]].operand = AccessTools.Method(typeof(CommunityDiskCostPatch), nameof(GetOwnedGemCostContainers));
                int sourceFind = sourceFinds[index];
                // FindGemCost returns null where First would throw.
                code[sourceFind].operand = AccessTools.Method(typeof(CommunityDiskCostPatch), nameof(FindGemCost)).MakeGenericMethod(costType);
                // Reloads the stored result and leaves the block when it is null.
                code.InsertRange(sourceFind + 2, new[]
                {
                    LoadStoredLocal(code[sourceFind + 1]),
                    new CodeInstruction(OpCodes.Brfalse, skipFinds[index])
                });
            }
            // Holds the energy CustomCostRenderInfo, so its reference can be compared later.
            var nativeEnergy = generator.DeclareLocal(typeof(object));
            Label costContainerPath = generator.DefineLabel();
            // Target of the non-native branch: the start of the GetCostContainers call sequence.
            code[legacyCostLoader - 3].labels.Add(costContainerPath);
            var costListLoader = new CodeInstruction(code[legacyCostLoader - 2].opcode, code[legacyCostLoader - 2].operand);
            var callbackBody = code.GetRange(callbackStart, callbackEnd - callbackStart);
            var nativeCheck = new CodeInstruction(OpCodes.Ldarg_0);
            // Labels of the removed instructions move to the new first instruction, so existing
            // jumps into the region still land.
            nativeCheck.labels.AddRange(callbackBody.SelectMany(item => item.labels));
            code.RemoveRange(callbackStart, callbackBody.Count);
            // Branches on ShouldUseNativeCosts(card, costs list, nativeEnergy). True falls through
            // to HidePreviousCosts and then the energy lights, and false jumps to the container
            // path.
            code.InsertRange(callbackStart, new[] { nativeCheck, costListLoader, new CodeInstruction(OpCodes.Ldloc, nativeEnergy), CodeInstruction.Call(typeof(CommunityDiskCostPatch), nameof(ShouldUseNativeCosts)), new CodeInstruction(OpCodes.Brfalse, costContainerPath), new CodeInstruction(OpCodes.Ldarg_0), CodeInstruction.Call(typeof(CommunityDiskCostPatch), nameof(HidePreviousCosts)) });
            // Dup keeps the constructed object on the stack for its original use while a copy goes
            // into nativeEnergy.
            code.InsertRange(energyVisibility + 2, new[] { new CodeInstruction(OpCodes.Dup), new CodeInstruction(OpCodes.Stloc, nativeEnergy) });
            return code;
        }

        private static System.Collections.Generic.List<CodeInstruction> WarnInvalidRender(System.Collections.Generic.List<CodeInstruction> code)
        {
            Debug.LogWarning("3DRenderer: unrecognized Community Patch Disk cost renderer.");
            return code;
        }

        private static bool LoadsString(CodeInstruction instruction, string value) => instruction.opcode == OpCodes.Ldstr && Equals(instruction.operand, value);

        /// <summary>
        /// Turns a stloc into the matching ldloc, mapping the four short forms and otherwise
        /// reusing the operand.
        /// </summary>
        private static CodeInstruction LoadStoredLocal(CodeInstruction store)
        {
            if (store.opcode == OpCodes.Stloc_0) return new CodeInstruction(OpCodes.Ldloc_0);
            if (store.opcode == OpCodes.Stloc_1) return new CodeInstruction(OpCodes.Ldloc_1);
            if (store.opcode == OpCodes.Stloc_2) return new CodeInstruction(OpCodes.Ldloc_2);
            if (store.opcode == OpCodes.Stloc_3) return new CodeInstruction(OpCodes.Ldloc_3);
            return new CodeInstruction(OpCodes.Ldloc, store.operand);
        }

        /// <summary>
        /// Keys outside DiskPath are found under the card transform. Disk keys need a disk layer
        /// and are resolved relative to it, for example "Anim/CardBase/Top/Gems" as "Top/Gems".
        /// </summary>
        private static GameObject GetDiskCostPiece(Card card, string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;
            if (!key.StartsWith(DiskPath, StringComparison.Ordinal))
                return card.transform.Find(key)?.gameObject;
            if (!(card.StatsLayer is DiskRenderStatsLayer layer) || layer == null)
                return null;
            if (key == EnergyLights && layer.energyCells != null)
                return layer.energyCells.gameObject;
            return layer.transform.Find(key.Substring(DiskPath.Length))?.gameObject;
        }

        /// <summary>
        /// Empty costs are native, and so is a list whose single entry is the captured energy
        /// object. For example, [energy] is native-only, while [energy, gem] is not.
        /// </summary>
        private static bool IsNativeCostOnly(System.Collections.IList costs, object nativeEnergy) =>
            costs.Count == 0 || nativeEnergy != null && costs.Count == 1 && costs[0] == nativeEnergy;

        /// <summary>
        /// Also true when the disk has no upper gem container, since cloned gems would have nowhere
        /// to go.
        /// </summary>
        private static bool ShouldUseNativeCosts(Card card, System.Collections.IList costs, object nativeEnergy)
        {
            return IsNativeCostOnly(costs, nativeEnergy) || GetDiskCostPiece(card, UpperGemContainer) == null;
        }

        /// <summary>
        /// Clears all of this layer's clones and deactivates every cost container, working on a
        /// snapshot of the list.
        /// </summary>
        private static void HidePreviousCosts(Card card)
        {
            if (!(card.StatsLayer is DiskRenderStatsLayer layer))
                return;
            RemoveGemCosts(layer);
            foreach (GameObject container in getCostContainers(layer).ToArray())
                SetActiveIfPresent(container, false);
        }

        private static void SetActiveIfPresent(GameObject piece, bool active)
        {
            if (piece != null)
                piece.SetActive(active);
        }

        /// <summary>
        /// Behaves like FirstOrDefault but skips costs that are null, have a null CostId or have a
        /// missing container. The predicate is only called for non-null costs that have an id.
        /// </summary>
        private static T FindGemCost<T>(IEnumerable<T> costs, Func<T, bool> matches) where T : class
        {
            return costs.FirstOrDefault(cost => cost != null && GemCost<T>.GetId(cost) != null && matches(cost) && GemCost<T>.GetContainer(cost) != null);
        }
    }
}
