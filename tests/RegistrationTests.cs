/*
 * Checks what loading the plugin registers: the contraption prefabs, the pack recipes, the armour
 * pieces with their set effect, and the crossbow. It also checks that destroying the plugin takes
 * its three bonuses away again.
 */
using System.Linq;
using Artificer.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Artificer.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public void LoadedPluginRegistersContraptionsPacksArmourAndCrossbow()
        {
            new World();
            foreach (var kind in ArtificerPlugin.Kinds)
            {
                var summon = Game.GetPrefab("ArtificerSummon" + kind);
                // Each contraption prefab is kept inactive and carries a network view and an
                // ArtificerSummon.
                Assert.False(summon.activeSelf);
                Assert.NotNull(summon.GetComponent<ZNetView>());
                Assert.NotNull(summon.GetComponent<ArtificerSummon>());
            }
            foreach (var pack in ArtificerPlugin.PackNames)
                Assert.Equal("piece_artisanstation", Game.Recipes.Single(r => r.m_item.name == pack).m_craftingStation);
            var trapRecipe = Game.Recipes.Single(r => r.m_item.name == "ArtificerPackTrap");
            Assert.Equal(new[] { ("BlackMetal", 10), ("Iron", 10), ("Wood", 20) }, trapRecipe.m_resources.Select(r => (r.item, r.amount)));
            var armour = ArtificerPlugin.GearNames.SelectMany(set => new[] { "Hood", "Tunic", "Trousers" }.Select(slot => Game.GetPrefab(set + slot))).ToArray();
            // Twelve hood, tunic and trousers prefabs across the gear sets must exist as items.
            Assert.Equal(12, armour.Count(a => a != null && a.GetComponent<ItemDrop>() != null));
            var hood = Game.GetPrefab("ArtificerAshHood").GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("ArtificerAsh", hood.m_setName);
            Assert.Equal(3, hood.m_setSize);
            Assert.Equal("Cinderwright's Gear", hood.m_setStatusEffect.m_name);
            Assert.Contains(hood.m_setStatusEffect, Game.StatusEffects);
            Assert.Equal(150f, Game.GetPrefab("ArtificerCrossbow").GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_pierce);
        }

        [Fact]
        public void DestroyingThePluginUnpatchesItsThreeBonuses()
        {
            var world = new World();
            world.Wear(3);
            var crossbow = world.Give("ArtificerCrossbow");
            // At tier 3 the reload is 4 / 1.6 = 2.5 s, a 60% speed-up.
            Assert.Equal((50f, 1.5f, 2.5f), Play.Bonuses(world, crossbow));
            Object.Destroy(Object.FindObjectsByType<ArtificerPlugin>(FindObjectsSortMode.None).Single().gameObject);
            // Object.Destroy takes effect at the end of the frame, so one frame is run before the
            // bonuses are read back.
            Host.Frame(World.Step);
            Assert.Equal((0f, 1f, 4f), Play.Bonuses(world, crossbow));
        }
    }
}
