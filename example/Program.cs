/*
 * Deploys one contraption from the command line and reports what happens. It reads a pack kind, an
 * armour tier and a creature distance, builds a World and calls World.Deploy. It then steps frames
 * of World.Step until the contraption is gone or 200 s of game time pass. Along the way it prints
 * stamina and eitr around the deployment, each new centre message and each change in the
 * creature's health, then what still stands and how the contraption ended.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Artificer.Example
{
    /// <summary>Plays one contraption: dotnet run --project example -- Ballista 1 10</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // An unknown name gives -1 from Array.IndexOf, which the check below rejects with exit
            // code 1 before any world is built.
            var kind = Array.IndexOf(ArtificerPlugin.Kinds, args.Length > 0 ? args[0] : "Ballista");
            int tier = args.Length > 1 ? int.Parse(args[1]) : 1;
            // Parsed with the invariant culture, so 2.5 means two and a half whatever the
            // machine's locale.
            float distance = args.Length > 2 ? float.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture) : 10f;
            if (kind < 0) { Console.WriteLine("Pack kind must be one of " + string.Join(", ", ArtificerPlugin.Kinds)); return 1; }

            var world = new World(distance);
            var player = world.Player;
            Console.WriteLine($"Before: stamina {player.GetStamina()}, eitr {player.GetEitr()}");
            var summon = world.Deploy(kind, tier);
            player.GetTotalFoodValue(out _, out _, out var foodEitr);
            Console.WriteLine($"Armour tier {tier}: maximum eitr from food {foodEitr}");
            Console.WriteLine($"After: stamina {player.GetStamina()}, eitr {player.GetEitr()}");
            var messages = 0;
            // Prints only the messages added since the previous call, then records how many have
            // been seen.
            void PrintMessages() { foreach (var message in player.m_messages.Skip(messages)) Console.WriteLine("Message: " + message); messages = player.m_messages.Count; }
            PrintMessages();
            if (summon == null) { Console.WriteLine("Nothing deployed"); return 0; }
            var view = summon.GetComponent<ZNetView>();
            Console.WriteLine($"Deployed {summon.name} at {summon.transform.position}, {view.GetZDO().GetFloat("artificer_remaining")} s");
            // The player clears the marked area, as the obliterator asks.
            if (kind == 4) player.transform.position = new Vector3(0, 0, -5.5f);

            // closest starts at float.MaxValue so the first measured distance replaces it.
            var start = Time.time; var health = world.Creature.m_health; var closest = float.MaxValue; bool fired = false, detonated = false;
            Console.WriteLine($"Creature health {health}");
            while (summon != null && Time.time - start < 200f)
            {
                Host.Frame(World.Step);
                PrintMessages();
                // The flags are OR-ed in on every frame because once the view is destroyed its ZDO
                // is gone and can no longer be read.
                if (view.IsValid()) { fired |= view.GetZDO().GetBool("artificer_fired"); detonated |= view.GetZDO().GetBool("artificer_detonated"); }
                if (view.IsValid() && !view.GetZDO().GetBool("artificer_removing")) closest = Mathf.Min(closest, Vector3.Distance(world.Creature.transform.position, summon.transform.position));
                if (world.Creature == null || world.Creature.m_health == health) continue;
                health = world.Creature.m_health;
                Console.WriteLine($"{Time.time - start,6:0.00}s creature health {health} at {Vector3.Distance(world.Creature.transform.position, summon.transform.position):0.00} m");
            }
            Console.WriteLine($"Creature {(world.Creature.IsDead() ? "dead" : "alive")}, at {world.Creature.transform.position}, came within {closest:0.00} m of the contraption");
            Console.WriteLine($"Tree {(world.Tree ? "stands" : "destroyed")}, rock {(world.Rock ? "stands" : "destroyed")}, wall piece {(world.Wall ? "stands" : "destroyed")}");
            // Detonated is reported ahead of fired; a contraption that vanished with neither flag
            // seen is reported as expired.
            Console.WriteLine(summon != null ? "Contraption still standing after 200 s"
                : $"Contraption gone after {Time.time - start:0.00} s: " + (detonated ? "detonated" : fired ? "fired" : "expired"));
            return 0;
        }
    }
}
