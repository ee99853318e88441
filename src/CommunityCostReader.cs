/*
 * Reads a card's cost breakdown (blood, bones, energy, gems, and custom costs with their amounts)
 * and cost icon textures from another plugin through reflection. The binding is built once, on
 * first access to Current. BindAvailable tries a single display-cost method first and falls back
 * to a legacy binding assembled from extension methods and a cost manager. Either binding is
 * wrapped in the same ReadCosts delegate, so callers see one shape. GetCustomTexture calls each
 * custom cost's own instance CostTexture method and caches the result per cost object and amount.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DiskCardGame.Patches {
	internal sealed class CommunityCostReader {
		/// <summary>
		/// Custom pairs each cost definition object with its amount; in the legacy binding a null
		/// playableCard selects the CardInfo preview values.
		/// </summary>
		private delegate (int Blood, int Bones, int Energy, IReadOnlyList<GemType> Gems, IEnumerable<(object Cost, int Amount)> Custom) ReadCosts(
			CardInfo info,
			PlayableCard playableCard);

		/// <summary>
		/// The binding result is kept for the process, including null when neither binding matched.
		/// </summary>
		private static readonly Lazy<CommunityCostReader> reader = new Lazy<CommunityCostReader>(BindAvailable);
		private readonly ReadCosts read;
		private readonly MethodInfo customTexture;
		/// <summary>
		/// Keyed weakly on each custom cost object, so an entry goes away when its object is
		/// collected; the inner dictionary maps amount to texture.
		/// </summary>
		private readonly ConditionalWeakTable<object, Dictionary<int, Texture2D>> customTextures = new ConditionalWeakTable<object, Dictionary<int, Texture2D>>();

		internal static CommunityCostReader Current => reader.Value;
		internal Func<string, Texture2D> GetTexture { get; }

		private CommunityCostReader(ReadCosts read, MethodInfo getTexture, MethodInfo customTexture) {
			this.read = read;
			this.customTexture = customTexture;
			// BindAvailable looks this method up with one string parameter, which matches
			// Func<string, Texture2D>; CreateDelegate throws if the parameters don't fit.
			GetTexture = (Func<string, Texture2D>)Delegate.CreateDelegate(typeof(Func<string, Texture2D>), getTexture);
		}

		/// <summary>
		/// Both bindings reuse the same texture lookup, and the three legacy types are only
		/// searched if the newer binding fails.
		/// </summary>
		private static CommunityCostReader BindAvailable() {
			MethodInfo getTexture = CommunityPatchCompatibility.FindMethod("CardCostRender", "GetTextureByName", typeof(string));
			MethodInfo getCosts = CommunityPatchCompatibility.FindMethod("CardCostRender", "GetDisplayCosts", typeof(CardInfo), typeof(PlayableCard));
			CommunityCostReader bound = Bind(getCosts, getTexture);
			if (bound != null)
				return bound;
			Type extensions = CommunityPatchCompatibility.FindPluginType("cyantist.inscryption.api", "InscryptionAPI.Card.CardExtensions");
			Type manager = CommunityPatchCompatibility.FindPluginType("cyantist.inscryption.api", "InscryptionAPI.CardCosts.CardCostManager");
			Type component = CommunityPatchCompatibility.FindPluginType("cyantist.inscryption.api", "InscryptionAPI.CardCosts.CustomCardCost");
			return BindLegacy(getTexture, extensions, manager, component);
		}

		internal static CommunityCostReader Bind(MethodInfo readCosts, MethodInfo getTexture) {
			// Both methods are invoked with a null target, so they must be static; the texture
			// method must return exactly Texture2D.
			if (readCosts?.IsStatic != true
					|| getTexture?.IsStatic != true
					|| getTexture.ReturnType != typeof(Texture2D))
				return null;

			// The return type is not known at compile time, so it is accepted by shape: five named
			// properties with exact types.
			Type result = readCosts.ReturnType;
			PropertyInfo blood = result.GetProperty("BloodCost");
			PropertyInfo bones = result.GetProperty("BonesCost");
			PropertyInfo energy = result.GetProperty("EnergyCost");
			PropertyInfo gems = result.GetProperty("GemsCost");
			PropertyInfo custom = result.GetProperty("CustomCosts");
			Type customType = custom?.PropertyType;
			if (blood?.PropertyType != typeof(int)
					|| bones?.PropertyType != typeof(int)
					|| energy?.PropertyType != typeof(int)
					|| gems?.PropertyType != typeof(IReadOnlyList<GemType>)
					|| customType == null
					|| !customType.IsGenericType
					|| customType.GetGenericTypeDefinition() != typeof(IReadOnlyList<>))
				return null;

			// The element is read as a tuple: Item1 is the cost definition and Item2 its int
			// amount, and the definition type must have an instance CostTexture.
			Type item = customType.GetGenericArguments()[0];
			FieldInfo definition = item.GetField("Item1");
			FieldInfo amount = item.GetField("Item2");
			MethodInfo customTexture = FindCustomTexture(definition?.FieldType);
			if (amount?.FieldType != typeof(int) || customTexture == null)
				return null;

			ReadCosts read = (info, playableCard) => {
				object costs = readCosts.Invoke(null, new object[] { info, playableCard });
				// Select is deferred, so definition and amount are read through reflection each
				// time Custom is enumerated, from the costs object fetched in this call.
				var payment = ((IEnumerable)custom.GetValue(costs)).Cast<object>().Select(value => (definition.GetValue(value), (int)amount.GetValue(value)));
				return (
					(int)blood.GetValue(costs),
					(int)bones.GetValue(costs),
					(int)energy.GetValue(costs),
					(IReadOnlyList<GemType>)gems.GetValue(costs),
					payment);
			};
			return new CommunityCostReader(read, getTexture, customTexture);
		}

		internal static CommunityCostReader BindLegacy(MethodInfo getTexture, Type extensions, Type manager, Type component) {
			if (getTexture?.IsStatic != true
					|| getTexture.ReturnType != typeof(Texture2D)
					|| extensions == null
					|| manager == null
					|| component == null)
				return null;

			// FullCardCost is the definition type: its instance CostTexture draws icons and its
			// CostName string is matched against card components.
			Type definition = manager.GetNestedType("FullCardCost");
			MethodInfo customTexture = FindCustomTexture(definition);
			FieldInfo definitionName = definition?.GetField("CostName");
			PropertyInfo componentName = component.GetProperty("CostName");
			MethodInfo allCosts = manager.GetProperty("AllCustomCosts")?.GetGetMethod();
			// previewCosts below must return this same List<FullCardCost> type.
			if (customTexture == null
					|| definitionName?.FieldType != typeof(string)
					|| componentName?.PropertyType != typeof(string)
					|| allCosts?.IsStatic != true
					|| allCosts.ReturnType != typeof(List<>).MakeGenericType(definition))
				return null;

			// Searches only the extensions type and returns null unless the method is static with
			// the exact return type, so any miss fails the whole binding.
			MethodInfo Find(string name, Type returns, params Type[] parameters) {
				MethodInfo method = CommunityPatchCompatibility.FindDeclaredMethod(extensions, name, parameters);
				return method?.IsStatic == true && method.ReturnType == returns ? method : null;
			}

			MethodInfo bloodCost = Find("BloodCost", typeof(int), typeof(PlayableCard));
			MethodInfo bonesCost = Find("BonesCost", typeof(int), typeof(PlayableCard));
			MethodInfo gemsCost = Find("GemsCost", typeof(List<GemType>), typeof(PlayableCard));
			MethodInfo liveCosts = Find("GetCustomCardCosts", typeof(List<>).MakeGenericType(component), typeof(Card));
			MethodInfo previewCosts = Find("GetCustomCosts", allCosts.ReturnType, typeof(CardInfo));
			MethodInfo liveAmount = Find("GetCustomCost", typeof(int), typeof(PlayableCard), definition);
			MethodInfo previewAmount = Find("GetCustomCost", typeof(int), typeof(CardInfo), definition);
			if (bloodCost == null || bonesCost == null || gemsCost == null
					|| liveCosts == null || previewCosts == null || liveAmount == null || previewAmount == null)
				return null;

			// Closed static delegates replace reflection Invoke for these three per-card reads.
			Func<PlayableCard, int> readBlood = (Func<PlayableCard, int>)Delegate.CreateDelegate(typeof(Func<PlayableCard, int>), bloodCost);
			Func<PlayableCard, int> readBones = (Func<PlayableCard, int>)Delegate.CreateDelegate(typeof(Func<PlayableCard, int>), bonesCost);
			Func<PlayableCard, List<GemType>> readGems = (Func<PlayableCard, List<GemType>>)Delegate.CreateDelegate(typeof(Func<PlayableCard, List<GemType>>), gemsCost);

			ReadCosts read = (info, playableCard) => {
				// A non-null playableCard selects live values from extension methods and card
				// components; null falls back to CardInfo fields and preview custom costs.
				bool live = playableCard != null;
				int blood = live ? readBlood(playableCard) : info.BloodCost;
				int bones = live ? readBones(playableCard) : info.BonesCost;
				int energy = live ? playableCard.EnergyCost : info.EnergyCost;
				List<GemType> gems = live ? readGems(playableCard) : info.GemsCost;
				object card = live ? playableCard : info;
				object fullCosts = (live ? liveCosts : previewCosts).Invoke(null, new object[] { card });
				IEnumerable<object> costs = ((IEnumerable)fullCosts).Cast<object>();
				// Live components carry only a CostName, so each maps to the first registered
				// definition with an equal name; an unmatched component becomes null and is
				// dropped by Where below.
				if (live) {
					var registered = ((IEnumerable)allCosts.Invoke(null, null)).Cast<object>();
					costs = costs.Select(cost => registered.FirstOrDefault(candidate => (string)definitionName.GetValue(candidate) == (string)componentName.GetValue(cost)));
				}
				// ToArray evaluates the amounts now, so the legacy Custom is a snapshot, unlike
				// Bind's deferred sequence.
				var payment = costs.Where(cost => cost != null)
					.Select(cost => (cost, (int)(live ? liveAmount : previewAmount).Invoke(null, new object[] { card, cost })))
					.ToArray();
				// The gems are copied into a new array before wrapping, so the returned list
				// shares no storage with the list that was read.
				return (blood, bones, energy, Array.AsReadOnly(gems.ToArray()), payment);
			};
			return new CommunityCostReader(read, getTexture, customTexture);
		}

		private static MethodInfo FindCustomTexture(Type definition) {
			// CostTexture must be an instance method, because it is invoked on the cost object
			// with the amount, card info and playable card.
			MethodInfo method = CommunityPatchCompatibility.FindDeclaredMethod(definition, "CostTexture", typeof(int), typeof(CardInfo), typeof(PlayableCard));
			return method?.IsStatic == false && method.ReturnType == typeof(Texture2D) ? method : null;
		}

		internal (int Blood, int Bones, int Energy, IReadOnlyList<GemType> Gems, IEnumerable<(object Cost, int Amount)> Custom) Read(
				CardInfo info,
				PlayableCard playableCard) => read(info, playableCard);

		/// <summary>
		/// A null cost yields null. A cache hit depends only on the cost object and amount; info
		/// and playableCard are used only when rendering anew.
		/// </summary>
		internal Texture2D GetCustomTexture((object Cost, int Amount) entry, CardInfo info, PlayableCard playableCard) {
			(object cost, int amount) = entry;
			if (cost == null)
				return null;
			Dictionary<int, Texture2D> cache = customTextures.GetOrCreateValue(cost);
			// Unity's == treats a destroyed texture as null, so a destroyed cache entry is
			// rendered again.
			if (cache.TryGetValue(amount, out Texture2D texture) && texture != null)
				return texture;
			texture = (Texture2D)customTexture.Invoke(cost, new object[] { amount, info, playableCard });
			// A null result is not cached and removes any stale entry, so the next call tries
			// again.
			if (texture != null)
				cache[amount] = texture;
			else
				cache.Remove(amount);
			return texture;
		}
	}
}
