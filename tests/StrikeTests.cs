/*
 * Tests deploy contraptions from a fresh World next to a creature that starts at 300 health. Each
 * test advances simulated time with World.Run or a single Host.Frame of World.Step. It then checks
 * the creature's health, last attacker and stagger, values stored on the contraption's ZDO, and
 * its animation and transform state.
 */
using System.Linq;
using Artificer.Example;
using UnityEngine;
using Xunit;

namespace Artificer.Tests
{
    public class StrikeTests
    {
        [Fact]
        public void TrapStrikesOnceForSeventyFiveThenGoes()
        {
            var world = new World(creatureDistance: 1.5f);
            var trap = world.Deploy(0, 0);
            var arm = trap.GetComponentsInChildren<MeshFilter>().Single(m => m.sharedMesh.name == "Arm1").transform;
            // The trap's arm starts more than 60 degrees from identity rotation and must be within
            // 1 degree of it after striking.
            Assert.True(Quaternion.Angle(arm.localRotation, Quaternion.identity) > 60);
            World.Run(.32f);
            // 300 minus one 75-point strike leaves 225.
            Assert.Equal(225f, world.Creature.m_health);
            Assert.Same(world.Player, world.Creature.m_lastAttacker);
            Assert.True(world.Creature.m_staggerDirection.z > .9f);
            Assert.True(Play.Zdo(trap).GetBool("artificer_fired"));
            Assert.True(Quaternion.Angle(arm.localRotation, Quaternion.identity) < 1);
            // After a further second the trap is gone and health is unchanged, so it struck only
            // once.
            World.Run(1f);
            Assert.Null(World.Contraption);
            Assert.Equal(225f, world.Creature.m_health);
        }

        [Fact]
        public void TwigStrikesEveryOnePointEightSeconds()
        {
            var world = new World(creatureDistance: 1);
            var twig = world.Deploy(1, 0);
            World.Run(2f);
            // Two 50-point strikes take 300 to 200, so the first strike at a 1.8 s interval must
            // land almost at once to fit two into 2 s.
            Assert.Equal(200f, world.Creature.m_health);
            Assert.Equal(2, Play.Zdo(twig).GetInt("artificer_twig_attack"));
            Assert.Equal("Attack", twig.GetComponentInChildren<Animator>().state);
        }

        [Fact]
        public void BallistaTurnsToAndHitsACreatureTwentyMetresAway()
        {
            var world = new World(creatureDistance: 20);
            world.Creature.transform.position = new Vector3(20, 0, 3);
            // Removing the Walker keeps the creature fixed at (20, 0, 3).
            Object.Destroy(world.Creature.GetComponent<Walker>());
            var ballista = world.Deploy(2, 1);
            var head = ballista.GetComponentsInChildren<Transform>().Single(t => t.name == "ArtificerTurretHead");
            Assert.NotNull(head.GetComponentsInChildren<Transform>().SingleOrDefault(t => t.name == "Neck"));
            Host.Frame(World.Step);
            // A single frame is enough for the first 120-point shot.
            Assert.Equal(180f, world.Creature.m_health);
            Assert.Equal(1, Play.Zdo(ballista).GetInt("artificer_reload_serial"));
            Assert.True(Play.Exists("fx_turret_fire(Clone)"));
            World.Run(.6f);
            // A yaw of about 90 degrees points the head along +x toward the creature.
            Assert.InRange(head.eulerAngles.y, 89f, 91f);
            World.Run(2.2f);
            // A second shot within the following 2.8 s takes 180 to 60.
            Assert.Equal(60f, world.Creature.m_health);
        }

        [Fact]
        public void ContraptionsTargetOnlyTheNearestHostileWhileTheirOwnerIsLoaded()
        {
            var world = new World(creatureDistance: 40);
            // These creatures are tamed or belong to the AnimalsVeg, Dverger or Players factions,
            // and each must stay at 300 health.
            var ignored = new[]
            {
                Play.Creature(new Vector3(1, 0, 3), tamed: true),
                Play.Creature(new Vector3(-1, 0, 3), Character.Faction.AnimalsVeg),
                Play.Creature(new Vector3(1.5f, 0, 4), Character.Faction.Dverger),
                Play.Creature(new Vector3(-1.5f, 0, 4), Character.Faction.Players),
            };
            var far = Play.Creature(new Vector3(3, 0, 3));
            // From the origin, near is √13 ≈ 3.61 m away and far is √18 ≈ 4.24 m away.
            var near = Play.Creature(new Vector3(-2, 0, 3));
            world.Deploy(1, 0);
            World.Run(.5f);
            Assert.Equal(250f, near.m_health);
            Assert.All(ignored.Append(far), c => Assert.Equal(300f, c.m_health));

            world = new World(creatureDistance: 40);
            world.Deploy(1, 0);
            // With the owner destroyed, a creature placed beside World.Target keeps full health
            // for 2 s.
            Object.Destroy(world.Player.gameObject);
            Host.Frame(World.Step);
            world.Creature.transform.position = World.Target + Vector3.forward;
            World.Run(2f);
            Assert.Equal(300f, world.Creature.m_health);
        }
    }
}
