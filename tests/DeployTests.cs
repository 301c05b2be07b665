/*
 * Exercises deploying contraption packs by attacking: a ballista placement and what it records,
 * the reasons a deploy is refused without spending anything, and the one-shield limit. The refusal
 * helper takes an index into ArtificerPlugin.PackNames and the armour tier to wear.
 */
using Artificer.Example;
using UnityEngine;
using Xunit;

namespace Artificer.Tests
{
    public class DeployTests
    {
        [Fact]
        public void BallistaDeploysAtTheAimedPointAndSpendsItsCost()
        {
            var world = new World(creatureDistance: 40);
            var summon = world.Deploy(2, 1);
            // The remaining stamina and eitr pin down the ballista pack's cost against the World's
            // starting pools.
            Assert.Equal(84f, world.Player.GetStamina());
            Assert.Equal(125f, world.Player.GetEitr());
            Assert.True(summon.gameObject.activeSelf);
            Assert.True(Vector3.Distance(World.Target, summon.transform.position) < .01f);
            Assert.Equal(world.Player.GetPlayerID(), Play.Zdo(summon).GetLong("artificer_owner"));
            // The owner's player ID and a 60 s lifetime are stored on the contraption's ZDO.
            Assert.Equal(60f, Play.Zdo(summon).GetFloat("artificer_remaining"));
            Assert.Contains("place", world.Player.GetComponent<ZSyncAnimation>().m_triggers);
            Assert.True(Play.Exists("fx_piece_turret_placed(Clone)"));
            // The first message shown is the pack's ready prompt.
            Assert.Equal("Ballista pack ready: attack to deploy", world.Player.m_messages[0]);
        }

        [Fact]
        public void RefusedDeploysSpendNothing()
        {
            // Builds a World with the given tier worn and pack held, runs one frame, applies the
            // extra setup and then attacks. It checks that no contraption appears and that neither
            // pool changes; a null message skips the message check.
            void Refused(int kind, int tier, string message, System.Action<World> before = null)
            {
                var world = new World(creatureDistance: 40);
                world.Wear(tier);
                world.Give(ArtificerPlugin.PackNames[kind]);
                Host.Frame(World.Step);
                before?.Invoke(world);
                var (stamina, eitr) = (world.Player.GetStamina(), world.Player.GetEitr());
                world.Attack();
                Assert.Null(World.Contraption);
                Assert.Equal(eitr, world.Player.GetEitr());
                Assert.Equal(stamina, world.Player.GetStamina());
                if (message != null) Assert.Equal(message, world.Player.m_messages[^1]);
            }
            Refused(2, 0, "Requires the complete Runewright's Gear armour set");
            // The ballista pack is refused both with tier 0 and with no set (-1), while tier 1
            // succeeds in the test above.
            Refused(2, -1, "Requires the complete Runewright's Gear armour set");
            Refused(4, 3, null, w => w.Player.m_eitr = 124);
            // Too little eitr for the obliterator flashes the eitr bar once. Too little stamina
            // flashes the stamina bar instead, and the (0, 1) shows the counts start again with
            // each World.
            Assert.Equal((1, 0), (Hud.instance.m_eitrFlashes, Hud.instance.m_staminaFlashes));
            Refused(0, 0, null, w => w.Player.m_stamina = 11);
            Assert.Equal((0, 1), (Hud.instance.m_eitrFlashes, Hud.instance.m_staminaFlashes));
            // Aiming upward from the camera finds no surface in reach.
            Refused(1, 0, "Aim at terrain or a building within 5 m", w => w.Aim(w.Camera.transform.position + Vector3.up));
            Refused(1, 0, "Aim closer to deploy", w => w.Aim(new Vector3(0, 0, 8)));
            // With the inventory open the attack is ignored without a message.
            Refused(1, 0, null, w => InventoryGui.m_open = true);
        }

        [Fact]
        public void OnlyOneShieldAndNoDeployOntoAContraption()
        {
            var world = new World(creatureDistance: 40);
            Assert.NotNull(world.Deploy(3, 2));
            world.Aim(new Vector3(-2, 0, 2));
            world.Attack();
            Assert.Equal("Only one shield at a time", world.Player.m_messages[^1]);
            Assert.Equal(100f, world.Player.GetEitr());
            world.Give(ArtificerPlugin.PackNames[1]);
            world.Aim(new Vector3(0, 0, 4.2f));
            world.Attack();
            // Aiming onto the shield contraption is refused like aiming at nothing.
            Assert.Equal("Aim at terrain or a building within 5 m", world.Player.m_messages[^1]);
            world.Aim(new Vector3(-2, 0, 2));
            world.Attack();
            Assert.Equal(2, Object.FindObjectsByType<ArtificerSummon>(FindObjectsSortMode.None).Length);
        }
    }
}
