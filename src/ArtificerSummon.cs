/*
 * Runs one networked summoned structure that behaves in one of five ways chosen by Kind, which
 * Awake reads from the object's name prefix. Shared state lives in the ZDO (owner, tier, seconds
 * left, fired flag, attack and reload serials, removing flag). The owning client counts down,
 * picks targets and deals damage, and it writes serials that other clients watch so they can
 * replay the same animations. Initialize must run after spawning to set the owner and timer,
 * because Update does nothing except removal until RemainingKey exists. Removal sets a ZDO flag,
 * every client then breaks the model into fragments for 0.8s, and shield instances drive static
 * per-frame tracking of characters and projectiles crossing the dome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Artificer;

public sealed class ArtificerSummon : MonoBehaviour, Hoverable, Interactable
{
  /// <summary>
  /// ZDO keys shared by all clients: owner player id, tier, seconds left, and whether the trap has
  /// fired.
  /// </summary>
  private const string OwnerKey = "artificer_owner", TierKey = "artificer_tier", RemainingKey = "artificer_remaining", FiredKey = "artificer_fired";
  /// <summary>
  /// Attack serial: the owner increments it on each twig strike, and a changed value tells other
  /// clients to replay the attack animation.
  /// </summary>
  private const string TwigAttackKey = "artificer_twig_attack";
  private const string TwigFacingKey = "artificer_twig_facing";
  private const string RemovingKey = "artificer_removing";
  /// <summary>
  /// Used both for the dome scale (diameter 14.5) and for the inside/outside tests in Contain and
  /// ShieldProjectiles, so the two stay in agreement.
  /// </summary>
  private const float ShieldRadius = 7.25f;
  /// <summary>
  /// Live instances. HasShield, Contain and projectile tracking read this set. BeginRemoval removes
  /// an instance early so a dismantling shield stops working at once, and OnDestroy removes it
  /// again.
  /// </summary>
  private static readonly HashSet<ArtificerSummon> All = [];
  /// <summary>
  /// Kind indexes ArtificerPlugin.Kinds and ArtificerPlugin.Seconds.
  /// </summary>
  internal int Kind; private ZNetView view; private float nextShot; private bool detonated, removing; private float removalStarted; private bool obliteratorBreaking; private Vector3 originalScale;
  /// <summary>
  /// remaining below zero means the local timer has not yet been taken from the ZDO. reloadStarted
  /// below zero means no reload animation has started.
  /// </summary>
  private LineRenderer boundary, shotLine; private float jawClosedAt, remaining = -1f, reloadStarted = -1f; private Light chargeLight;
  /// <summary>
  /// -1 marks the first read, so a client joining late records the current serial without replaying
  /// an old shot.
  /// </summary>
  private int observedReload = -1;
  private float nextTimeSync; private Transform turretHead, reloadPart;
  private Vector3 reloadRest; private float lastReloadPitch;
  private readonly List<Renderer> loadedBolts = [];
  private Transform twigBody, twigFacing; private Quaternion twigFacingOffset;
  private float desiredTwigHeading; private bool hasTwigHeading;
  private Quaternion twigRestRotation;
  private float twigAttackUntil;
  private int observedTwigAttack = -1;
  private float nextFacingSync;
  private Transform trapVisual, trapArm1, trapArm2;
  private Quaternion trapArm1Closed, trapArm2Closed, trapArm1Open, trapArm2Open;
  private Transform trapBase;
  private Vector3 trapArm1RestPosition, trapArm2RestPosition, trapBaseRestPosition;
  /// <summary>
  /// -1 means the jaws are not closing. Otherwise it holds the Time.time at which the 0.3s close
  /// began.
  /// </summary>
  private float trapClosingStart = -1f;
  private readonly List<BreakPart> breakParts = [];

  /// <summary>
  /// The clamp keeps the index valid even if Kind were out of range.
  /// </summary>
  public string GetHoverName() => "Artificer " + ArtificerPlugin.Kinds[Mathf.Clamp(Kind, 0, 4)];
  public float GetHoverOffset() => 0;
  /// <summary>
  /// Kind 4 can never be dismantled. Held presses are ignored, and Dismiss enforces the owner
  /// check, so a failed check makes the interaction return false.
  /// </summary>
  public bool Interact(Humanoid user, bool hold, bool alt) => Kind != 4 && !hold && user is Player player && Dismiss(player.GetPlayerID());
  public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
  /// <summary>
  /// Until the local timer has synced (remaining &lt; 0), this reads seconds from the ZDO. The
  /// value is rounded up, so 12.3 shows "13s". Kind 4 gets no dismantle hint because it cannot be
  /// dismissed.
  /// </summary>
  public string GetHoverText() => GetHoverName() + "\nExpires in " + Mathf.CeilToInt(remaining < 0 && view != null && view.IsValid() ? view.GetZDO().GetFloat(RemainingKey) : Mathf.Max(0, remaining)) + "s" + (Kind == 4 ? "" : "\nPress E to dismantle");

  private void Awake()
  {
    // The first kind whose prefixed name matches wins. If none matches, Kind stays 0.
    for (var i = 0; i < ArtificerPlugin.Kinds.Length; ++i) if (name.StartsWith("ArtificerSummon" + ArtificerPlugin.Kinds[i], StringComparison.Ordinal)) { Kind = i; break; }
    view = GetComponent<ZNetView>();
    originalScale = transform.localScale;
    All.Add(this);
    // A flat box for Kind 0 and a tall box for the others, both solid rather than triggers.
    var hit = gameObject.AddComponent<BoxCollider>();
    hit.size = Kind == 0 ? new(1.7f, 0.4f, 1.7f) : new(1.5f, 2, 1.5f);
    hit.center = Kind == 0 ? new(0, 0.2f, 0) : new(0, 1, 0);
    hit.isTrigger = false;
    if (Kind == 0)
    {
      trapVisual = transform.childCount > 0 ? transform.GetChild(0) : null;
      ArmTrapVisual();
    }
    if (Kind == 1) PrepareTwig();
    if (Kind == 2) PrepareTurret();
    if (Kind == 3)
    {
      // Kind 3 halves every child, then lifts the children so the lowest enabled mesh sits at the
      // root's height. For example, root y 10 and lowest bound 9.4 gives a 0.6 lift.
      foreach (Transform child in transform) child.localScale *= 0.5f;
      var low = float.PositiveInfinity;
      foreach (var renderer in GetComponentsInChildren<MeshRenderer>(true)) if (renderer.enabled) low = Mathf.Min(low, renderer.bounds.min.y);
      if (!float.IsInfinity(low)) { var offset = transform.position.y - low; foreach (Transform child in transform) child.position += Vector3.up * offset; }
      MakeShieldDome();
    }
    if (Kind == 4)
    {
      // Update drives this light's intensity as the countdown runs out.
      var glow = new GameObject("obliterator charge glow");
      glow.transform.SetParent(transform, false);
      glow.transform.localPosition = Vector3.up * 1.5f;
      chargeLight = glow.AddComponent<Light>(); chargeLight.color = new(.62f, .7f, 1); chargeLight.range = 12;
    }
    // A ring radius of 8 matches the BlastEverything(8) radius used at detonation.
    if (Kind == 4)
      DrawBoundary(8f);
  }
  private void OnDestroy() => All.Remove(this);

  /// <summary>
  /// Writes owner, kind, tier and the starting seconds from ArtificerPlugin.Seconds[Kind]. If there
  /// is no ZDO it returns without setting anything, and the summon stays idle.
  /// </summary>
  internal void Initialize(long owner, int tier)
  {
    if (view == null) view = GetComponent<ZNetView>();
    var zdo = view == null ? null : view.GetZDO();
    if (zdo is null) return;
    zdo.Set(OwnerKey, owner); zdo.Set("artificer_kind", Kind); zdo.Set(TierKey, tier); remaining = ArtificerPlugin.Seconds[Kind]; zdo.Set(RemainingKey, remaining);
  }
  /// <summary>
  /// True if any live shield of this owner is not yet being removed.
  /// </summary>
  internal static bool HasShield(long owner) => All.Any(s => s != null && !s.removing && s.Kind == 3 && s.view != null && s.view.IsValid() && s.view.GetZDO().GetLong(OwnerKey) == owner);
  internal bool Dismiss(long playerId)
  {
    // Only the client owning the network view can dismiss, and only for the player id stored as
    // owner.
    if (Kind == 4 || removing || view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO().GetLong(OwnerKey) != playerId) return false;
    Remove(); return true;
  }
  /// <summary>
  /// Returns null when the owner player is not loaded. That empties Targets and leaves strikes
  /// without an attacker.
  /// </summary>
  private static Player FindOwner(long id) => Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == id);

  private void Update()
  {
    if (view == null || !view.IsValid()) return;
    var zdo = view.GetZDO();
    // Other clients begin removal when they see the flag set by the owner's Remove.
    if (!removing && zdo.GetBool(RemovingKey)) BeginRemoval();
    if (removing)
    {
      // Kind 4 waits 0.65s after removal began before shattering. It then restarts removalStarted
      // so the fragments get their own full 0.8s.
      if (Kind == 4 && !obliteratorBreaking)
      {
        if (Time.time - removalStarted < .65f) return;
        obliteratorBreaking = true;
        StartBreakingVisuals();
        EmitObliteratorBurst();
        removalStarted = Time.time;
      }
      // Fragments move linearly along Scatter and drop quadratically. At progress 0.5 the offset
      // is Scatter*0.5 plus 0.375 down.
      var progress = Mathf.Clamp01((Time.time - removalStarted) / .8f);
      foreach (var part in breakParts) if (part.Part != null)
        {
          part.Part.position = part.Position + part.Scatter * progress + Vector3.down * (1.5f * progress * progress);
          part.Part.rotation = part.Rotation * Quaternion.Euler(55 * progress, 90 * progress, -40 * progress);
        }
      // Every client destroys its local object, but only the owner destroys the networked object.
      // Fragments also self-destroy at 0.85s.
      if (progress >= 1) { if (view.IsOwner()) view.Destroy(); Object.Destroy(gameObject); }
      return;
    }
    var synced = zdo.GetFloat(RemainingKey, -1);
    if (synced < 0) return;
    // The local timer counts smoothly each frame and snaps to the synced value only when it drifts
    // by more than 1.25s.
    if (remaining < 0 || Mathf.Abs(remaining - synced) > 1.25f) remaining = synced;
    remaining = Mathf.Max(0, remaining - Time.deltaTime);
    // The owner publishes seconds left every 0.25s, and immediately once it reaches zero.
    if (view.IsOwner() && (Time.time >= nextTimeSync || remaining <= 0)) { zdo.Set(RemainingKey, remaining); nextTimeSync = Time.time + .25f; }
    if (boundary != null) boundary.enabled = true;
    if (Kind == 1)
    {
      var attack = zdo.GetInt(TwigAttackKey);
      // Only clients that do not own the view replay the attack, because the owner already played
      // it when striking.
      if (observedTwigAttack >= 0 && attack != observedTwigAttack && !view.IsOwner()) PlayTwigAttack();
      observedTwigAttack = attack;
      if (!view.IsOwner()) TurnTwig(zdo.GetFloat(TwigFacingKey, transform.eulerAngles.y));
    }
    if (Kind == 4 && chargeLight != null)
    {
      // Charge rises from 0 to 1 as the timer runs out. With half the time left, charge is 0.5,
      // intensity is 2 plus a pulse of up to 0.7, and the ring width is 0.19.
      var charge = 1f - Mathf.Clamp01(remaining / ArtificerPlugin.Seconds[4]);
      chargeLight.intensity = .5f + charge * 3f + Mathf.PingPong(Time.time * (3 + charge * 12), .7f);
      if (boundary != null) boundary.startWidth = boundary.endWidth = .08f + charge * .22f;
    }
    if (trapClosingStart >= 0)
    {
      // The jaw arms swing from open to closed over 0.3s after CloseTrap.
      var progress = Mathf.Clamp01((Time.time - trapClosingStart) / .3f);
      if (trapArm1 != null) trapArm1.localRotation = Quaternion.Slerp(trapArm1Open, trapArm1Closed, progress);
      if (trapArm2 != null) trapArm2.localRotation = Quaternion.Slerp(trapArm2Open, trapArm2Closed, progress);
    }
    // Lets other clients close the jaws once the owner marks the trap fired. Setting jawClosedAt
    // stops it from triggering again.
    if (Kind == 0 && zdo.GetBool(FiredKey) && jawClosedAt <= 0) { CloseTrap(); jawClosedAt = Time.time + .35f; }
    // nextShot is the shot time plus 2.8, so the tracer shows for 0.3s.
    if (shotLine != null && Time.time >= nextShot - 2.5f) shotLine.enabled = false;
    // After firing, the trap waits 0.35s, removes itself and does no further targeting.
    if (Kind == 0 && jawClosedAt > 0) { if (Time.time >= jawClosedAt) Remove(); return; }
    // The frame stamp is static, so only the first shield updated each frame polls characters and
    // projectiles.
    if (Kind == 3 && lastShieldPollFrame != Time.frameCount)
    {
      // Positions recorded before a frame without a poll are stale, so tracking starts over.
      if (lastShieldPollFrame != Time.frameCount - 1) { LastPositions.Clear(); LastProjectiles.Clear(); }
      lastShieldPollFrame = Time.frameCount;
      // Iterates a copy of the character list.
      foreach (var character in Character.GetAllCharacters().ToArray()) ShieldMovement.Track(character);
      foreach (var projectile in Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None)) ShieldProjectiles.Track(projectile);
    }
    // Everything below runs only on the owning client.
    if (!view.IsOwner()) return;
    if (remaining <= 0)
    {
      // The finally block ensures the summon is removed even if detonation throws.
      try
      {
        if (Kind == 4 && !detonated) Detonate();
      }
      finally
      {
        Remove();
      }
      return;
    }
    // Shield and obliterator never pick targets.
    if (Kind == 3 || Kind == 4) return;
    // Attack radius by kind: twig 3.8, turret 28, trap 2.1.
    var radius = Kind == 1 ? 3.8f : Kind == 2 ? 28 : 2.1f;
    var target = Targets(radius)
      .OrderBy(c => (c.transform.position - transform.position).sqrMagnitude).FirstOrDefault();
    if (Kind == 2 && target != null) AimTurret(target.transform.position + Vector3.up);
    if (Kind == 1 && target != null)
    {
      var toward = Vector3.ProjectOnPlane(target.transform.position - transform.position, Vector3.up);
      if (toward.sqrMagnitude > .01f)
      {
        var heading = Quaternion.LookRotation(toward, Vector3.up).eulerAngles.y;
        TurnTwig(heading);
        // The facing is published at most every 0.1s. Other clients smooth it in LateUpdate.
        if (Time.time >= nextFacingSync) { zdo.Set(TwigFacingKey, heading); nextFacingSync = Time.time + .1f; }
      }
    }
    // nextShot starts at 0, so a trap fires on the first frame a target is in range.
    if (Time.time < nextShot) return;
    if (target == null) return;
    if (Kind == 0)
    {
      // The trap sets the fired flag first so other clients close too, then deals 75 pierce with
      // forced stagger.
      zdo.Set(FiredKey, true); CloseTrap(); Strike(target, 75, true);
      jawClosedAt = Time.time + .35f;
    }
    else if (Kind == 1)
    {
      // The twig deals 50, bumps the attack serial that other clients watch, plays the attack
      // locally and cools down for 1.8s.
      Strike(target, 50); observedTwigAttack = zdo.GetInt(TwigAttackKey) + 1; zdo.Set(TwigAttackKey, observedTwigAttack); PlayTwigAttack(); nextShot = Time.time + 1.8f;
    }
    else
    {
      // The turret deals 120, draws a tracer, starts the reload animation, bumps the reload serial
      // for other clients and cools down for 2.8s.
      Strike(target, 120);
      DrawShot(target.transform.position);
      reloadStarted = Time.time;
      ArtificerPlugin.PlayBallistaShot(turretHead != null ? turretHead.position : transform.position, turretHead != null ? turretHead.rotation : transform.rotation);
      observedReload = zdo.GetInt("artificer_reload_serial") + 1;
      zdo.Set("artificer_reload_serial", observedReload);
      nextShot = Time.time + 2.8f;
    }
  }
  private bool ClearShot(Character target)
  {
    var from = transform.position + Vector3.up * 1.5f; var to = target.transform.position + Vector3.up;
    if (!Physics.Raycast(from, (to - from).normalized, out var hit, Vector3.Distance(from, to))) return true;
    return hit.collider.GetComponentInParent<Character>() == target;
  }
  /// <summary>
  /// Evaluated lazily. Returns nothing if the owner is absent, and excludes dead, player, tamed and
  /// non-hostile characters. Distance is compared squared against radius squared.
  /// </summary>
  private IEnumerable<Character> Targets(float radius)
  {
    var owner = FindOwner(view.GetZDO().GetLong(OwnerKey));
    if (owner == null) yield break;
    foreach (var character in Character.GetAllCharacters())
      if (character != null && !character.IsDead() && !character.IsPlayer() &&
          !character.IsTamed() && IsHostile(owner, character) && (character.transform.position - transform.position).sqrMagnitude <= radius * radius)
        yield return character;
  }

  private void Strike(Character target, float damage, bool forceStagger = false)
  {
    // Pierce damage with stagger multiplier 0.
    var hit = new HitData(); hit.m_damage.m_pierce = damage; hit.m_staggerMultiplier = 0; hit.m_point = target.transform.position;
    var owner = FindOwner(view.GetZDO().GetLong(OwnerKey));
    if (owner != null) hit.SetAttacker(owner);
    target.Damage(hit);
    // For a forced stagger, calls a Stagger(Vector3) method through reflection if the target type
    // has one, pushing away from the summon.
    if (forceStagger && !target.IsDead())
    {
      var stagger = AccessTools.Method(target.GetType(), "Stagger", [typeof(Vector3)]);
      if (stagger is not null) stagger.Invoke(target, [(target.transform.position - transform.position).normalized]);
    }
  }

  /// <summary>
  /// The detonated flag lets other clients play the lightning in BeginRemoval. The finally block
  /// plays the lightning here even if an effect throws.
  /// </summary>
  private void Detonate()
  {
    detonated = true;
    if (view != null && view.IsValid() && view.IsOwner()) view.GetZDO().Set("artificer_detonated", true);
    try
    {
      PlayVisualTrigger("incinerate");
      PlayVisualTrigger("activate");
      // Each enabled animator plays the first clip whose name contains either substring.
      foreach (var animator in GetComponentsInChildren<Animator>(true))
        if (animator.enabled && animator.runtimeAnimatorController != null)
          foreach (var clip in animator.runtimeAnimatorController.animationClips)
            if (clip != null && (clip.name.IndexOf("incinerat", StringComparison.OrdinalIgnoreCase) >= 0 || clip.name.IndexOf("lightning", StringComparison.OrdinalIgnoreCase) >= 0)) { animator.Play(clip.name, 0, 0); break; }
      BlastEverything(8);
      DigSmallCrater();
      PlayDestructionEffect();
    }
    finally { ArtificerLightning.Strike(transform.position + Vector3.up * .35f, ArtificerPlugin.GetObliteratorSound()); }
  }

  private void BlastEverything(float radius)
  {
    // One object can have several colliders in the sphere, so instance ids ensure each behaviour
    // is hit only once.
    var damaged = new HashSet<int>();
    foreach (var collider in Physics.OverlapSphere(transform.position, radius))
    {
      if (collider == null) continue;
      foreach (var behaviour in collider.GetComponentsInParent<MonoBehaviour>(true))
      {
        if (behaviour == null || behaviour is ArtificerSummon) continue;
        var type = behaviour.GetType().Name;
        // Character subclasses pass through the `is` check, while the other types must match the
        // exact type name.
        if (type != "Character" && behaviour is not Character && type != "WearNTear" && type != "Destructible" && type != "TreeBase" && type != "TreeLog" && type != "MineRock" && type != "MineRock5") continue;
        if (!damaged.Add(behaviour.GetInstanceID())) continue;
        var hit = new HitData(); hit.m_damage.m_pierce = 2000;
        // Trees take chop damage and rocks take pickaxe damage instead of pierce, each 2000.
        if (type == "TreeBase" || type == "TreeLog") { hit.m_damage.m_pierce = 0; hit.m_damage.m_chop = 2000; }
        if (type == "MineRock" || type == "MineRock5") { hit.m_damage.m_pierce = 0; hit.m_damage.m_pickaxe = 2000; }
        // The tool tier is set by reflection, converting 4 to whatever type the field has.
        var tier = AccessTools.Field(typeof(HitData), "m_toolTier");
        if (tier is not null) tier.SetValue(hit, Convert.ChangeType(4, tier.FieldType));
        var hitCollider = AccessTools.Field(typeof(HitData), "m_hitCollider");
        if (hitCollider is not null) hitCollider.SetValue(hit, collider);
        hit.m_point = collider.ClosestPoint(transform.position);
        hit.m_dir = (behaviour.transform.position - transform.position).normalized;
        // Damage is found by reflection on the concrete type and skipped where no Damage(HitData)
        // exists.
        var damage = AccessTools.Method(behaviour.GetType(), "Damage", [typeof(HitData)]);
        if (damage is not null) damage.Invoke(behaviour, [hit]);
      }
    }
  }

  /// <summary>
  /// Spawns the "digg_v2" prefab at half scale at the summon's position. It does nothing if the
  /// prefab is not found.
  /// </summary>
  private void DigSmallCrater()
  { var source = PrefabManager.Instance.GetPrefab("digg_v2"); if (source == null) return; var crater = Instantiate(source, transform.position, Quaternion.identity); crater.name = "ArtificerObliteratorCrater"; crater.transform.localScale = Vector3.one * .5f; }
  private void Remove()
  {
    // Repeated calls do nothing. The owner sets the ZDO flag so other clients start removal too.
    if (removing) return;
    if (view != null && view.IsValid() && view.IsOwner()) view.GetZDO().Set(RemovingKey, true);
    BeginRemoval();
  }

  private void BeginRemoval()
  {
    if (removing) return;
    removing = true; removalStarted = Time.time;
    // Kind 4 defers its fragments to Update after 0.65s. A non-owner plays the lightning only if
    // the owner actually detonated, because the owner already played it in Detonate.
    if (Kind == 4)
    {
      if (view != null && view.IsValid() && !view.IsOwner() && view.GetZDO().GetBool("artificer_detonated"))
        ArtificerLightning.Strike(transform.position + Vector3.up * .35f, ArtificerPlugin.GetObliteratorSound());
      if (boundary != null) boundary.enabled = false;
      if (chargeLight != null) chargeLight.enabled = false;
      All.Remove(this);
      return;
    }
    StartBreakingVisuals();
    All.Remove(this);
    // The owner client plays the dismantle effect.
    if (view != null && view.IsValid() && view.IsOwner()) ArtificerPlugin.PlayBuildingDismantled(Kind, transform.position, transform.rotation);
  }

  private void EmitObliteratorBurst()
  {
    var burst = new GameObject("Artificer obliterator burst");
    burst.transform.position = transform.position + Vector3.up * .7f;
    var particles = burst.AddComponent<ParticleSystem>();
    var main = particles.main;
    // A one-shot burst with emission off, so only the Emit(100) call spawns particles, falling
    // under half gravity.
    main.loop = false; main.playOnAwake = false; main.startLifetime = 1.1f; main.startSpeed = 7;
    main.startSize = .19f; main.startColor = new(.45f, .82f, 1); main.gravityModifier = .5f; main.maxParticles = 160;
    var emission = particles.emission; emission.enabled = false;
    var shape = particles.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = .45f;
    particles.GetComponent<ParticleSystemRenderer>().material = new(
      Shader.Find("Particles/Additive") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Standard"));
    // The material created here is destroyed along with the burst after 2.5s.
    Object.Destroy(particles.GetComponent<ParticleSystemRenderer>().sharedMaterial, 2.5f);
    particles.Emit(100);
    Object.Destroy(burst, 2.5f);
  }

  private void StartBreakingVisuals()
  {
    // Animators are disabled so they stop driving the model once it breaks apart.
    foreach (var animator in GetComponentsInChildren<Animator>(true)) animator.enabled = false;
    if (boundary != null) boundary.enabled = false;
    var fragments = 0;
    foreach (var renderer in GetComponentsInChildren<Renderer>(true))
    {
      if (!renderer.enabled) continue;
      // Helper objects named with the "Artificer " prefix (dome, range ring, tracer) are hidden
      // without spawning fragments.
      if (renderer.gameObject.name.StartsWith("Artificer ")) { renderer.enabled = false; continue; }
      Mesh mesh = null;
      // A skinned mesh is baked into a temporary mesh so the fragment matches its current pose,
      // and that mesh is freed after 0.85s.
      if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh != null)
      {
        mesh = new();
        skinned.BakeMesh(mesh);
        Object.Destroy(mesh, .85f);
      }
      else
      {
        var meshFilter = renderer.GetComponent<MeshFilter>();
        if (meshFilter != null) mesh = meshFilter.sharedMesh;
      }
      // Kinds 1, 3 and 4 scatter small cubes tinted with the renderer's material: 4 per renderer
      // up to 48 for Kind 4, and 2 per renderer up to 12 otherwise. Because counts start at 0, the
      // caps land exactly.
      if ((Kind == 1 || Kind == 3 || Kind == 4) && fragments < (Kind == 4 ? 48 : 12))
      {
        for (var i = 0; i < (Kind == 4 ? 4 : 2); ++i)
        {
          var shard = GameObject.CreatePrimitive(PrimitiveType.Cube);
          shard.name = "Artificer break fragment";
          Object.Destroy(shard.GetComponent<Collider>());
          shard.transform.position = renderer.bounds.center + Random.insideUnitSphere * .2f;
          shard.transform.rotation = Random.rotation;
          shard.transform.localScale = new Vector3(.06f, .12f, .08f) * (Kind == 4 ? 2.2f : Kind == 3 ? 1.4f : 1);
          shard.GetComponent<MeshRenderer>().sharedMaterial = renderer.sharedMaterial;
          // Stepping by about 2.4 radians per fragment spreads scatter directions around the
          // circle without clustering.
          var angle = fragments * 2.39996f;
          breakParts.Add(new() { Part = shard.transform, Position = shard.transform.position, Rotation = shard.transform.rotation,
            Scatter = new(Mathf.Cos(angle) * (Kind == 4 ? 3.5f : .9f), Kind == 4 ? 1.7f : .4f, Mathf.Sin(angle) * (Kind == 4 ? 3.5f : .9f)) });
          Object.Destroy(shard, .85f);
          ++fragments;
        }
      }
      else if (Kind != 1 && Kind != 3 && Kind != 4 && mesh != null && fragments < 18)
      {
        var part = new GameObject("Artificer break fragment");
        part.transform.position = renderer.transform.position;
        part.transform.rotation = renderer.transform.rotation;
        part.transform.localScale = renderer.transform.lossyScale;
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
        var angle = fragments * 2.39996f;
        breakParts.Add(new() { Part = part.transform, Position = part.transform.position, Rotation = part.transform.rotation,
          Scatter = new(Mathf.Cos(angle) * .7f, .45f + (fragments % 3) * .12f, Mathf.Sin(angle) * .7f) });
        Object.Destroy(part, .85f); ++fragments;
      }
      // The original renderer is hidden whether or not a fragment was made for it.
      renderer.enabled = false;
    }
  }

  private static Material Translucent(Color color)
  {
    // Falls back through shaders, then to the plugin object's renderer shader, and returns null if
    // none is found.
    var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
    var existing = ArtificerPlugin.Instance != null ? ArtificerPlugin.Instance.GetComponent<Renderer>() : null;
    if (shader == null && existing != null && existing.sharedMaterial != null) shader = existing.sharedMaterial.shader;
    if (shader == null) return null;
    var material = new Material(shader) { color = color };
    // _Cull 0 renders both faces, so the dome stays visible from inside.
    material.SetInt("_Cull", 0);
    return material;
  }

  private void MakeShieldDome()
  {
    var dome = GameObject.CreatePrimitive(PrimitiveType.Sphere);
    dome.name = "Artificer shield field";
    dome.transform.SetParent(transform, false);
    dome.transform.localPosition = Vector3.zero;
    dome.transform.localScale = Vector3.one * ShieldRadius * 2;
    var collider = dome.GetComponent<Collider>();
    // The collider is removed so the dome does not physically block anything. Containment is done
    // by distance checks instead.
    if (collider != null) Object.Destroy(collider);
    dome.GetComponent<Renderer>().sharedMaterial = Translucent(new(.18f, .65f, 1f, .22f));
  }

  private void CloseTrap()
  {
    // Starts the 0.3s slerp in Update and fires any matching animator triggers.
    trapClosingStart = Time.time;
    PlayVisualTrigger("trigger");
    PlayVisualTrigger("close");
  }

  private void ArmTrapVisual()
  {
    var meshes = GetComponentsInChildren<MeshFilter>(true);
    // Arm and base parts are found by mesh name, taking only those whose MeshRenderer is enabled.
    trapArm1 = meshes.FirstOrDefault(m => m.sharedMesh != null && m.sharedMesh.name == "Arm1" && (m.GetComponent<MeshRenderer>()?.enabled ?? false))?.transform;
    trapArm2 = meshes.FirstOrDefault(m => m.sharedMesh != null && m.sharedMesh.name == "Arm2" && (m.GetComponent<MeshRenderer>()?.enabled ?? false))?.transform;
    trapBase = meshes.FirstOrDefault(m => m.sharedMesh != null && m.sharedMesh.name == "Base" && (m.GetComponent<MeshRenderer>()?.enabled ?? false))?.transform;
    if (trapArm1 != null)
    {
      trapArm1RestPosition = trapArm1.localPosition;
      // The authored pose counts as closed. The arms start opened 65° in opposite directions about
      // X, and Update swings them back.
      trapArm1Closed = trapArm1.localRotation;
      trapArm1Open = trapArm1Closed * Quaternion.Euler(65, 0, 0);
      trapArm1.localRotation = trapArm1Open;
    }
    if (trapArm2 != null)
    {
      trapArm2RestPosition = trapArm2.localPosition;
      trapArm2Closed = trapArm2.localRotation;
      trapArm2Open = trapArm2Closed * Quaternion.Euler(-65, 0, 0);
      trapArm2.localRotation = trapArm2Open;
    }
    if (trapBase != null)
    {
      trapBaseRestPosition = trapBase.localPosition;
    }
    foreach (var animator in GetComponentsInChildren<Animator>(true))
    {
      foreach (var parameter in animator.parameters)
        if (parameter.type is AnimatorControllerParameterType.Bool && (parameter.name.IndexOf("armed", StringComparison.OrdinalIgnoreCase) >= 0 || parameter.name.IndexOf("open", StringComparison.OrdinalIgnoreCase) >= 0)) animator.SetBool(parameter.name, true);
      foreach (var state in new[] { "Open", "open", "Armed", "armed" })
        if (animator.HasState(0, Animator.StringToHash(state))) { animator.Play(state, 0, 0); break; }
    }
  }
  private void PrepareTwig()
  {
    var animator = GetComponentsInChildren<Animator>(true).FirstOrDefault();
    twigFacing = animator != null ? animator.transform : null;
    // Stores the model's rotation relative to the root's yaw, so a later heading can be applied
    // while keeping the authored offset.
    if (twigFacing != null) twigFacingOffset = Quaternion.Inverse(Quaternion.Euler(0, transform.eulerAngles.y, 0)) * twigFacing.rotation;
    foreach (var each in GetComponentsInChildren<Animator>(true))
    {
      each.enabled = true;
      foreach (var parameter in each.parameters)
        if (parameter.type is AnimatorControllerParameterType.Bool && parameter.name.IndexOf("ground", StringComparison.OrdinalIgnoreCase) >= 0)
          each.SetBool(parameter.name, true);
      foreach (var state in new[] { "Idle", "idle" })
        if (each.HasState(0, Animator.StringToHash(state))) { each.Play(state, 0, 0); break; }
    }
    // The body to sway is the root bone of the tallest skinned mesh, falling back to the tallest
    // other mesh.
    twigBody = GetComponentsInChildren<SkinnedMeshRenderer>(true)
      .Where(r => r.sharedMesh != null).OrderByDescending(r => r.bounds.size.y)
      .Select(r => r.rootBone != null ? r.rootBone : r.transform).FirstOrDefault();
    if (twigBody == null) twigBody = GetComponentsInChildren<MeshRenderer>(true)
      .Where(r => r.transform != transform && r.sharedMaterial != null).OrderByDescending(r => r.bounds.size.y)
      .Select(r => r.transform).FirstOrDefault();
    if (twigBody != null) twigRestRotation = twigBody.localRotation;
  }
  /// <summary>
  /// Only stores the heading. LateUpdate turns toward it at 540°/s.
  /// </summary>
  private void TurnTwig(float heading) { desiredTwigHeading = heading; hasTwigHeading = true; }
  /// <summary>
  /// Runs after animation, so these rotations override animator output for that frame.
  /// </summary>
  private void LateUpdate()
  {
    if (removing) return;
    if (Kind == 1 && hasTwigHeading && twigFacing != null)
    {
      var destination = Quaternion.Euler(0, desiredTwigHeading, 0) * twigFacingOffset;
      twigFacing.rotation = Quaternion.RotateTowards(twigFacing.rotation, destination, 540 * Time.deltaTime);
    }
    AnimateTwig();
    AnimateReload();
  }
  private void PlayTwigAttack()
  {
    // Opens a 0.55s window in which AnimateTwig applies a procedural swing.
    twigAttackUntil = Time.time + .55f;
    foreach (var each in GetComponentsInChildren<Animator>(true))
    {
      if (!each.enabled || each.runtimeAnimatorController == null) continue;
      // Candidate states come from attack/swing clip names, then fixed fallbacks. The first state
      // that exists is crossfaded in over 0.06s.
      var attacks = each.runtimeAnimatorController.animationClips.Where(c => c != null &&
        (c.name.IndexOf("attack", StringComparison.OrdinalIgnoreCase) >= 0 ||
         c.name.IndexOf("swing", StringComparison.OrdinalIgnoreCase) >= 0)).Select(c => c.name)
        .Concat(["Attack", "attack", "Attack1", "attack1", "Swing", "swing"]);
      foreach (var attack in attacks)
        if (each.HasState(0, Animator.StringToHash(attack))) { each.CrossFadeInFixedTime(attack, .06f, 0, 0); break; }
    }
  }
  private void AnimateTwig()
  {
    if (Kind != 1 || twigBody == null) return;
    if (Time.time < twigAttackUntil)
    {
      // The swing follows a sine hump that peaks mid-attack: at phase 0.5 it yaws -12° and rolls
      // 25°.
      var phase = Mathf.Clamp01(1 - (twigAttackUntil - Time.time) / .55f);
      twigBody.localRotation = twigRestRotation * Quaternion.Euler(
        0, -12 * Mathf.Sin(phase * Mathf.PI), 25 * Mathf.Sin(phase * Mathf.PI));
    }
    else if (!GetComponentsInChildren<Animator>(true).Any(a => a.enabled && a.runtimeAnimatorController != null))
      twigBody.localRotation = twigRestRotation * Quaternion.Euler(0, 0, Mathf.Sin(Time.time * 1.7f));
  }
  private void PrepareTurret()
  {
    // The pivot is searched in three steps: exact name, then a name keyword with renderers below
    // it, then the parent of the highest renderer.
    turretHead = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "ArtificerTurretHead");
    if (turretHead == null) turretHead = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t != transform && (t.name.IndexOf("turret", StringComparison.OrdinalIgnoreCase) >= 0 || t.name.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0 || t.name.IndexOf("rotation", StringComparison.OrdinalIgnoreCase) >= 0) && t.GetComponentsInChildren<Renderer>(true).Length > 0);
    if (turretHead == null) turretHead = GetComponentsInChildren<Renderer>(true).OrderByDescending(r => r.bounds.center.y).Select(r => r.transform.parent).FirstOrDefault(t => t != null && t != transform);
    if (turretHead != null)
    {
      foreach (var each in GetComponentsInChildren<MeshRenderer>(true))
      {
        if (!each.enabled || each.transform == turretHead || each.transform.IsChildOf(turretHead)) continue;
        var mesh = each.GetComponent<MeshFilter>()?.sharedMesh;
        // Neck meshes outside the pivot are reparented under it, keeping world pose, so they turn
        // with the head.
        if (string.Equals(mesh?.name, "Neck", StringComparison.OrdinalIgnoreCase))
        {
          each.transform.SetParent(turretHead, true);
          ArtificerPlugin.LogBallistaPart("Attached ballista Neck to turning pivot");
        }
      }
      reloadPart = turretHead.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t != turretHead && (t.name.IndexOf("string", StringComparison.OrdinalIgnoreCase) >= 0 || t.name.IndexOf("reload", StringComparison.OrdinalIgnoreCase) >= 0));
      if (reloadPart != null) reloadRest = reloadPart.localPosition;
      foreach (var renderer in turretHead.GetComponentsInChildren<Renderer>(true))
      {
        if (!renderer.enabled) continue;
        var names = renderer.name + " " + renderer.GetComponent<MeshFilter>()?.sharedMesh?.name;
        for (var up = renderer.transform.parent; up != null && up != turretHead; up = up.parent) names += " " + up.name;
        // A renderer counts as a loaded bolt if its name, mesh name or any parent up to the pivot
        // mentions bolt, arrow or missile.
        if (names.IndexOf("bolt", StringComparison.OrdinalIgnoreCase) >= 0 || names.IndexOf("arrow", StringComparison.OrdinalIgnoreCase) >= 0 || names.IndexOf("missile", StringComparison.OrdinalIgnoreCase) >= 0) loadedBolts.Add(renderer);
      }
    }
  }
  private void AnimateReload()
  {
    if (Kind != 2 || turretHead == null || removing) return;
    if (view != null && view.IsValid() && !view.IsOwner())
    {
      var serial = view.GetZDO().GetInt("artificer_reload_serial");
      // Other clients start the reload and shot effect when the owner's serial changes.
      if (observedReload >= 0 && serial != observedReload) { reloadStarted = Time.time; ArtificerPlugin.PlayBallistaShot(turretHead.position, turretHead.rotation); }
      observedReload = serial;
    }
    if (reloadStarted < 0) return;
    var phase = Mathf.Clamp01((Time.time - reloadStarted) / 2.8f);
    // The previous pitch is undone before the new one is applied, so pitch never accumulates on
    // top of the aim.
    turretHead.rotation *= Quaternion.Euler(-lastReloadPitch, 0, 0);
    // Rises to full over the first 30% and falls over the rest. Phase 0.15 and phase 0.65 both
    // give curve 0.5, which is 6.5° of pitch.
    var curve = phase < .3f ? phase / .3f : (1 - phase) / .7f;
    lastReloadPitch = 13f * Mathf.Clamp01(curve);
    turretHead.rotation *= Quaternion.Euler(lastReloadPitch, 0, 0);
    if (reloadPart != null) reloadPart.localPosition = reloadRest + Vector3.back * (.12f * Mathf.Clamp01(curve));
    // Bolts stay hidden until 80% of the 2.8s reload, that is 2.24s after the shot.
    foreach (var bolt in loadedBolts) if (bolt != null) bolt.enabled = phase >= .8f;
  }
  private void AimTurret(Vector3 point)
  {
    if (turretHead == null) return;
    // Strips any reload pitch and zeroes it before aiming, so the two do not compound.
    turretHead.rotation *= Quaternion.Euler(-lastReloadPitch, 0, 0);
    lastReloadPitch = 0;
    // Yaw only: aims at the target's horizontal direction at 180°/s, skipping near-vertical cases.
    var toward = Vector3.ProjectOnPlane(point - turretHead.position, Vector3.up);
    if (toward.sqrMagnitude < .01f) return;
    var desired = Quaternion.LookRotation(toward, Vector3.up);
    turretHead.rotation = Quaternion.RotateTowards(turretHead.rotation, desired, 180 * Time.deltaTime);
  }
  private void PlayDestructionEffect() => ArtificerPlugin.PlayBuildingDestroyed(Kind, transform.position, transform.rotation);
  private void PlayVisualTrigger(string name)
  {
    // Only active animators that declare a trigger with this name are set.
    foreach (var animator in GetComponentsInChildren<Animator>())
      if (animator.parameters.Any(p => p.name == name && p.type == AnimatorControllerParameterType.Trigger))
        animator.SetTrigger(name);
  }
  private void DrawShot(Vector3 target)
  {
    // The tracer object is created once and reused for every shot.
    if (shotLine == null)
    {
      var line = new GameObject("ballista shot"); line.transform.SetParent(transform, false); shotLine = line.AddComponent<LineRenderer>();
      shotLine.positionCount = 2; shotLine.useWorldSpace = true; shotLine.startWidth = .07f; shotLine.endWidth = .015f;
      shotLine.material = Translucent(new(.9f, .78f, .45f, .9f));
    }
    shotLine.SetPosition(0, transform.position + Vector3.up * 1.6f);
    shotLine.SetPosition(1, target + Vector3.up); shotLine.enabled = true;
  }

  private void DrawBoundary(float radius)
  {
    var line = new GameObject("Artificer range warning"); line.transform.SetParent(transform, false);
    // 65 points in local space, with the last point at 2π coinciding with the first, give 64
    // segments.
    boundary = line.AddComponent<LineRenderer>(); boundary.useWorldSpace = false; boundary.loop = true; boundary.positionCount = 65;
    boundary.startWidth = boundary.endWidth = Kind == 4 ? .14f : .08f;
    boundary.material = Translucent(Kind == 4 ? new(1, .2f, .05f, .85f) : new(.3f, .8f, 1, .8f));
    boundary.startColor = boundary.endColor = Kind == 4 ? new(1, .2f, .05f, .85f) : new(.3f, .8f, 1, .8f);
    for (var i = 0; i < boundary.positionCount; ++i)
    { var angle = i * Mathf.PI * 2 / (boundary.positionCount - 1); boundary.SetPosition(i, new(Mathf.Cos(angle) * radius, .15f, Mathf.Sin(angle) * radius)); }
  }

  internal static void Contain(Character character, Vector3 previous)
  {
    // Affects only hostile, non-player, untamed characters whose network view this client owns.
    if (character == null || character.IsPlayer() || character.IsTamed()) return;
    var netView = character.GetComponent<ZNetView>();
    if (netView != null && !netView.IsOwner()) return;
    foreach (var shield in All.ToArray())
    {
      if (shield == null || shield.removing || shield.Kind != 3 || shield.view == null || !shield.view.IsValid()) continue;
      var owner = FindOwner(shield.view.GetZDO().GetLong(OwnerKey));
      if (owner == null || !IsHostile(owner, character)) continue;
      // A crossing in either direction snaps the character back. For example, previous distance
      // 7.0 and current 7.4 from the center means a crossing, so the character returns to the old
      // position.
      var wasInside = Vector3.Distance(previous, shield.transform.position) < ShieldRadius;
      var isInside = Vector3.Distance(character.transform.position, shield.transform.position) < ShieldRadius;
      if (wasInside != isInside) character.transform.position = previous;
    }
  }

  private static bool IsHostile(Player owner, Character target)
  {
    // Hostile means not in the owner's faction and not in the two excluded factions, compared by
    // name.
    if (owner == null || target == null || target.IsPlayer() || target.IsTamed()) return false;
    var faction = target.GetFaction().ToString();
    return faction != owner.GetFaction().ToString() && faction != "AnimalsVeg" && faction != "Dverger";
  }

  /// <summary>
  /// A fragment's start pose and its scatter vector, used by the removal animation in Update.
  /// </summary>
  private sealed class BreakPart { internal Transform Part; internal Vector3 Position; internal Quaternion Rotation; internal Vector3 Scatter; }

  private static class ShieldMovement
  {
    internal static void Track(Character character)
    {
      if (character == null) return;
      // The previous position is the one recorded the frame before. Update clears these records
      // when a poll frame is skipped.
      if (LastPositions.TryGetValue(character, out var previous)) Contain(character, previous);
      LastPositions[character] = character.transform.position;
      // Destroyed Unity objects compare equal to null, so their keys are pruned once the map
      // passes 1024 entries.
      if (LastPositions.Count > 1024) foreach (var key in LastPositions.Keys.Where(k => k == null).ToArray()) LastPositions.Remove(key);
    }
  }

  private static class ShieldProjectiles
  {
    internal static void Track(Projectile projectile)
    {
      if (projectile == null) return;
      var netView = projectile.GetComponent<ZNetView>();
      if (netView != null && !netView.IsOwner()) return;
      var current = projectile.transform.position;
      if (LastProjectiles.TryGetValue(projectile, out var previous))
        foreach (var shield in All.ToArray())
        {
          if (shield == null || shield.removing || shield.Kind != 3 || shield.view == null || !shield.view.IsValid()) continue;
          var center = shield.transform.position;
          var wasInside = Vector3.Distance(previous, center) < ShieldRadius;
          var isInside = Vector3.Distance(current, center) < ShieldRadius;
          var segment = current - previous;
          // Finds the point on this frame's path nearest the dome center, so a fast projectile
          // passing clean through the dome in one frame is also caught.
          var nearest = segment.sqrMagnitude > .0001f ? Mathf.Clamp01(Vector3.Dot(center - previous, segment) / segment.sqrMagnitude) : 0;
          if (wasInside != isInside || (!wasInside && !isInside && Vector3.Distance(previous + segment * nearest, center) < ShieldRadius))
          { LastProjectiles.Remove(projectile); if (netView != null && netView.IsValid()) netView.Destroy(); else Object.Destroy(projectile.gameObject); return; }
        }
      LastProjectiles[projectile] = current;
      if (LastProjectiles.Count > 1024) foreach (var key in LastProjectiles.Keys.Where(k => k == null).ToArray()) LastProjectiles.Remove(key);
    }
  }

  /// <summary>
  /// Last known positions, shared by all shields and filled once per frame by the polling shield.
  /// </summary>
  private static readonly Dictionary<Character, Vector3> LastPositions = [];
  private static readonly Dictionary<Projectile, Vector3> LastProjectiles = [];
  /// <summary>
  /// The frame number of the last poll, used to limit polling to one per frame and to detect
  /// skipped frames.
  /// </summary>
  private static int lastShieldPollFrame = -1;
}
