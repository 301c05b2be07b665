/*
 * Follows contraptions from deploy to removal: expiry at the end of their lifetime, dismantling by
 * the owner and the cases where it is refused. It also covers a copy whose ZDO another peer owns,
 * which only mirrors that ZDO's timer, attack and removing values.
 */
using Artificer.Example;
using UnityEngine;
using Xunit;

namespace Artificer.Tests
{
    public class LifetimeTests
    {
        [Fact]
        public void TwigExpiresAfterSixtySecondsAndBreaks()
        {
            var world = new World(creatureDistance: 40);
            var twig = world.Deploy(1, 0);
            World.Run(59.9f);
            // Just before 60 s a fraction of a second remains; the range allows for the frame
            // step.
            Assert.InRange(Play.Zdo(twig).GetFloat("artificer_remaining"), .01f, .4f);
            Assert.False(Play.Zdo(twig).GetBool("artificer_removing"));
            World.Run(.2f);
            // Past 60 s the timer stays at 0 and the twig breaks into fragments with both
            // destruction effects.
            Assert.Equal(0f, Play.Zdo(twig).GetFloat("artificer_remaining"));
            Assert.True(Play.Exists("Artificer break fragment"));
            Assert.True(Play.Exists("fx_piece_TrainingDummy_destroyed(Clone)"));
            Assert.True(Play.Exists("fx_piece_trap_troll_destroyed(Clone)"));
            World.Run(.8f);
            // The object is gone a further 0.8 s later.
            Assert.True(twig == null);
        }

        [Fact]
        public void OwnerDismantlesABallista()
        {
            var world = new World(creatureDistance: 40);
            var ballista = world.Deploy(2, 1);
            // The owner's interaction is accepted and only marks the ZDO as removing; the object
            // goes away later.
            Assert.True(ballista.Interact(world.Player, false, false));
            Assert.True(Play.Zdo(ballista).GetBool("artificer_removing"));
            World.Run(.9f);
            Assert.True(ballista == null);
        }

        [Fact]
        public void DismantlingIsRefusedToOthersToAHeldKeyAndForTheObliterator()
        {
            var world = new World(creatureDistance: 40);
            var ballista = world.Deploy(2, 1);
            Assert.Equal("Artificer Ballista\nExpires in 60s\nPress E to dismantle", ballista.GetHoverText());
            var other = new GameObject("other").AddComponent<Player>();
            Assert.False(ballista.Interact(other, false, false));
            // Another player is refused, and so is the owner with the hold flag set; neither marks
            // the ZDO.
            Assert.False(ballista.Interact(world.Player, true, false));
            Assert.False(Play.Zdo(ballista).GetBool("artificer_removing"));

            world = new World(creatureDistance: 40);
            var obliterator = world.Deploy(4, 3);
            // The obliterator offers no dismantle prompt and refuses the owner.
            Assert.Equal("Artificer Obliterator\nExpires in 10s", obliterator.GetHoverText());
            Assert.False(obliterator.Interact(world.Player, false, false));
        }

        [Fact]
        public void CopyOwnedElsewhereFollowsItsZdoAndNeverStrikes()
        {
            var world = new World(creatureDistance: 1);
            var twig = world.Deploy(1, 0);
            var zdo = Play.Zdo(twig);
            // Giving the ZDO another owner makes this a non-owner copy.
            zdo.m_owner = 2;
            World.Run(3f);
            // With the creature 1 m away, three seconds leave its 300 health untouched, so this
            // copy never strikes.
            Assert.Equal(300f, world.Creature.m_health);
            zdo.Set("artificer_twig_attack", 1);
            Host.Frame(World.Step);
            Assert.Equal("Attack", twig.GetComponentInChildren<Animator>().state);
            zdo.Set("artificer_remaining", 0f);
            World.Run(1f);
            // A zero timer does not remove a copy this peer does not own; only the removing flag
            // makes it break.
            Assert.True(twig != null);
            zdo.Set("artificer_removing", true);
            Host.Frame(World.Step);
            Assert.True(Play.Exists("Artificer break fragment"));
            World.Run(.9f);
            Assert.True(twig == null);
        }
    }
}
