// Stand-in for the game (Assembly-CSharp): the finale's wizard portrait content (portrait slots,
// 3D portraits, projectile) built in code and registered in Resources.
using System.Collections.Generic;
using UnityEngine;

namespace DiskCardGame
{
    public static partial class GameContent
    {
        private const string Finale = "Prefabs/FinaleMagnificus/";
        // The hand bone under a MageAnim model's root (the plug-in's MagePortraitMotion looks it up).
        private const string MageHand = "000/Bip01/Bip01Pelvis/Bip01Spine/Bip01Spine1/Bip01Neck/Bip01RClavicle/Bip01RUpperArm/Bip01RForearm/Bip01RHand";

        private static void RegisterPortraits()
        {
            // The projectile and the portraits below are made of empty meshes and blank materials,
            // where the game's finale prefabs carry real models and art.
            GameObject projectile = Prefab(Finale + "Wizard3DProjectile", Part("Wizard3DProjectile", null).gameObject);
            projectile.transform.localScale = Vector3.one * 0.2f;
            // A mage with a hand (MageAnim), a plain portrait, and the glitched one for the rest.
            Portrait(GreenMage, new RuntimeAnimatorController("MageAnim"), MageHand, projectile);
            Portrait(OrangeMage, new RuntimeAnimatorController("WizardAnim"), null, projectile);
            Portrait("Glitched", new RuntimeAnimatorController("GlitchedAnim"), null, projectile);
            Prefab(Finale + "3DPortraitSlots", PortraitSlots());
        }

        private static void Portrait(string name, RuntimeAnimatorController controller, string hand, GameObject projectile)
        {
            WizardBattle3DPortrait portrait = Obj<WizardBattle3DPortrait>("Wizard3DPortrait_" + name);
            Transform model = Obj("Model", portrait.transform).transform;
            portrait.anim = model.gameObject.AddComponent<Animator>();
            portrait.anim.runtimeAnimatorController = controller;
            Transform bone = model;
            foreach (string part in (hand ?? "Body").Split('/'))
                bone = Obj(part, bone, new Vector3(0f, 0.1f, 0f)).transform;
            Part("Mesh", model, new Vector3(0f, 0.5f, 0f));
            portrait.projectileSpawnPoint = Obj("ProjectileSpawnPoint", portrait.transform, new Vector3(0f, 0.8f, 0.2f)).transform;
            portrait.impactPoint = Obj("ImpactPoint", portrait.transform, new Vector3(0f, 0.6f, 0f)).transform;
            portrait.projectilePrefab = projectile;
            Prefab(Finale + portrait.name, portrait.gameObject);
        }

        // Four portrait slots a side (fewer than a board's card slots), spaced as card slots are.
        private static GameObject PortraitSlots()
        {
            WizardPortraitSlotManager manager = Obj<WizardPortraitSlotManager>("3DPortraitSlots");
            List<Mesh> numbers = new List<Mesh>();
            for (int i = 0; i < 10; i++)
                numbers.Add(new Mesh { name = "Number_" + i });
            foreach (bool player in new[] { true, false })
            {
                Transform side = Obj(player ? "PlayerSlots" : "OpponentSlots", manager.transform).transform;
                for (int i = 0; i < 4; i++)
                {
                    WizardBattlePortraitSlot slot = PortraitSlot(i, side, player ? -1.6f : 1.6f, numbers);
                    (player ? manager.playerSlots : manager.opponentSlots).Add(slot);
                    manager.slotBorderRenderers.Add(slot.transform.Find("Border").GetComponent<Renderer>());
                }
            }
            return manager.gameObject;
        }

        private static WizardBattlePortraitSlot PortraitSlot(int index, Transform parent, float z, List<Mesh> numbers)
        {
            WizardBattlePortraitSlot slot = Obj<WizardBattlePortraitSlot>("PortraitSlot_" + index, parent, new Vector3((index - 1.5f) * 1.6f, 0f, z));
            Part("Border", slot.transform).transform.localScale = new Vector3(1f, 1.5f, 1f);
            slot.numberMeshes.AddRange(numbers);

            slot.statsPanelParent = Obj("StatsPanel", slot.transform, new Vector3(0f, 0.1f, -0.9f), false).transform;
            slot.attackNumber = Part("Attack", slot.statsPanelParent, new Vector3(-0.3f, 0f, 0f)).GetComponent<MeshFilter>();
            slot.healthNumber = Part("Health", slot.statsPanelParent, new Vector3(0.3f, 0f, 0f)).GetComponent<MeshFilter>();
            for (int i = 0; i < 3; i++)
                slot.abilityIconRenderers.Add(Part("AbilityIcon_" + i, slot.statsPanelParent, new Vector3((i - 1) * 0.3f, 0f, -0.3f)));

            slot.queueCardParent = Obj("QueueCard", slot.transform, new Vector3(0f, 0.5f, 0f), false).transform;
            slot.queueCard = slot.queueCardParent.gameObject.AddComponent<Card>();
            slot.queueCardAnim = slot.queueCardParent.gameObject.AddComponent<Animator>();
            Part("QueueCardFrame", slot.queueCardParent);

            slot.glowSlotParent = Obj("GlowSlot", slot.transform, default, false).transform;
            slot.glowSlotParticles = Particles("GlowParticles", slot.glowSlotParent);
            for (int i = 0; i < 4; i++)
                slot.glowEdgeRenderers.Add(Part("GlowEdge_" + i, slot.glowSlotParent));

            slot.projectileSmoke = Particles("ProjectileSmoke", slot.transform);
            slot.projectileDust = Particles("ProjectileDust", slot.transform);
            return slot;
        }
    }
}
