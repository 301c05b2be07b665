using System.Linq;
using UnityEngine;

namespace Artificer.Example
{
    /// <summary>
    /// The game's part around the mod: a fresh world with its content, the plugin loaded as the
    /// loader does, flat terrain, a camera, a Hud, the local player, a hostile creature walking
    /// toward the player, and a tree, a rock and a wall piece near where the contraption lands.
    /// </summary>
    public sealed class World
    {
        public const float Step = 1f / 20f;
        /// <summary>Where the camera aims: the ground 3 m ahead of the player.</summary>
        public static readonly Vector3 Target = new Vector3(0, 0, 3);
        public readonly Player Player;
        public readonly Character Creature;
        public readonly Camera Camera;
        public readonly Hud Hud;
        public readonly GameObject Tree, Rock, Wall;

        public World(float creatureDistance = 10f, System.Action beforePrefabsLoaded = null)
        {
            Game.Reset();
            Game.LoadContent();
            beforePrefabsLoaded?.Invoke();
            new GameObject("BepInEx_Manager").AddComponent<ArtificerPlugin>();
            Game.PrefabsLoaded();
            var terrain = Body("Terrain", new Vector3(0, -.5f, 0), new Vector3(400, 1, 400));
            terrain.AddComponent<Heightmap>();
            Hud = new GameObject("Hud").AddComponent<Hud>();
            Player = Body("Player", new Vector3(0, .9f, 0), new Vector3(.6f, 1.8f, .6f)).AddComponent<Player>();
            Player.gameObject.AddComponent<ZSyncAnimation>();
            Player.m_stamina = 100; Player.m_eitr = 200;
            Player.m_localPlayer = Player;
            Creature = Body("Greyling", Target + Vector3.forward * creatureDistance + Vector3.up * .6f, new Vector3(.6f, 1.2f, .6f)).AddComponent<Character>();
            Creature.m_health = 300;
            Creature.gameObject.AddComponent<Walker>();
            Tree = Body("Beech", new Vector3(-3, 3, 6), new Vector3(.5f, 6, .5f)); Tree.AddComponent<TreeBase>();
            Rock = Body("Rock", new Vector3(4, .6f, 3), new Vector3(1.2f, 1.2f, 1.2f)); Rock.AddComponent<MineRock>();
            Wall = Body("woodwall", new Vector3(3, 1, 8), new Vector3(2, 2, .2f)); Wall.AddComponent<Piece>(); Wall.AddComponent<WearNTear>();
            Camera = new GameObject("Main Camera").AddComponent<Camera>();
            Aim(Target);
        }

        /// <summary>An object standing on the ground whose box collider has the given centre and size.</summary>
        private static GameObject Body(string name, Vector3 center, Vector3 size)
        {
            var body = new GameObject(name);
            body.transform.position = new Vector3(center.x, 0, center.z);
            var box = body.AddComponent<BoxCollider>();
            box.center = new Vector3(0, center.y, 0); box.size = size;
            return body;
        }

        /// <summary>Places the camera behind the player's head, looking at the point.</summary>
        public void Aim(Vector3 point)
        {
            Camera.transform.position = Player.transform.position + new Vector3(0, 2.2f, -1.5f);
            Camera.transform.rotation = Quaternion.LookRotation(point - Camera.transform.position);
        }

        public ItemDrop.ItemData Give(string prefab)
        {
            var item = Player.GetInventory().AddItem(Game.GetPrefab(prefab));
            Player.EquipItem(item);
            return item;
        }

        /// <summary>Equips the hood, tunic and trousers of the tier; -1 wears nothing.</summary>
        public void Wear(int tier)
        {
            if (tier < 0) return;
            foreach (var slot in new[] { "Hood", "Tunic", "Trousers" }) Give(ArtificerPlugin.GearNames[tier] + slot);
        }

        /// <summary>Wears the tier's set, holds the kind's pack, lets a frame pass and attacks; returns what was deployed.</summary>
        public ArtificerSummon Deploy(int kind, int tier)
        {
            Wear(tier);
            Give(ArtificerPlugin.PackNames[kind]);
            Host.Frame(Step);
            Attack();
            return Contraption;
        }

        /// <summary>Presses attack for one frame.</summary>
        public void Attack() { Host.PressMouse(); Host.Frame(Step); }

        public static void Run(float seconds) { for (var t = 0f; t < seconds; t += Step) Host.Frame(Step); }

        public static ArtificerSummon Contraption => Object.FindObjectsByType<ArtificerSummon>(FindObjectsSortMode.None).FirstOrDefault();
    }

    /// <summary>The game's creature AI, reduced to walking toward the local player until within reach.</summary>
    public sealed class Walker : MonoBehaviour
    {
        public float m_speed = 1.5f;
        private void Update()
        {
            var self = GetComponent<Character>(); var player = Player.m_localPlayer;
            if (self.IsDead() || player == null) return;
            var toward = Vector3.ProjectOnPlane(player.transform.position - transform.position, Vector3.up);
            if (toward.magnitude > 1.5f) transform.position += toward.normalized * (m_speed * Time.deltaTime);
        }
    }
}
