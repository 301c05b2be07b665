/*
 * Checks the armour sets against a fresh World in each test: which worn set counts, what eitr,
 * regeneration and crossbow reload bonuses a complete set gives, how hoods and tunics are
 * recoloured, and how armour values, tooltips and recipes are filled in at registration.
 * Play.Bonuses reads the bonuses as a tuple of extra eitr, regeneration multiplier and loading
 * time in seconds.
 */
using System.Linq;
using Artificer.Example;
using UnityEngine;
using Xunit;

namespace Artificer.Tests
{
    public class ArmourTests
    {
        [Fact]
        public void CompleteSetGivesEitrRegenerationAndCrossbowBonuses()
        {
            var world = new World();
            var crossbow = world.Give("ArtificerCrossbow");
            // Without armour there is no extra eitr, the regeneration multiplier is 1 and the
            // crossbow loads in its plain 4 s.
            Assert.Equal((0f, 1f, 4f), Play.Bonuses(world, crossbow));
            world.Wear(2);
            // With the tier 2 set worn, eitr rises by 50 and regeneration is multiplied by 1.5.
            // The reload is 40% faster, so 4 s becomes 4 / 1.4, about 2.86 s.
            Assert.Equal((50f, 1.5f, 4f / 1.4f), Play.Bonuses(world, crossbow));
            var bow = world.Give("CrossbowArbalest");
            bow.m_shared.m_skillType = Skills.SkillType.Bows;
            // A weapon whose skill type is Bows keeps its 4 s load under the same set, so the
            // reload bonus does not reach it.
            Assert.Equal(4f, bow.GetWeaponLoadingTime());

            world = new World();
            world.Wear(0);
            // The tier 0 set gives the same eitr and regeneration but leaves the 4 s load, so only
            // a higher tier speeds up the reload.
            Assert.Equal((50f, 1.5f, 4f), Play.Bonuses(world, world.Give("ArtificerCrossbow")));
        }

        [Fact]
        public void HighestCompleteWornSetCounts()
        {
            var world = new World();
            Assert.Equal(-1, ArtificerPlugin.EquippedTier(world.Player));
            world.Give("ArtificerNorthHood"); world.Give("ArtificerNorthTunic");
            world.Give("ArtificerAshHood"); world.Give("ArtificerAshTrousers"); world.Give("ArtificerMistTunic");
            // Pieces that are only carried, even from several sets, do not count.
            Assert.Equal(-1, ArtificerPlugin.EquippedTier(world.Player));
            world.Wear(0);
            world.Wear(1);
            // With sets 0 and 1 both complete, the higher tier is reported.
            Assert.Equal(1, ArtificerPlugin.EquippedTier(world.Player));
            world.Player.GetInventory().GetAllItems().First(i => i.m_shared.m_setName == "ArtificerMist" && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet).m_equipped = false;
            // Unequipping the Mist helmet breaks the tier 1 set, so the tier 0 set, which is still
            // complete, is reported.
            Assert.Equal(0, ArtificerPlugin.EquippedTier(world.Player));
        }

        [Fact]
        public void HoodsAndTunicsTurnOrangeByTheirRules()
        {
            var green = new Color32(60, 140, 50, 200); var red = new Color32(170, 40, 30, 255);
            // Every item texture is painted with a 2 by 2 pattern of green and red before the
            // prefabs load, so the recolouring acts on known pixels.
            new World(beforePrefabsLoaded: () =>
            {
                foreach (var item in Game.Items)
                {
                    var texture = (Texture2D)item.GetComponentInChildren<Renderer>().sharedMaterial.GetTexture("_MainTex");
                    texture.SetPixels32(new[] { green, red, green, red }); texture.Apply();
                }
            });
            Color32[] Pixels(string item) => ((Texture2D)Game.GetPrefab(item).GetComponentInChildren<Renderer>().sharedMaterial.GetTexture("_MainTex")).GetPixels32();
            // A pixel counts as orange when its hue is within 0.01 of 0.075, about 27 degrees. It
            // must also keep the brightness and alpha of the pixel it replaced, and the green
            // alpha of 200 gives that alpha check something to catch.
            bool Orange(Color32 pixel, Color32 was)
            {
                Color.RGBToHSV(pixel, out var h, out _, out var v); Color.RGBToHSV(was, out _, out _, out var wasV);
                return Mathf.Abs(h - .075f) < .01f && Mathf.Abs(v - wasV) < .01f && pixel.a == was.a;
            }
            // Each set's tunic and the Mist hood turn only the green pixel orange and keep the red
            // one.
            foreach (var tunic in ArtificerPlugin.GearNames.Select(set => Pixels(set + "Tunic")).Append(Pixels("ArtificerMistHood")))
                Assert.True(Orange(tunic[0], green) && tunic[1].Equals(red));
            var hood = Pixels("ArtificerAshHood");
            // The Ash hood turns both colours orange.
            Assert.True(Orange(hood[0], green) && Orange(hood[1], red));
            Assert.Equal(new[] { green, red, green, red }, Pixels("ArtificerAshTrousers"));
            Assert.Equal(new[] { green, red, green, red }, Pixels("HelmetCelebration"));
            Assert.StartsWith("ArtificerOrange_", Game.GetPrefab("ArtificerAshHood").GetComponentInChildren<Renderer>().sharedMaterial.name);
        }

        [Fact]
        public void ArmourRegistrationCopiesReferenceArmourAndLogsMissingOnes()
        {
            var log = new System.IO.StringWriter(); var console = System.Console.Out;
            // Console output is captured so the plugin's log can be read. The finally block
            // restores it even if building the World throws.
            System.Console.SetOut(log);
            ItemDrop.ItemData.SharedData Shared(string item) => Game.GetPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared;
            // Before registration, one reference item is removed and another reference's armour is
            // raised to 31. This checks that missing references are logged and that values are
            // read from the prefabs as they stand then.
            try { new World(beforePrefabsLoaded: () => { Game.Items.Remove(Game.GetPrefab("HelmetLox")); Shared("ArmorDeepNorthMediumlegs").m_armor = 31; }); }
            finally { System.Console.SetOut(console); }
            Assert.Contains("[Error  :Artificer] Armour reference missing: HelmetLox", log.ToString());
            Assert.Equal(22f, Shared("ArtificerMistTunic").m_armor);
            // The North trousers carry the 31 set just before, so their armour is copied from the
            // reference at registration.
            Assert.Equal(31f, Shared("ArtificerNorthTrousers").m_armor);
            var effect = Shared("ArtificerAshHood").m_setStatusEffect;
            Assert.Equal("+50 maximum Eitr\n+50% Eitr regeneration\nUnlocks shield and earlier packs\n+40% crossbow reload speed\n", effect.m_tooltip);
            Assert.Same(Shared("ArtificerAshHood").m_icons[0], effect.m_icon);
            Assert.Equal(new[] { ("FlametalNew", 16), ("AskHide", 8), ("LinenThread", 6) }, Game.Recipes.Single(r => r.m_item.name == "ArtificerAshTunic").m_resources.Select(r => (r.item, r.amount)));
        }

        [Fact]
        public void CrossbowIsCraftedAtTheArtisanStation()
        {
            new World();
            var recipe = Game.Recipes.Single(r => r.m_item.name == "ArtificerCrossbow");
            Assert.Equal("piece_artisanstation", recipe.m_craftingStation);
            Assert.Equal(new[] { ("BlackMetal", 20), ("LinenThread", 15), ("FineWood", 20), ("Iron", 10) }, recipe.m_resources.Select(r => (r.item, r.amount)));
            Assert.Equal(150f, recipe.m_item.m_itemData.m_shared.m_damages.m_pierce);
            // CrossbowArbalest keeps 0 pierce, so the 150 is set on the Artificer crossbow alone.
            Assert.Equal(0f, Game.GetPrefab("CrossbowArbalest").GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_pierce);
        }
    }
}
