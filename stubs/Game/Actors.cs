// Stand-in for the host game's own classes: soldiers (Actor), damage, the ragdoll rig, squads and the local player.
// An actor moves, turns, fires and reloads from what its controller answers each frame, so whatever answers
// for the controller (the player's input, the bot brain, or the plug-in's puppet hooks) drives the body.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Movement is taken straight from the controller's velocity each frame, with no physics, collision
/// or animation. ActiveRaggy builds bare Transforms with no mesh, Rigidbody or joint, so a death
/// only swaps skeletons and tips the hips away from the hit instead of simulating a fall.
/// </summary>
public abstract class Hurtable : MonoBehaviour
{
    public int team;

    public abstract bool Damage(DamageInfo info);
}

public struct DamageInfo
{
    public enum DamageSourceType { Unknown = 0, Projectile = 1, Explosion = 2, Melee = 3, Fall = 4, VehicleCrash = 5 }

    public static readonly DamageInfo Default = new DamageInfo(DamageSourceType.Unknown, null, null);

    public DamageSourceType type;
    public Actor sourceActor;
    public Weapon sourceWeapon;
    public float healthDamage;
    public float balanceDamage;
    public Vector3 point;
    public Vector3 direction;
    public Vector3 impactForce;
    public bool isSplashDamage;
    public bool isPiercing;
    public bool isCriticalHit;
    public bool isKick;

    public DamageInfo(DamageSourceType type, Actor sourceActor, Weapon sourceWeapon)
    {
        this = default;
        this.type = type;
        this.sourceActor = sourceActor;
        this.sourceWeapon = sourceWeapon;
    }
}

public class Actor : Hurtable
{
    public enum Stance { Stand = 0, Crouch = 1, Prone = 2 }

    public ActorController controller;
    public bool aiControlled;
    public int actorIndex = -1;
    public float health = 100f;
    public float maxHealth = 100f;
    public bool dead = true;
    public float deathTimestamp = float.NegativeInfinity;
    public Stance stance;
    public Seat seat;
    public bool parachuteDeployed;
    public Weapon[] weapons = new Weapon[5];
    public Weapon activeWeapon;
    public int activeWeaponSlot;
    public ActiveRaggy ragdoll;
    public SkinnedMeshRenderer skinnedRenderer;
    public SkinnedMeshRenderer skinnedRendererRagdoll;
    public Transform[] animatedBones;
    public bool distanceCull;
    bool forceAnimatorNeverCull = false;   // set by whoever needs this soldier animated when far away

    Vector3 _velocity;
    Vector3 _lastPosition;

    public virtual Vector3 Position() => transform.position;

    public virtual Vector3 CenterPosition() => transform.position + Vector3.up * (stance == Stance.Prone ? 0.3f : stance == Stance.Crouch ? 0.7f : 1f);

    public virtual Vector3 Velocity() => _velocity;

    public Vector3 WeaponMuzzlePosition() => activeWeapon != null ? activeWeapon.transform.position : CenterPosition();

    public bool IsSeated() => seat != null;

    public bool IsDriver() => seat != null && seat.vehicle != null && seat.vehicle.seats.IndexOf(seat) == 0;

    public bool IsAiming() => !dead && controller != null && controller.Aiming();

    // Dead and, for the local player, the loadout accepted.
    public bool IsReadyToSpawn()
    {
        if (!dead) return false;
        var fps = controller as FpsActorController;
        return fps == null || fps.hasAcceptedLoadoutAfterDeath;
    }

    public void SpawnAt(Vector3 position, Quaternion rotation, WeaponManager.LoadoutSet forcedLoadout)
    {
        if (seat != null) LeaveSeat(false);
        transform.SetPositionAndRotation(position, rotation);
        _lastPosition = position;
        _velocity = Vector3.zero;
        health = maxHealth;
        dead = false;
        stance = Stance.Stand;
        parachuteDeployed = false;
        Equip(forcedLoadout ?? (controller != null ? controller.GetLoadout() : WeaponManager.DefaultLoadout()));
        if (ragdoll != null) ragdoll.Animate();
    }

    /// <summary>
    /// Only healthDamage is applied in this stub. balanceDamage, which in the game can knock a
    /// soldier over, is ignored, as are the hit point and the splash, piercing, critical and kick
    /// flags.
    /// </summary>
    public override bool Damage(DamageInfo info)
    {
        if (dead) return false;
        health -= info.healthDamage;
        if (controller != null) controller.ReceivedDamage(info);
        if (health <= 0f) Die(info, false);
        return true;
    }

    public void Die(DamageInfo info, bool isSilentKill)
    {
        if (dead) return;
        if (seat != null) LeaveSeat(false);
        dead = true;
        health = 0f;
        deathTimestamp = Time.time;
        _velocity = Vector3.zero;
        if (controller is FpsActorController fps) fps.hasAcceptedLoadoutAfterDeath = false;
        if (ragdoll != null) ragdoll.GoLimp(isSilentKill ? Vector3.zero : info.impactForce);
    }

    public void Kill(DamageInfo info) => Die(info, false);

    public void KillSilently() => Die(DamageInfo.Default, true);

    public void SetHealth(float health)
    {
        if (!dead) this.health = Mathf.Clamp(health, 0f, maxHealth);
    }

    public void ResupplyHealth()
    {
        if (!dead) health = maxHealth;
    }

    // The third argument places the actor in the seat at once (no enter animation here either way).
    public bool EnterSeat(Seat seat, bool kickOutOccupant, bool instant)
    {
        if (dead || seat == null || seat.vehicle == null || seat.vehicle.dead) return false;
        if (seat.occupant != null && seat.occupant != this)
        {
            if (!kickOutOccupant) return false;
            seat.occupant.LeaveSeat(false);
        }
        if (this.seat != null && this.seat != seat) LeaveSeat(false);
        seat.occupant = this;
        this.seat = seat;
        transform.SetPositionAndRotation(seat.transform.position, seat.transform.rotation);
        return true;
    }

    // Steps out beside the vehicle.
    public void LeaveSeat(bool forcedByFallingOver)
    {
        if (seat == null) return;
        Seat old = seat;
        seat = null;
        if (old.occupant == this) old.occupant = null;
        Transform v = old.vehicle != null ? old.vehicle.transform : old.transform;
        transform.position = new Vector3(v.position.x, 0f, v.position.z) + v.right * (forcedByFallingOver ? 3f : 2f);
        _lastPosition = transform.position;
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        _lastPosition = position;
    }

    public void ForceStance(Stance stance) => this.stance = stance;

    public void SwitchWeapon(int slot)
    {
        if (slot < 0 || slot >= weapons.Length || weapons[slot] == null) return;
        if (activeWeapon != null && activeWeapon != weapons[slot]) activeWeapon.Hide();
        activeWeaponSlot = slot;
        activeWeapon = weapons[slot];
        activeWeapon.Show();
    }

    void Equip(WeaponManager.LoadoutSet loadout)
    {
        foreach (Weapon w in weapons)
            if (w != null) Destroy(w.gameObject);
        WeaponManager.WeaponEntry[] entries = { loadout.primary, loadout.secondary, loadout.gear1, loadout.gear2, loadout.gear3 };
        weapons = new Weapon[5];
        activeWeapon = null;
        for (int i = 0; i < 5; i++)
        {
            if (entries[i] == null || entries[i].prefab == null) continue;
            GameObject go = Instantiate(entries[i].prefab, transform, false);
            go.transform.localPosition = new Vector3(0.25f, 1.4f, 0.5f);
            Weapon w = go.GetComponent<Weapon>();
            w.user = this;
            w.weaponEntry = entries[i];
            w.Hide();
            weapons[i] = w;
        }
        activeWeaponSlot = 0;
        for (int i = 0; i < 5; i++)
            if (weapons[i] != null) { SwitchWeapon(i); break; }
    }

    void Update()
    {
        if (dead || controller == null) return;
        if (seat != null)
        {
            if (IsDriver()) seat.vehicle.Drive(controller.CarInput());
            transform.SetPositionAndRotation(seat.transform.position, seat.transform.rotation);
        }
        else
        {
            Vector3 p = transform.position + controller.Velocity() * Time.deltaTime;
            if (controller.ProjectToGround()) p.y = 0f;   // the plain level is flat ground at height 0
            Vector3 f = controller.FacingDirection();
            f.y = 0f;
            transform.SetPositionAndRotation(p, f.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(f) : transform.rotation);
            stance = controller.Prone() ? Stance.Prone : controller.Crouch() ? Stance.Crouch : Stance.Stand;
        }
        if (activeWeapon == null) return;
        if (controller.Reload()) activeWeapon.Reload();
        if (controller.WantsToFire()) activeWeapon.Fire(controller.FacingDirection());
    }

    void LateUpdate()
    {
        float dt = Time.deltaTime;
        if (dt > 0f) _velocity = dead ? Vector3.zero : (transform.position - _lastPosition) / dt;
        _lastPosition = transform.position;
        // Far soldiers are culled (not animated) unless something asks for them to stay animated.
        Camera cam = GameManager.GetMainCamera();
        distanceCull = !forceAnimatorNeverCull && cam != null && (cam.transform.position - transform.position).sqrMagnitude > CullDistance * CullDistance;
    }

    const float CullDistance = 150f;
}

// The body rig: an animated skeleton (Hips/Spine/Head) and its ragdoll twin, which takes over when the actor dies.
public class ActiveRaggy : MonoBehaviour
{
    public GameObject animatedObject;
    public GameObject ragdollObject;
    Dictionary<Transform, Transform> a2rTransforms = new Dictionary<Transform, Transform>();
    Actor _actor;

    static readonly string[] BoneNames = { "Hips", "Spine", "Head" };
    static readonly Vector3[] BoneOffsets = { new Vector3(0f, 1f, 0f), new Vector3(0f, 0.3f, 0f), new Vector3(0f, 0.45f, 0f) };

    internal void Build(Actor actor)
    {
        _actor = actor;
        Transform[] anim = Skeleton("Animated", out animatedObject, out actor.skinnedRenderer);
        Transform[] rag = Skeleton("Ragdoll", out ragdollObject, out actor.skinnedRendererRagdoll);
        for (int i = 0; i < anim.Length; i++) a2rTransforms[anim[i]] = rag[i];
        actor.animatedBones = anim;
        actor.ragdoll = this;
        ragdollObject.SetActive(false);
    }

    Transform[] Skeleton(string name, out GameObject root, out SkinnedMeshRenderer skin)
    {
        root = new GameObject(name);
        root.transform.SetParent(transform, false);
        var bones = new Transform[BoneNames.Length];
        Transform parent = root.transform;
        for (int i = 0; i < bones.Length; i++)
        {
            bones[i] = new GameObject(BoneNames[i]).transform;
            bones[i].SetParent(parent, false);
            bones[i].localPosition = BoneOffsets[i];
            parent = bones[i];
        }
        var body = new GameObject("Body");
        body.transform.SetParent(root.transform, false);
        skin = body.AddComponent<SkinnedMeshRenderer>();
        skin.bones = bones;
        skin.rootBone = bones[0];
        return bones;
    }

    public bool IsRagdoll() => ragdollObject != null && ragdollObject.activeSelf;

    public bool IsRenderingRagdollTransforms() => IsRagdoll();

    public Transform HumanBoneTransformAnimated(HumanBodyBones bone) => Bone(animatedObject, bone);

    public Transform HumanBoneTransformRagdoll(HumanBodyBones bone) => Bone(ragdollObject, bone);

    static Transform Bone(GameObject root, HumanBodyBones bone)
    {
        int i = bone == HumanBodyBones.Hips ? 0 : bone == HumanBodyBones.Spine ? 1 : bone == HumanBodyBones.Head ? 2 : -1;
        if (i < 0 || root == null) return null;
        Transform t = root.transform;
        for (int k = 0; k <= i && t != null; k++) t = t.Find(BoneNames[k]);
        return t;
    }

    // The ragdoll starts from the animated pose and falls over, away from the hit.
    internal void GoLimp(Vector3 force)
    {
        foreach (KeyValuePair<Transform, Transform> p in a2rTransforms)
        {
            p.Value.localPosition = p.Key.localPosition;
            p.Value.localRotation = p.Key.localRotation;
        }
        Vector3 away = force.sqrMagnitude > 0.0001f ? _actor.transform.InverseTransformDirection(force).normalized : Vector3.back;
        Transform hips = a2rTransforms[_actor.animatedBones[0]];
        hips.localPosition = new Vector3(0f, 0.2f, 0f);
        hips.localRotation = Quaternion.FromToRotation(Vector3.up, new Vector3(away.x, 0f, away.z).sqrMagnitude > 0.0001f ? new Vector3(away.x, 0f, away.z) : Vector3.back);
        ragdollObject.SetActive(true);
        _actor.skinnedRenderer.enabled = false;
        _actor.skinnedRendererRagdoll.enabled = true;
    }

    internal void Animate()
    {
        ragdollObject.SetActive(false);
        _actor.skinnedRenderer.enabled = true;
        _actor.skinnedRendererRagdoll.enabled = false;
    }
}

// A squad: its first member leads; squad mates spawn beside the leader (GameModeBase.OnSquadSpawned).
public class Squad
{
    public readonly List<Actor> members = new List<Actor>();

    public Actor Leader => members.Count > 0 ? members[0] : null;

    public void AddMember(Actor actor)
    {
        members.Add(actor);
        if (actor.controller is AiActorController ai) ai.OnAssignedToSquad(this);
    }
}

public static class LocalPlayer
{
    public static Actor actor;
    public static Squad squad;
}
