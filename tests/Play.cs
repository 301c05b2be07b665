/*
 * Each helper works on the live scene or the World it is given and keeps no state of its own.
 */
using System.Linq;
using Artificer.Example;
using UnityEngine;

namespace Artificer.Tests
{
    /// <summary>Steps that the tests share: placing creatures, reading the armour bonuses and what a contraption holds.</summary>
    internal static class Play
    {
        internal static Character Creature(Vector3 position, Character.Faction faction = Character.Faction.ForestMonsters, bool tamed = false)
        {
            var creature = new GameObject("creature").AddComponent<Character>();
            creature.transform.position = position;
            // The collider is centred half a metre up. The 300 health is the value tests compare
            // against to show a creature was not hurt.
            creature.gameObject.AddComponent<BoxCollider>().center = Vector3.up * .5f;
            creature.m_faction = faction; creature.m_tamed = tamed; creature.m_health = 300;
            return creature;
        }

        internal static (float eitr, float regen, float reload) Bonuses(World world, ItemDrop.ItemData weapon)
        {
            world.Player.GetTotalFoodValue(out _, out _, out var eitr);
            // Regeneration starts from a multiplier of 1 and passes through a SEMan made for the
            // player, so 1.5 means 50% faster.
            var regen = 1f; new SEMan(world.Player).ModifyEitrRegen(ref regen);
            return (eitr, regen, weapon.GetWeaponLoadingTime());
        }

        internal static ZDO Zdo(ArtificerSummon summon) => summon.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// Names must match exactly, so spawned effects are looked up with their "(Clone)" suffix.
        /// </summary>
        internal static bool Exists(string name) => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Any(t => t.name == name);
    }
}
