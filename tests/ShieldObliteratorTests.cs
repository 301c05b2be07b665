/*
 * Covers the shield and the obliterator. The shield's field pushes a hostile creature back to its
 * edge, destroys incoming projectiles including very fast ones, and lets players and tamed
 * creatures through; the obliterator has a fuse, a blast area and an aftermath. Fire places a bare
 * Projectile at a point with a fixed velocity.
 */
using System.Linq;
using Artificer.Example;
using UnityEngine;
using Xunit;

namespace Artificer.Tests
{
    public class ShieldObliteratorTests
    {
        private static Projectile Fire(Vector3 from, Vector3 velocity)
        {
            var projectile = new GameObject("bolt").AddComponent<Projectile>();
            projectile.transform.position = from; projectile.m_vel = velocity;
            return projectile;
        }

        [Fact]
        public void ShieldHoldsACreatureAtItsEdgeAndDestroysAProjectile()
        {
            var world = new World(creatureDistance: 10);
            var shield = world.Deploy(3, 2);
            Assert.False(shield.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == "Bubble").enabled);
            // A field scale of 14.5 puts the edge 7.25 from the centre, which is the distance the
            // creature is held at below.
            Assert.Equal(14.5f, shield.GetComponentsInChildren<Transform>().Single(t => t.name == "Artificer shield field").lossyScale.x);
            var projectile = Fire(new Vector3(0, 1, 15), new Vector3(0, 0, -10));
            World.Run(8f);
            Assert.InRange(Vector3.Distance(world.Creature.transform.position, shield.transform.position), 7.25f, 7.4f);
            Assert.True(projectile == null);
        }

        [Fact]
        public void ShieldLetsPlayersAndTamedCreaturesPassAndCatchesFastProjectiles()
        {
            var world = new World(creatureDistance: 40);
            world.Deploy(3, 2);
            var tamed = Play.Creature(new Vector3(0, 0, 12), tamed: true);
            tamed.gameObject.AddComponent<Walker>();
            // At 600 m/s each bolt moves a long way in one step, yet the one through the field is
            // still caught. The one 9 m to the side passes outside the 7.25 edge and survives.
            var through = Fire(new Vector3(0, 1, 14), new Vector3(0, 0, -600));
            var past = Fire(new Vector3(9, 1, 14), new Vector3(0, 0, -600));
            World.Run(8f);
            world.Player.transform.position = new Vector3(0, 0, 12);
            World.Run(.2f);
            Assert.True(tamed.transform.position.z < 2);
            // The player placed inside the field stays where it was put.
            Assert.Equal(12f, world.Player.transform.position.z);
            Assert.True(through == null);
            Assert.True(past != null);
        }

        [Fact]
        public void ObliteratorDetonatesAfterItsFuse()
        {
            var world = new World(creatureDistance: 4);
            Object.Destroy(world.Creature.GetComponent<Walker>());
            var far = Play.Creature(World.Target + new Vector3(12, 0, 0));
            var obliterator = world.Deploy(4, 3);
            Assert.Equal("Obliterator charging! Clear the marked area!", world.Player.m_messages[^1]);
            // The marked area is drawn as a line of 65 positions.
            Assert.Equal(65, obliterator.GetComponentInChildren<LineRenderer>().positionCount);
            world.Player.transform.position = new Vector3(0, 0, -6);
            World.Run(10.1f);
            // After the 10 s fuse the nearby creature is dead, while the one 12 m from the target
            // keeps its 300 health.
            Assert.True(world.Creature.IsDead());
            Assert.Equal(300f, far.m_health);
            Assert.True(world.Tree == null && world.Rock == null && world.Wall == null);
            Assert.Equal(.5f, Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Single(t => t.name == "ArtificerObliteratorCrater").localScale.x);
            Assert.True(Play.Exists("fx_incinerator_lightning(Clone)"));
            var strike = Object.FindObjectsByType<ArtificerLightning>(FindObjectsSortMode.None).Single();
            Assert.Equal(21, strike.GetComponent<LineRenderer>().positionCount);
            // The lightning is a 21-point line whose last point stands 55 high.
            Assert.Equal(55f, strike.GetComponent<LineRenderer>().positions[20].y);
            Assert.Contains(strike.GetComponent<AudioSource>().played, p => p.clip.name == "incinerator_thunder");
            World.Run(1.5f);
            Assert.Null(World.Contraption);
            // 1.5 s later the contraption is gone and a single particle system remains, holding
            // 100 particles.
            Assert.Equal(100, Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None).Single().particleCount);
        }
    }
}
