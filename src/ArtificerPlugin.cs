/*
 * Registers five deployable contraptions (Trap, Twig, Ballista, Shield, Obliterator), a craftable
 * pack item for each, four armour sets and a crossbow, and patches three game methods for the set
 * bonuses. Awake installs the patches and waits for vanilla prefabs. Register then builds each
 * contraption template once by copying the rendering parts of a vanilla building prefab. It also
 * stores that building's destruction, placement and shot effects and a thunder clip in static
 * fields, which other classes read through the internal static helpers. Each frame, Update checks
 * the held pack, the worn set tier, stamina, Eitr and the aim point before Deploy spawns a copy of
 * the template. EquippedTier is shared by Update, Deploy and all three patches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Artificer
{
    /// <summary>
    /// Jotunn's network check expects every connected peer to have this mod, with versions compared
    /// at minor strictness; Jotunn must load first.
    /// </summary>
    [BepInPlugin("com.mirelin.artificer", "Artificer", "1.1.5")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class ArtificerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; static helpers reach the logger through it with
        /// null-conditional calls, so their logging silently does nothing while no instance exists.
        /// </summary>
        internal static ArtificerPlugin Instance;
        /// <summary>
        /// Shot effect read by reflection from the ballista's vanilla turret component in Register;
        /// it stays null if no matching field exists, and PlayBallistaShot then does nothing.
        /// </summary>
        private static object ballistaShotEffect;
        /// <summary>
        /// Longest thunder clip found for the Obliterator in Register, or null when none matched.
        /// </summary>
        private static AudioClip obliteratorThunder;
        private Harmony harmony;
        /// <summary>
        /// Contraption templates keyed by kind index; a kind whose visual prefab is missing gets no
        /// entry, and Update refuses to deploy it.
        /// </summary>
        private readonly Dictionary<int, GameObject> summons = new Dictionary<int, GameObject>();
        /// <summary>
        /// These flags limit one-time diagnostic logs to the first occurrence per session (the last
        /// one per plugin instance).
        /// </summary>
        private static bool loggedPlacementSound;
        private static bool loggedMissingThunder;
        private bool loggedHudHooks;
        /// <summary>
        /// Forwards a ballista diagnostic message to this plugin's log; does nothing when no
        /// instance is alive.
        /// </summary>
        internal static void LogBallistaPart(string message) { Instance?.Logger.LogInfo(message); }
        /// <summary>
        /// The index into Kinds is the kind number used everywhere: every five-element array below
        /// is read at the same index, so adding a kind means extending all of them together.
        /// </summary>
        internal static readonly string[] Kinds = { "Trap", "Twig", "Ballista", "Shield", "Obliterator" };
        internal static readonly int[] Seconds = { 180, 60, 60, 30, 10 };
        /// <summary>
        /// Stamina and Eitr are the deploy costs per kind; Update and Deploy both check them before
        /// UseStamina and UseEitr subtract them.
        /// </summary>
        internal static readonly float[] Stamina = { 12f, 14f, 16f, 18f, 20f };
        internal static readonly float[] Eitr = { 25f, 50f, 75f, 100f, 125f };
        /// <summary>
        /// Minimum complete armour tier per kind, compared with EquippedTier: for example, the
        /// Ballista (kind 2) needs tier 1 or higher, and the Obliterator needs tier 3.
        /// </summary>
        private static readonly int[] RequiredTier = { 0, 0, 1, 2, 3 };
        /// <summary>
        /// Slot order matters: EquippedTier maps Helmet, Chest and Legs to bits 0, 1 and 2, and
        /// AddArmorTier uses this index for icon sources and armour references; the array length is
        /// also the set size.
        /// </summary>
        private static readonly string[] GearSlots = { "Hood", "Tunic", "Trousers" };
        /// <summary>
        /// Each kind lists alternative prefab names, tried in order by First, so the first one that
        /// exists is the one copied.
        /// </summary>
        internal static readonly string[][] Visuals =
        {
            new[] { "piece_trap_troll" },
            new[] { "piece_TrainingDummy" },
            new[] { "piece_turret" },
            new[] { "piece_shieldgenerator", "piece_shield_generator" },
            // The incinerator itself is the Obliterator.
            new[] { "incinerator" }
        };
        internal static readonly string[] PackNames = { "ArtificerPackTrap", "ArtificerPackTwig", "ArtificerPackBallista", "ArtificerPackShield", "ArtificerPackObliterator" };
        /// <summary>
        /// Index is the armour tier; each name is both the set name stored on the items and the
        /// prefix of their prefab names.
        /// </summary>
        internal static readonly string[] GearNames = { "ArtificerLeather", "ArtificerMist", "ArtificerAsh", "ArtificerNorth" };
        private static readonly string[] SetNames = { "Tinker's Leathers", "Runewright's Gear", "Cinderwright's Gear", "Stormwright's Gear" };
        /// <summary>
        /// Stored as object because they are read from game fields by reflection and played through
        /// PlayEffect; a null entry means that kind has no effect.
        /// </summary>
        private static readonly object[] destructionEffects = new object[Kinds.Length];
        private static readonly object[] placementEffects = new object[Kinds.Length];

        /// <summary>
        /// Registration has to wait for vanilla prefabs, so Awake only subscribes Register; the
        /// patches go in at once because they target game methods, not prefabs.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            harmony = new Harmony("com.mirelin.artificer");
            // The three by-ref float parameter types select one overload; the postfix changes the
            // third of them (see FoodTotalPostfix).
            var food = AccessTools.Method(typeof(Player), "GetTotalFoodValue", new[] { typeof(float).MakeByRefType(), typeof(float).MakeByRefType(), typeof(float).MakeByRefType() });
            // Each patch is optional: a missing method logs an error and leaves that bonus out,
            // and the rest of the plugin still works.
            if (food != null) harmony.Patch(food, postfix: new HarmonyMethod(AccessTools.Method(typeof(ArtificerPlugin), nameof(FoodTotalPostfix))));
            else Logger.LogError("GetTotalFoodValue unavailable: armour maximum Eitr bonus cannot be applied");
            var regen = AccessTools.Method(typeof(SEMan), "ModifyEitrRegen");
            if (regen != null) harmony.Patch(regen, postfix: new HarmonyMethod(AccessTools.Method(typeof(ArtificerPlugin), nameof(EitrRegenPostfix))));
            else Logger.LogError("ModifyEitrRegen unavailable: armour set regeneration cannot be applied");
            var load = AccessTools.Method(typeof(ItemDrop.ItemData), "GetWeaponLoadingTime");
            if (load != null) harmony.Patch(load, postfix: new HarmonyMethod(AccessTools.Method(typeof(ArtificerPlugin), nameof(WeaponLoadTimePostfix))));
            else Logger.LogError("GetWeaponLoadingTime unavailable: crossbow reload bonuses cannot be applied");
        }
        /// <summary>
        /// Reverses what Awake set up: the event subscription, every Harmony patch made under this
        /// plugin's id, and the static instance.
        /// </summary>
        private void OnDestroy() { PrefabManager.OnVanillaPrefabsAvailable -= Register; harmony?.UnpatchSelf(); Instance = null; }
        /// <summary>
        /// Returns the first name that resolves to a prefab, or null if none do, e.g. the Shield
        /// tries "piece_shieldgenerator" before "piece_shield_generator".
        /// </summary>
        private static GameObject First(params string[] names) { foreach (var n in names) { var g = PrefabManager.Instance.GetPrefab(n); if (g != null) return g; } return null; }
        private void Register()
        {
            // Unsubscribes first so templates, items and status effects are registered only once
            // even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            for (int i = 0; i < Kinds.Length; i++)
            {
                var visual = First(Visuals[i]);
                // A missing visual skips the whole kind: no template, no pack item and no summons
                // entry.
                if (visual == null) { Logger.LogError("Missing visual prefab for " + Kinds[i] + ": " + string.Join(", ", Visuals[i])); continue; }
                // Trap and Twig get diagnostic dumps of their source renderers and animators
                // before copying; nothing here changes the prefab.
                if (i == 0)
                {
                    foreach (var r in visual.GetComponentsInChildren<Renderer>(true).Take(28))
                    {
                        var filter = r.GetComponent<MeshFilter>();
                        var skinned = r as SkinnedMeshRenderer;
                        Logger.LogInfo("Trap visual: " + r.transform.name + " mesh=" + (skinned != null ? skinned.sharedMesh?.name : filter?.sharedMesh?.name) + " active=" + r.gameObject.activeInHierarchy + " enabled=" + r.enabled);
                    }
                    foreach (var animator in visual.GetComponentsInChildren<Animator>(true))
                        Logger.LogInfo("Trap animator " + animator.name + " parameters=" + string.Join(",", animator.parameters.Select(p => p.name).ToArray()));
                }
                if (i == 1) foreach (var animator in visual.GetComponentsInChildren<Animator>(true)) Logger.LogInfo("Twig animator " + animator.name + " controller=" + (animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.name : "none") + " parameters=" + string.Join(",", animator.parameters.Select(p => p.name).ToArray()) + " clips=" + (animator.runtimeAnimatorController != null ? string.Join(",", animator.runtimeAnimatorController.animationClips.Select(c => c.name).ToArray()) : "none"));

                // Destruction and placement effects are taken from the vanilla building's own
                // WearNTear and Piece fields, so a deployed contraption sounds and looks like that
                // building when it is destroyed or placed.
                var wear = visual.GetComponentInChildren<WearNTear>(true);
                destructionEffects[i] = wear != null
                    ? AccessTools.Field(wear.GetType(), "m_destroyedEffect")?.GetValue(wear)
                    : null;
                var piece = visual.GetComponent<Piece>();
                placementEffects[i] = piece != null
                    ? AccessTools.Field(piece.GetType(), "m_placeEffect")?.GetValue(piece)
                    : null;
                // For the Obliterator, an EffectList on the Incinerator component replaces the
                // WearNTear destruction effect when one is set.
                if (i == 4)
                {
                    var incinerator = visual.GetComponentsInChildren<MonoBehaviour>(true)
                        .FirstOrDefault(component => component != null && component.GetType().Name == "Incinerator");
                    if (incinerator != null)
                    {
                        // Candidate fields are ranked by name: "incinerat" and "lightning" add 8
                        // each and "effect" adds 1, so a field whose name contains "lightning" and
                        // "effect" scores 9 and is tried before one containing only "effect" (1).
                        var lightningEffects = incinerator.GetType()
                            .GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                            .Where(f => f.FieldType.Name == "EffectList")
                            .OrderByDescending(f =>
                                (f.Name.IndexOf("incinerat", StringComparison.OrdinalIgnoreCase) >= 0 ? 8 : 0) +
                                (f.Name.IndexOf("lightning", StringComparison.OrdinalIgnoreCase) >= 0 ? 8 : 0) +
                                (f.Name.IndexOf("effect", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0))
                            .ToArray();
                        foreach (var candidate in lightningEffects)
                            Logger.LogInfo("Obliterator source effect " + candidate.Name + " present=" + (candidate.GetValue(incinerator) != null));
                        // The highest-ranked field holding a non-null list wins; if none is set,
                        // the WearNTear effect from above stays.
                        var selected = lightningEffects.FirstOrDefault(f => f.GetValue(incinerator) != null);
                        if (selected != null) destructionEffects[i] = selected.GetValue(incinerator);
                        Logger.LogInfo("Obliterator chosen effect=" + (selected != null ? selected.Name : "WearNTear fallback"));
                    }
                }
                if (i == 4)
                {
                    // Thunder clips are collected from the incinerator's own audio sources and
                    // then from three sound prefabs, keeping only clip names containing "thunder".
                    var soundClips = visual.GetComponentsInChildren<AudioSource>(true)
                        .Where(a => a.clip != null)
                        .Select(a => a.clip)
                        .Where(c => c.name.IndexOf("thunder", StringComparison.OrdinalIgnoreCase) >= 0)
                        .ToList();
                    foreach (var prefabName in new[] { "sfx_thunder", "sfx_incinerator", "sfx_lightning" })
                    {
                        var effect = PrefabManager.Instance.GetPrefab(prefabName);
                        if (effect == null) continue;
                        soundClips.AddRange(effect.GetComponentsInChildren<AudioSource>(true)
                            .Where(a => a.clip != null && a.clip.name.IndexOf("thunder", StringComparison.OrdinalIgnoreCase) >= 0)
                            .Select(a => a.clip));
                    }
                    // Picks the longest clip; with no candidates the result is null and
                    // GetObliteratorSound returns null.
                    obliteratorThunder = soundClips
                        .OrderByDescending(c => c.length)
                        .FirstOrDefault();
                    Logger.LogInfo("Obliterator sound clip=" + (obliteratorThunder != null ? obliteratorThunder.name : "generated thunder fallback"));
                }

                // The template is kept inactive so its added components do not start on the
                // template itself; Deploy activates each instantiated copy.
                var model = new GameObject("ArtificerSummon" + Kinds[i]);
                model.SetActive(false);
                // Maps every copied source transform to its copy; FixSkinnedMeshes and the
                // ballista head lookup below both depend on it.
                var map = new Dictionary<Transform, Transform>();
                // Only the Twig copies inactive children, under the restrictions in CopyVisuals.
                CopyVisuals(visual.transform, model.transform, map, includeInactive: i == 1);
                FixSkinnedMeshes(visual.transform, map);
                if (i == 1)
                {
                    foreach (var skinned in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        Logger.LogInfo("Twig skin " + skinned.name + " mesh=" + skinned.sharedMesh?.name + " bones=" + (skinned.bones?.Length ?? 0) + " unmapped=" + (skinned.bones == null ? 0 : skinned.bones.Count(b => b == null)));
                }
                // Trap copies keep one renderer per mesh name so duplicate and LOD meshes don't
                // overlap.
                if (i == 0) HideOverlappingTrapMeshes(model);
                if (i == 2)
                {
                    // The turret component is found by type name; without it there is no shot
                    // effect and no turret body to rename.
                    var turret = visual.GetComponentsInChildren<MonoBehaviour>(true)
                        .FirstOrDefault(component => component != null && component.GetType().Name == "Turret");
                    if (turret != null)
                    {
                        // Tries three possible field names and uses the first that exists on the
                        // component.
                        var shootField = new[] { "m_shootEffect", "m_shotEffect", "m_fireEffect" }
                            .Select(name => AccessTools.Field(turret.GetType(), name))
                            .FirstOrDefault(field => field != null);
                        ballistaShotEffect = shootField != null ? shootField.GetValue(turret) : null;
                        Logger.LogInfo("Ballista shot effect=" + (shootField != null ? shootField.Name : "missing"));
                    }
                    var bodyValue = turret != null ? AccessTools.Field(turret.GetType(), "m_turretBody")?.GetValue(turret) : null;
                    // The turret body field may hold a Transform or a GameObject; both are reduced
                    // to a Transform before the map lookup.
                    var body = bodyValue as Transform ?? (bodyValue as GameObject)?.transform;
                    Transform copiedBody;
                    // The head is renamed only when the body transform was actually copied, i.e.
                    // it sits under an active part of the vanilla prefab.
                    if (body != null && map.TryGetValue(body, out copiedBody))
                    {
                        copiedBody.name = "ArtificerTurretHead";
                        // Attach the bearing/ring geometry to the swivel bone so it rotates with the head.
                        foreach (var renderer in model.GetComponentsInChildren<MeshRenderer>(true))
                        {
                            // Renderers already under the head are skipped; the rest are matched
                            // on their object and mesh names, lower-cased.
                            if (renderer.transform == copiedBody || renderer.transform.IsChildOf(copiedBody)) continue;
                            var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                            var name = (renderer.name + " " + (mesh != null ? mesh.name : "")).ToLowerInvariant();
                            if (name.Contains("ring") || name.Contains("circle") || name.Contains("bearing"))
                            {
                                // Keeping world position means the bearing stays where it was
                                // drawn and only its parent changes.
                                renderer.transform.SetParent(copiedBody, true);
                                Logger.LogInfo("Ballista bearing follows turret: " + renderer.name);
                            }
                        }
                    }
                }
                // Ballista models can contain several projectile meshes; this pass keeps at most
                // one black metal bolt visible and disables the rest.
                if (i == 2)
                {
                    var projectiles = new List<Renderer>();
                    var preferred = new List<Renderer>();
                    var boltLabels = new Dictionary<Renderer, string>();
                    foreach (var child in model.GetComponentsInChildren<Renderer>(true))
                    {
                        var mf = child.GetComponent<MeshFilter>();
                        // The mesh name comes from the MeshFilter, then from the skinned mesh,
                        // else empty.
                        var mesh = mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : (child as SkinnedMeshRenderer)?.sharedMesh?.name ?? "";
                        var label = (child.name + " " + mesh).ToLowerInvariant();
                        // Ancestor names up to the model root are added to the label, so a plain
                        // mesh inside a parent called "Bolt" still matches.
                        for (var p = child.transform.parent; p != null && p != model.transform; p = p.parent)
                            label += " " + p.name.ToLowerInvariant();
                        var materialLabel = string.Join(" ", child.sharedMaterials
                            .Where(m => m != null).Select(m => m.name).ToArray()).ToLowerInvariant();
                        // Example: a renderer "mesh" under a parent "missile" with material
                        // "blackmetal_mat" becomes a projectile and a preferred one.
                        if (label.Contains("missile") || label.Contains("projectile") || label.Contains("bolt") || label.Contains("arrow") || label.Contains("ammo"))
                        {
                            projectiles.Add(child);
                            boltLabels[child] = label + " " + materialLabel;
                            if ((label + " " + materialLabel).Contains("blackmetal") || (label + " " + materialLabel).Contains("black_metal")) preferred.Add(child);
                            Logger.LogInfo("Ballista projectile " + child.name + " mesh=" + mesh + " materials=" + materialLabel);
                        }
                    }
                    // Without a black metal match, the first projectile whose label mentions none
                    // of wood, flametal or fire is kept.
                    if (preferred.Count == 0)
                    {
                        // Never cycle through the wooden frame; preserve one non-wood bolt
                        // if material names are localized or missing.
                        var fallback = projectiles.Where(r => !boltLabels[r].Contains("wood") &&
                            !boltLabels[r].Contains("flametal") && !boltLabels[r].Contains("fire")).ToArray();
                        if (fallback.Length > 0) preferred.Add(fallback[0]);
                    }
                    // Projectiles not chosen are disabled but remain in the hierarchy; other
                    // ballista renderers are untouched.
                    foreach (var projectile in projectiles) projectile.enabled = preferred.Contains(projectile);
                    Logger.LogInfo("Ballista projectiles=" + projectiles.Count + " visible black metal renderers=" + preferred.Count);
                }
                // The Shield hides every mesh whose name contains "sphere", case-insensitively.
                if (i == 3) foreach (var mf in model.GetComponentsInChildren<MeshFilter>(true))
                        if (mf.sharedMesh != null && mf.sharedMesh.name.IndexOf("sphere", StringComparison.OrdinalIgnoreCase) >= 0)
                        { var mr = mf.GetComponent<MeshRenderer>(); if (mr != null) mr.enabled = false; }
                // ZNetView is added before ArtificerSummon, and Kind records which arrays and
                // effects the contraption uses.
                model.AddComponent<ZNetView>();
                model.AddComponent<ArtificerSummon>().Kind = i;
                PrefabManager.Instance.AddPrefab(model);
                summons[i] = model;
                // The pack item is built from the same visual so it can reuse the building's icon.
                AddPack(i, visual);
            }
            // One armour set per GearNames entry, tiers 0 to 3.
            for (int t = 0; t < GearNames.Length; t++) AddArmorTier(t);
            AddArtificerCrossbow();
            // The count reflects only kinds whose visuals were found.
            Logger.LogInfo("Registered " + summons.Count + " contraption prefabs, four armour tiers and an Artificer crossbow");
        }

        /// <summary>
        /// Recursively copies a transform tree, but only its Animator, mesh and skinned renderers;
        /// colliders and game logic are not copied. Bones of skinned copies are wired afterwards by
        /// FixSkinnedMeshes through the map filled here.
        /// </summary>
        private static void CopyVisuals(Transform from, Transform to, Dictionary<Transform, Transform> map, bool includeInactive)
        {
            map[from] = to;
            var animator = from.GetComponent<Animator>();
            if (animator != null)
            {
                var copiedAnimator = to.gameObject.AddComponent<Animator>();
                copiedAnimator.avatar = animator.avatar;
                copiedAnimator.runtimeAnimatorController = animator.runtimeAnimatorController;
                // Root motion is turned off so the animation cannot move the contraption, and
                // animation continues while off screen.
                copiedAnimator.applyRootMotion = false;
                copiedAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            var mesh = from.GetComponent<MeshFilter>(); var renderer = from.GetComponent<MeshRenderer>();
            // A mesh is copied only when both MeshFilter and MeshRenderer exist; the renderer's
            // enabled state is kept.
            if (mesh != null && renderer != null)
            {
                to.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
                var copy = to.gameObject.AddComponent<MeshRenderer>(); copy.sharedMaterials = renderer.sharedMaterials; copy.enabled = renderer.enabled;
            }
            var skinned = from.GetComponent<SkinnedMeshRenderer>();
            if (skinned != null)
            {
                // Bones are left empty here because the copied bone transforms may not exist yet.
                var copy = to.gameObject.AddComponent<SkinnedMeshRenderer>();
                copy.sharedMesh = skinned.sharedMesh; copy.sharedMaterials = skinned.sharedMaterials; copy.enabled = skinned.enabled;
            }
            bool copiedInactiveVisual = false;
            bool activeVisualShown = false;
            // With inactive copying on, an active child that already shows an enabled skinned
            // renderer means no inactive visual variant should be added beside it.
            if (includeInactive)
                foreach (Transform child in from)
                    if (child.gameObject.activeSelf && child.GetComponentsInChildren<SkinnedMeshRenderer>(false).Any(r => r.enabled)) activeVisualShown = true;
            for (int i = 0; i < from.childCount; i++)
            {
                var child = from.GetChild(i);
                if (!child.gameObject.activeSelf && !includeInactive) continue;
                // At most one inactive visual child is copied per level, and none if an active one
                // is already visible. A child counts as visual if its subtree has a skinned
                // renderer or more than one mesh renderer.
                if (!child.gameObject.activeSelf && includeInactive)
                {
                    bool visualChild = child.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length != 0 ||
                                       child.GetComponentsInChildren<MeshRenderer>(true).Length > 1;
                    if (visualChild && (copiedInactiveVisual || activeVisualShown)) continue;
                    if (visualChild) copiedInactiveVisual = true;
                }
                // New objects start active, so an inactive child that is copied becomes visible in
                // the template.
                var copy = new GameObject(child.name); copy.transform.SetParent(to, false);
                // Local transform values are copied after parenting with worldPositionStays false,
                // so the copy matches the source pose relative to its parent.
                copy.transform.localPosition = child.localPosition; copy.transform.localRotation = child.localRotation; copy.transform.localScale = child.localScale;
                CopyVisuals(child, copy.transform, map, includeInactive);
            }
        }

        /// <summary>
        /// Points each copied skinned renderer at the copies of its source bones, so the copied
        /// Animator drives the copied skin.
        /// </summary>
        private static void FixSkinnedMeshes(Transform source, Dictionary<Transform, Transform> map)
        {
            foreach (var skinned in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Transform copiedTransform;
                // Renderers under children that CopyVisuals skipped have no copy and are ignored.
                if (!map.TryGetValue(skinned.transform, out copiedTransform)) continue;
                var copy = copiedTransform.GetComponent<SkinnedMeshRenderer>(); if (copy == null) continue;
                // Bones outside the copied tree map to null, keeping bone indices aligned with the
                // mesh's bind poses.
                copy.bones = skinned.bones.Select(b => b != null && map.TryGetValue(b, out var mapped) ? mapped : null).ToArray();
                if (skinned.rootBone != null && map.TryGetValue(skinned.rootBone, out var root)) copy.rootBone = root;
                copy.localBounds = skinned.localBounds;
                // Keeps the skin updating even when its bounds are outside the camera view.
                copy.updateWhenOffscreen = true;
            }
        }

        private static void HideOverlappingTrapMeshes(GameObject model)
        {
            var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The first renderer found for each mesh name stays; e.g. two "trap_base" renderers
            // show only the first, and "trap_base_LOD" is hidden.
            foreach (var renderer in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                var filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) continue;
                var name = filter.sharedMesh.name;
                // Vanilla trap prefabs often include LOD meshes; rendering both at the
                // summon's exact position creates visible overlap. Keep only one visual
                // per distinct mesh and hide _LOD companions.
                renderer.enabled = !name.EndsWith("_LOD", StringComparison.OrdinalIgnoreCase)
                                   && shown.Add(name);
            }
        }

        internal static AudioClip GetObliteratorSound()
        {
            // The thunder clip picked in Register; null falls back to the generated thunder.
            return obliteratorThunder;
        }

        /// <summary>
        /// Searches every loaded AudioClip for an exact name on each call; returns null if that
        /// clip is not loaded.
        /// </summary>
        internal static AudioClip GetPlacementSound()
        {
            var thunder = Resources.FindObjectsOfTypeAll<AudioClip>()
                .FirstOrDefault(c => c != null && c.name == "Amb_ThunderClap_S_05");
            // Logs the found clip only once.
            if (thunder != null && !loggedPlacementSound)
            {
                loggedPlacementSound = true;
                Instance?.Logger.LogInfo("Artificer placement thunder: " + thunder.name + " (" + thunder.length + "s)");
            }
            return thunder;
        }

        internal static void PlayBallistaShot(Vector3 position, Quaternion rotation)
        {
            // Does nothing if Register found no shot effect.
            if (ballistaShotEffect != null) PlayEffect(ballistaShotEffect, position, rotation, "ballista shot");
        }

        internal static void PlayBuildingDestroyed(int kind, Vector3 position, Quaternion rotation)
        {
            // Out-of-range kinds and kinds without a destruction effect are ignored.
            if (kind < 0 || kind >= destructionEffects.Length || destructionEffects[kind] == null) return;
            PlayEffect(destructionEffects[kind], position, rotation, "destruction");
        }

        internal static void PlayBuildingDismantled(int kind, Vector3 position, Quaternion rotation)
        {
            // Reuse the existing destruction effects for dismantling. Every pack
            // but the Obliterator plays its destroyed effect; all but the trap
            // also play the trap's effect as the dismantle sound.
            if (kind != 4) PlayBuildingDestroyed(kind, position, rotation);
            // Example: dismantling a Ballista (kind 2) plays its destroyed effect and then the
            // trap's; the trap plays only its own, and the Obliterator plays only the trap's.
            const int trap = 0;
            if (kind != trap && destructionEffects[trap] != null)
                PlayEffect(destructionEffects[trap], position, rotation, "dismantle sound");
        }

        private static void PlayBuildingPlaced(int kind, Player player, Vector3 position, Quaternion rotation)
        {
            // The vanilla building's Piece effect is used first; if it is missing, the player's
            // own placement effect field is used.
            object effect = kind >= 0 && kind < placementEffects.Length ? placementEffects[kind] : null;
            if (effect == null && player != null)
                effect = AccessTools.Field(player.GetType(), "m_placeEffect")?.GetValue(player);
            if (effect != null) PlayEffect(effect, position, rotation, "placement");
        }

        /// <summary>
        /// Plays an effect object by reflection: it looks for a public Create method whose first
        /// two parameters are position and rotation and fills the rest with their declared
        /// defaults, zeroed value types or null.
        /// </summary>
        private static void PlayEffect(object effect, Vector3 position, Quaternion rotation, string label)
        {
            try
            {
                var create = effect.GetType().GetMethods().FirstOrDefault(m => m.Name == "Create"
                    && m.GetParameters().Length >= 2
                    && m.GetParameters()[0].ParameterType == typeof(Vector3)
                    && m.GetParameters()[1].ParameterType == typeof(Quaternion));
                // Objects with no matching Create method are skipped silently.
                if (create == null) return;
                var parameters = create.GetParameters();
                var arguments = new object[parameters.Length];
                arguments[0] = position;
                arguments[1] = rotation;
                for (int i = 2; i < arguments.Length; i++)
                    arguments[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue
                        : parameters[i].ParameterType.IsValueType ? Activator.CreateInstance(parameters[i].ParameterType) : null;
                // Any failure in reflection or in the effect is logged as a warning, so a broken
                // effect never stops deploying or destruction.
                create.Invoke(effect, arguments);
            }
            catch (Exception ex) { Instance?.Logger.LogWarning("Building " + label + " effect failed: " + ex.Message); }
        }

        /// <summary>
        /// Shared recipe builder: every item here is crafted at the artisan station, and amounts
        /// must have at least as many entries as resources.
        /// </summary>
        private static ItemConfig Recipe(string name, string description, string[] resources, int[] amounts)
        {
            var config = new ItemConfig { Name = name, Description = description, CraftingStation = "piece_artisanstation" };
            for (int i = 0; i < resources.Length; i++) config.AddRequirement(resources[i], amounts[i], 0);
            return config;
        }

        private void AddPack(int i, GameObject visual)
        {
            // Resource and amount rows are indexed by kind; for example, the Ballista (kind 2)
            // costs 20 BlackMetal, 20 YggdrasilWood and 6 MechanicalSpring.
            string[][] resources = { new[]{"BlackMetal","Iron","Wood"}, new[]{"BlackMetal","FineWood","BronzeNails","LinenThread"},
                new[]{"BlackMetal","YggdrasilWood","MechanicalSpring"}, new[]{"Iron","Copper","ShieldCore","FlametalNew"}, new[]{"Iron","Copper","Thunderstone","Gold"} };
            int[][] amounts = { new[]{10,10,20}, new[]{10,15,20,10}, new[]{20,20,6}, new[]{10,10,2,10}, new[]{16,8,2,10} };
            // The description states the kind's Eitr and stamina costs from the same arrays that
            // Update and Deploy charge.
            var itemConfig = Recipe(Kinds[i] + " pack", "Reusable " + Kinds[i].ToLowerInvariant() + " deployment pack. Primary attack deploys a contraption. Costs " + Eitr[i] + " Eitr and up to " + Stamina[i] + " stamina.", resources[i], amounts[i]);
            var piece = visual.GetComponent<Piece>(); if (piece != null) itemConfig.Icon = piece.m_icon;
            // The pack is a clone of the vanilla hammer, and the lines below reshape it into a
            // one-handed item.
            var item = new CustomItem(PackNames[i], "Hammer", itemConfig);
            var drop = item.ItemDrop; drop.m_itemData.m_shared.m_name = itemConfig.Name; drop.m_itemData.m_shared.m_description = itemConfig.Description;
            // Single-stack and without durability, so a pack is never used up.
            drop.m_itemData.m_shared.m_maxStackSize = 1; drop.m_itemData.m_shared.m_durabilityPerLevel = 0; drop.m_itemData.m_shared.m_useDurability = false;
            // Clearing build pieces and both attacks leaves the item with no action of its own;
            // Update does the deploying by polling input while it is equipped.
            drop.m_itemData.m_shared.m_buildPieces = null; drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            drop.m_itemData.m_shared.m_attack = null; drop.m_itemData.m_shared.m_secondaryAttack = null;
            if (piece != null) drop.m_itemData.m_shared.m_icons = new[] { piece.m_icon };
            ItemManager.Instance.AddItem(item);
        }

        private void AddArtificerCrossbow()
        {
            var itemConfig = Recipe("Artificer Crossbow", "Reusable Artificer crossbow. Fires ordinary bolts. 150 pierce damage before bolt damage.", new[] { "BlackMetal", "LinenThread", "FineWood", "Iron" }, new[] { 20, 15, 20, 10 });
            // Cloned from the vanilla arbalest, so it keeps that weapon's attack and ammo.
            var item = new CustomItem("ArtificerCrossbow", "CrossbowArbalest", itemConfig);
            var shared = item.ItemDrop.m_itemData.m_shared;
            // Only the pierce damage is overridden.
            shared.m_name = itemConfig.Name; shared.m_description = itemConfig.Description; shared.m_damages.m_pierce = 150f;
            ItemManager.Instance.AddItem(item);
        }

        /// <summary>
        /// Builds one tier: a set status effect plus hood, tunic and trousers pieces, all tied
        /// together by the set name.
        /// </summary>
        private void AddArmorTier(int tier)
        {
            string[][] resources = { new[]{"BlackMetal","LinenThread","LoxPelt"}, new[]{"Carapace","Eitr","ScaleHide"}, new[]{"FlametalNew","AskHide","LinenThread"}, new[]{"Gold","FrostCore","Carapace"} };
            string[] hats = { "HelmetHat3", "HelmetHat4", "HelmetCelebration", "HelmetAshlandsMediumHood" };
            string[] legs = { "ArmorLeatherLegs", "ArmorBronzeLegs", "ArmorMageLegs", "ArmorAshlandsMediumlegs" };
            // Slot order follows GearSlots: hood from hats[tier], tunic from ArmorHarvester1,
            // trousers from legs[tier]. Each piece is a clone of that prefab.
            string[] iconSource = { hats[tier], "ArmorHarvester1", legs[tier] };
            var effect = ScriptableObject.CreateInstance<StatusEffect>();
            effect.name = "ArtificerSetEffect" + tier; effect.m_name = SetNames[tier];
            // Example: tier 2 reads "Unlocks shield and earlier packs" and "+40% crossbow reload
            // speed"; tier 0 names trap and twig and has no reload line.
            effect.m_tooltip = "+50 maximum Eitr\n+50% Eitr regeneration\nUnlocks " + (tier == 0 ? "trap and twig" : Kinds[tier + 1].ToLowerInvariant() + " and earlier packs") + "\n" + (tier > 0 ? "+" + (20 * tier) + "% crossbow reload speed\n" : "");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
            for (int i = 0; i < GearSlots.Length; i++)
            {
                // The first resource scales with tier: tier 0 needs 8 of it and tier 3 needs 20,
                // while the second and third stay at 8 and 6.
                var config = Recipe(SetNames[tier] + " " + GearSlots[i], "Artificer armour. Wear all three matching pieces for the set effect.", resources[tier], new[]{8+tier*4,8,6});
                var item = new CustomItem(GearNames[tier] + GearSlots[i], iconSource[i], config);
                var shared = item.ItemDrop.m_itemData.m_shared;
                // m_setName must be a GearNames entry because EquippedTier looks it up there.
                shared.m_name = config.Name; shared.m_description = config.Description; shared.m_setName = GearNames[tier];
                // Setting m_equipStatusEffect to null drops any per-piece effect from the cloned
                // prefab, leaving only the three-piece set effect.
                shared.m_setSize = GearSlots.Length; shared.m_setStatusEffect = effect; shared.m_equipStatusEffect = null;
                // The set effect takes the hood's icon.
                if (i == 0 && shared.m_icons != null && shared.m_icons.Length > 0) effect.m_icon = shared.m_icons[0];
                // Trousers keep their cloned colours; tunics and the tier 1 hood use the
                // green-leather recolour, and the other hoods use the broad one.
                if (i != 2) RecolorArmor(item.ItemDrop, i == 1 || (i == 0 && tier == 1));
                // Tier 1 pieces use a fixed armour value; the other tiers copy
                // the armour value of the matching vanilla reference piece.
                string[][] references = { new[]{"HelmetLox","ArmorLoxChest","ArmorLoxLegs"}, new[]{"HelmetMage","ArmorMageChest","ArmorMageLegs"}, new[]{"HelmetAshlandsMediumHood","ArmorAshlandsMediumChest","ArmorAshlandsMediumlegs"}, new[]{"HelmetDNMediumHood","ArmorDeepNorthMediumChest","ArmorDeepNorthMediumlegs"} };
                // When a reference is missing, the clone keeps its own armour values and only an
                // error is logged.
                var reference = PrefabManager.Instance.GetPrefab(references[tier][i]); var data = reference != null ? reference.GetComponent<ItemDrop>() : null;
                if (data != null) { shared.m_armor = tier == 1 ? 22f : data.m_itemData.m_shared.m_armor; shared.m_armorPerLevel = data.m_itemData.m_shared.m_armorPerLevel; Logger.LogInfo(config.Name + " armour=" + shared.m_armor + " per level=" + shared.m_armorPerLevel); }
                else Logger.LogError("Armour reference missing: " + references[tier][i]);
                ItemManager.Instance.AddItem(item);
            }
        }

        /// <summary>
        /// Recolours one armour item's material instances orange. Tunic-style
        /// pieces recolour only green leather tones; others recolour every
        /// sufficiently saturated pixel.
        /// </summary>
        private void RecolorArmor(ItemDrop drop, bool tunic)
        {
            // Materials are copied per item, so the vanilla prefabs' shared materials are never
            // changed.
            if (drop == null) return;
            var shared = drop.m_itemData.m_shared;
            // The cache makes a material shared by several renderers copy and recolour only once
            // per item.
            var cache = new Dictionary<Material, Material>();
            Func<Material, Material> copyFor = original =>
            {
                if (original == null) return null;
                if (cache.TryGetValue(original, out var existing)) return existing;
                var copy = new Material(original); copy.name = "ArtificerOrange_" + original.name; cache[original] = copy;
                try
                {
                    // Only a Texture2D main texture is recoloured; otherwise the copy keeps the
                    // original texture.
                    if (original.HasProperty("_MainTex") && original.GetTexture("_MainTex") is Texture2D source)
                    {
                        // The texture is blitted into a temporary render texture and read back, so
                        // this works even when the source texture is not CPU-readable.
                        var temporary = RenderTexture.GetTemporary(source.width, source.height, 0);
                        try
                        {
                            Graphics.Blit(source, temporary);
                            var previous = RenderTexture.active;
                            Texture2D tinted;
                            try
                            {
                                RenderTexture.active = temporary;
                                tinted = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
                                tinted.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
                                tinted.Apply();
                            }
                            finally { RenderTexture.active = previous; }
                            var pixels = tinted.GetPixels32();
                            for (int i = 0; i < pixels.Length; i++)
                            {
                                // Example: in tunic mode a pixel with HSV (0.30, 0.40, 0.60) is
                                // green leather and becomes (0.075, 0.50, 0.60); hue changes,
                                // brightness stays, and saturation is raised to at least the
                                // floor.
                                Color.RGBToHSV(pixels[i], out float h, out float s, out float v);
                                bool greenLeather = h > .18f && h < .49f && s > .16f;
                                bool saturated = s > .13f && v > .12f;
                                if (tunic ? greenLeather : saturated)
                                {
                                    var target = Color.HSVToRGB(.075f, tunic ? Mathf.Max(.50f, s) : Mathf.Max(.55f, s), v);
                                    // Alpha comes from the source pixel so transparent regions
                                    // stay transparent.
                                    target.a = pixels[i].a / 255f;
                                    pixels[i] = target;
                                }
                            }
                            tinted.SetPixels32(pixels); tinted.Apply();
                            tinted.name = "ArtificerOrange_" + source.name;
                            copy.SetTexture("_MainTex", tinted);
                        }
                        finally { RenderTexture.ReleaseTemporary(temporary); }
                    }
                }
                catch (Exception ex) { Logger.LogWarning("Could not recolour " + original.name + ": " + ex.Message); }
                return copy;
            };
            // The armour material worn on the character is swapped as well as the renderers on the
            // dropped item.
            if (shared.m_armorMaterial != null) shared.m_armorMaterial = copyFor(shared.m_armorMaterial);
            foreach (var renderer in drop.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++) materials[i] = copyFor(materials[i]);
                renderer.sharedMaterials = materials;
            }
            Logger.LogInfo("Recoloured " + drop.name + " with " + cache.Count + " materials");
        }

        /// <summary>
        /// Returns the highest tier whose three pieces (hood, tunic, trousers) are all equipped, or
        /// -1 for a null player or no complete set.
        /// </summary>
        internal static int EquippedTier(Player p)
        {
            if (p == null) return -1;
            int mask = 0;
            foreach (var item in p.GetInventory().GetAllItems())
            {
                if (!item.m_equipped || item.m_shared == null) continue;
                int set = Array.IndexOf(GearNames, item.m_shared.m_setName); if (set < 0) continue;
                int slot = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet ? 0 : item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest ? 1 :
                    item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs ? 2 : -1;
                // Each tier owns three bits, at set*3 plus slot; e.g. the full tier 2 set sets
                // bits 6, 7 and 8.
                if (slot >= 0) mask |= 1 << (set * 3 + slot);
            }
            // Tiers are checked from highest down, so if two complete sets were somehow equipped,
            // the higher one wins; mixed pieces return -1.
            for (int tier = GearNames.Length - 1; tier >= 0; tier--) if (((mask >> tier * 3) & 7) == 7) return tier;
            return -1;
        }

        /// <summary>
        /// Kind of the pack held in the last frame, so the ready or requirement message shows only
        /// when it changes.
        /// </summary>
        private int lastHeldKind = -1;
        private void Update()
        {
            var p = Player.m_localPlayer;
            // Resetting on death or with no local player makes the message show again once a pack
            // is next held.
            if (p == null || p.IsDead()) { lastHeldKind = -1; return; }
            int held = EquippedKind(p);
            if (held != lastHeldKind)
            {
                lastHeldKind = held;
                if (held >= 0) p.Message(MessageHud.MessageType.Center, EquippedTier(p) >= RequiredTier[held] ? Kinds[held] + " pack ready: attack to deploy" : "Requires the complete " + SetNames[RequiredTier[held]] + " armour set");
            }
            // Clicks that go to the inventory or any UI element never deploy.
            if (InventoryGui.IsVisible() || (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())) return;
            // The player's TakeInput is used only if it exists and returns bool, blocking
            // deployment while the game ignores player input.
            var take = AccessTools.Method(p.GetType(), "TakeInput", Type.EmptyTypes);
            if (take != null && take.ReturnType == typeof(bool) && !(bool)take.Invoke(p, null)) return;
            // Both the raw left mouse button and the game's Attack binding count as a press.
            bool pressed = Input.GetMouseButtonDown(0) || (ZInput.instance != null && ZInput.GetButtonDown("Attack"));
            if (!pressed) return;
            // Kinds whose template failed to register can't be deployed.
            int kind = held; if (kind < 0 || !summons.ContainsKey(kind)) return;
            int tier = EquippedTier(p);
            if (tier < RequiredTier[kind]) { p.Message(MessageHud.MessageType.Center, "Requires the complete " + SetNames[RequiredTier[kind]] + " armour set"); return; }
            bool needsStamina = p.GetStamina() < Stamina[kind];
            bool needsEitr = p.GetEitr() < Eitr[kind];
            // When resources are short, the bar for each missing resource flashes and nothing is
            // spent.
            if (needsStamina || needsEitr)
            {
                if (needsStamina) FlashResourceBar(false);
                if (needsEitr) FlashResourceBar(true);
                return;
            }
            var cam = Camera.main;
            // The raycast reaches 25 m, but the next check limits deployment to 5 m from the
            // player's body.
            if (cam == null || !TryPlacementHit(p, cam, out var hit))
            {
                p.Message(MessageHud.MessageType.Center, "Aim at terrain or a building within 5 m");
                return;
            }
            if (Vector3.Distance(p.transform.position, hit.point) > 5f)
            {
                p.Message(MessageHud.MessageType.Center, "Aim closer to deploy");
                return;
            }

            // Deploy checks the tier and costs again before spending anything.
            Deploy(p, kind, tier, hit.point);
        }

        /// <summary>
        /// Finds the nearest ray hit that isn't the local player and accepts it only if it lies on
        /// terrain or a built piece.
        /// </summary>
        private static bool TryPlacementHit(Player p, Camera cam, out RaycastHit result)
        {
            result = default(RaycastHit);
            // RaycastAll returns hits unordered, so they are sorted by distance; trigger colliders
            // are ignored and every layer is tested.
            foreach (var candidate in Physics.RaycastAll(cam.transform.position, cam.transform.forward, 25f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (candidate.collider == null || candidate.collider.GetComponentInParent<Player>() == p) continue;
                // The first non-player hit decides, so aiming at an existing contraption or any
                // other object blocks placement rather than hitting through it.
                if (candidate.collider.GetComponentInParent<ArtificerSummon>() != null) return false;
                if (candidate.collider.GetComponentInParent<Heightmap>() == null && candidate.collider.GetComponentInParent<Piece>() == null) return false;
                result = candidate;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works out which pack is in the right hand, in three steps: the visible equipment's right
        /// item name, then the right-hand item's drop prefab, then any equipped inventory item. It
        /// returns -1 if none match.
        /// </summary>
        private static int EquippedKind(Player p)
        {
            var equipment = AccessTools.Field(typeof(Humanoid), "m_visEquipment")?.GetValue(p); var equipped = equipment != null ? AccessTools.Field(equipment.GetType(), "m_rightItem")?.GetValue(equipment) as string : null;
            for (int i = 0; i < PackNames.Length; i++) if (equipped == PackNames[i]) return i;
            // A newly picked-up inventory item is marked equipped before vanilla
            // attachment has necessarily populated VisEquipment. Accept the
            // equipped item's own prefab name for the right hand, then any
            // equipped inventory item.
            var right = AccessTools.Field(typeof(Humanoid), "m_rightItem")?.GetValue(p) as ItemDrop.ItemData;
            if (right?.m_dropPrefab != null)
                for (int i = 0; i < PackNames.Length; i++)
                    if (right.m_dropPrefab.name == PackNames[i]) return i;
            foreach (var item in p.GetInventory().GetAllItems().Where(x => x.m_equipped && x.m_dropPrefab != null))
                for (int i = 0; i < PackNames.Length; i++) if (item.m_dropPrefab.name == PackNames[i]) return i;
            return -1;
        }

        /// <summary>
        /// Flashes the native HUD bar for the missing resource, if the HUD
        /// exposes a matching parameterless flash or blink method.
        /// </summary>
        private void FlashResourceBar(bool eitr)
        {
            // Nothing flashes while the HUD doesn't exist.
            var hud = Hud.instance;
            if (hud == null) return;
            var methods = typeof(Hud).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.GetParameters().Length == 0 && (m.Name.IndexOf("flash", StringComparison.OrdinalIgnoreCase) >= 0 || m.Name.IndexOf("blink", StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();
            // Dumps HUD flash methods, resource fields and bar animators once, so the available
            // hooks can be seen in the log.
            if (!loggedHudHooks)
            {
                loggedHudHooks = true; Logger.LogInfo("HUD flash methods: " + string.Join(", ", methods.Select(m => m.Name).ToArray()));
                Logger.LogInfo("HUD resource fields: " + string.Join(", ", typeof(Hud).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => f.Name.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) >= 0 || f.Name.IndexOf("stamina", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(f => f.Name + ":" + f.FieldType.Name).ToArray()));
                Logger.LogInfo("HUD bar animations: " + string.Join(", ", hud.GetComponentsInChildren<Animator>(true)
                    .Where(a => a.name.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) >= 0 || a.name.IndexOf("stamina", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(a => a.name + "(" + string.Join("/", a.parameters.Select(p => p.name).ToArray()) + ")").ToArray()));
            }
            string resource = eitr ? "eitr" : "stamina";
            // Picks the first flash method that names the resource and isn't an upgrade animation
            // (both "upgrade" spellings are excluded); with no match nothing flashes.
            var marker = methods.FirstOrDefault(m =>
                m.Name.IndexOf(resource, StringComparison.OrdinalIgnoreCase) >= 0 &&
                m.Name.IndexOf("uppgrade", StringComparison.OrdinalIgnoreCase) < 0 &&
                m.Name.IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) < 0);
            if (marker != null) { try { marker.Invoke(hud, null); } catch (Exception ex) { Logger.LogWarning("Native resource flash failed: " + ex.Message); } }
        }

        /// <summary>
        /// Spends the costs, spawns the template at the aim point and plays placement effects and
        /// the player's place animation.
        /// </summary>
        private void Deploy(Player p, int kind, int tier, Vector3 point)
        {
            // Repeats Update's checks so Deploy can't spend resources or spawn when they fail.
            if (tier < RequiredTier[kind]) return;
            if (p.GetStamina() < Stamina[kind] || p.GetEitr() < Eitr[kind]) { if (p.GetStamina() < Stamina[kind]) FlashResourceBar(false); if (p.GetEitr() < Eitr[kind]) FlashResourceBar(true); return; }
            // Permit only one laid shield at a time.
            if (kind == 3 && ArtificerSummon.HasShield(p.GetPlayerID()))
            {
                p.Message(MessageHud.MessageType.Center, "Only one shield at a time");
                return;
            }
            // Costs are taken before spawning; nothing later in this method refunds them.
            p.UseStamina(Stamina[kind]); p.UseEitr(Eitr[kind]);
            // The contraption faces the player's horizontal forward direction, ignoring camera
            // pitch, and the inactive template copy is activated before Initialize.
            var go = UnityEngine.Object.Instantiate(summons[kind], point, Quaternion.LookRotation(Vector3.ProjectOnPlane(p.transform.forward, Vector3.up))); go.SetActive(true);
            // Initialize gets the owner's ID and the tier worn when it was deployed.
            go.GetComponent<ArtificerSummon>().Initialize(p.GetPlayerID(), tier);
            if (kind != 4) PlayBuildingPlaced(kind, p, point, go.transform.rotation);
            else
            {
                // The Obliterator plays the shared build sound followed by its
                // own placement thunder.
                object placement = AccessTools.Field(p.GetType(), "m_placeEffect")?.GetValue(p) ?? placementEffects[0];
                if (placement != null) PlayEffect(placement, point, go.transform.rotation, "build sound");
                ArtificerLightning.PlacementThunder(point);
            }
            // Trigger the character's placement animation, through ZSyncAnimation
            // when available and directly on the animator otherwise.
            var sync = p.GetComponent<ZSyncAnimation>();
            // The trigger is sent through ZSyncAnimation when it has a SetTrigger(string), else
            // set directly on the first child Animator only if it has a "place" parameter.
            var trigger = sync != null ? AccessTools.Method(sync.GetType(), "SetTrigger", new[] { typeof(string) }) : null;
            if (trigger != null) trigger.Invoke(sync, new object[] { "place" });
            else { var animator = p.GetComponentInChildren<Animator>(); if (animator != null && animator.parameters.Any(x => x.name == "place")) animator.SetTrigger("place"); }
            if (kind == 4)
                p.Message(MessageHud.MessageType.Center, "Obliterator charging! Clear the marked area!");
        }

        /// <summary>
        /// Speeds up reloading of crossbows that need it while the local player wears a tier 1 or
        /// higher set.
        /// </summary>
        private static void WeaponLoadTimePostfix(ItemDrop.ItemData __instance, ref float __result)
        {
            // Only weapons with an attack that requires reload and the Crossbows skill are
            // affected; the tier is read from the local player even though the item may belong to
            // someone else.
            var p = Player.m_localPlayer; if (p == null || __instance?.m_shared == null || __instance.m_shared.m_attack == null || !__instance.m_shared.m_attack.m_requiresReload || __instance.m_shared.m_skillType.ToString() != "Crossbows") return;
            int tier = EquippedTier(p);
            // Dividing by 1 + 0.2 × tier gives the tooltip's +20% per tier: at tier 2 a 3 s reload
            // becomes 3 / 1.4 ≈ 2.14 s, and tier 0 is unchanged.
            if (tier > 0) __result /= 1f + tier * .20f;
        }

        /// <summary>
        /// Harmony binds __2 to the third by-ref float of GetTotalFoodValue, which receives the
        /// armour set's maximum Eitr bonus.
        /// </summary>
        private static void FoodTotalPostfix(Player __instance, ref float __2)
        {
            // Any complete set, tier 0 included, adds a flat 50.
            if (EquippedTier(__instance) >= 0) __2 += 50f;
        }

        /// <summary>
        /// Adds 0.5 to the by-reference value ModifyEitrRegen adjusts, but only for a player
        /// wearing a complete set.
        /// </summary>
        private static void EitrRegenPostfix(SEMan __instance, ref float __0)
        {
            // SEMan is also used for non-player characters, so the as-cast skips them.
            var character = AccessTools.Field(typeof(SEMan), "m_character")?.GetValue(__instance) as Player;
            if (character != null && EquippedTier(character) >= 0) __0 += 0.5f;
        }
    }
}
