// Stand-in for the host game's own classes: actor controllers. ActorController is what an Actor asks each frame;
// FpsActorController answers from the keyboard (W/A/S/D through SteelInput, Mouse0 fires, E enters or leaves a
// vehicle, Escape opens the in-game menu); AiActorController answers from the fields its simple brain sets.
using System.Collections.Generic;
using UnityEngine;
using UnityStandardAssets.Characters.FirstPerson;

/// <summary>
/// The bot brain in this stub picks its target purely by distance, with no line-of-sight test, and
/// walks straight at its destination with no pathfinding. It steers a car with a fixed full forward
/// or reverse throttle.
/// </summary>
public abstract class ActorController : MonoBehaviour
{
    public Actor actor;
    protected bool inputEnabled = true;

    public virtual void DisableInput() => inputEnabled = false;
    public virtual void EnableInput() => inputEnabled = true;

    public abstract Vector3 FacingDirection();
    public abstract Vector3 Velocity();
    public abstract bool WantsToFire();
    public abstract bool Aiming();
    public abstract bool Reload();
    public abstract Vector2 CarInput();
    public abstract SpawnPoint SelectedSpawnPoint();
    public virtual bool OnGround() => true;            // the plain level is flat ground
    public virtual bool ProjectToGround() => true;
    public virtual bool IsSprinting() => false;
    public virtual bool Crouch() => false;
    public virtual bool Prone() => false;
    public virtual Actor GetTarget() => null;
    public virtual WeaponManager.LoadoutSet GetLoadout() => WeaponManager.DefaultLoadout();
    public virtual void ReceivedDamage(DamageInfo info) { }
}

public struct CameraRenderOptions
{
    public static CameraRenderOptions DefaultThirdPerson = new CameraRenderOptions { renderFirstPersonWeapon = false };

    public bool renderFirstPersonWeapon;
}

public class FpsActorController : ActorController
{
    public static FpsActorController instance;

    public Camera fpCamera;
    public bool hasAcceptedLoadoutAfterDeath = true;

    const float WalkSpeed = 4.5f;
    Camera _override;
    Vector3 _move;
    bool _deathSeen, _loadoutShown;
    Actor _lastAttacker;

    void Awake() => instance = this;

    bool ReadyForInput => actor != null && !actor.dead && inputEnabled && !MouseLook.paused;

    static bool Held(SteelInput.KeyBinds b) => SteelInput.GetInput(b).GetValueUnity() > 0.5f;
    static bool Pressed(SteelInput.KeyBinds b) => Input.GetKeyDown(SteelInput.GetInput(b).posKeyCode);

    void Update()
    {
        TogglePauseMenuInput();
        UpdateUI();
        _move = Vector3.zero;
        if (!ReadyForInput) return;
        if (Pressed(SteelInput.KeyBinds.Use)) UseVehicle();
        if (Pressed(SteelInput.KeyBinds.Weapon1)) actor.SwitchWeapon(0);
        if (Pressed(SteelInput.KeyBinds.Weapon2)) actor.SwitchWeapon(1);
        if (actor.seat != null) return;
        Vector3 dir = actor.transform.forward * SteelInput.GetInput(SteelInput.KeyBinds.Vertical).GetValueUnity()
                    + actor.transform.right * SteelInput.GetInput(SteelInput.KeyBinds.Horizontal).GetValueUnity();
        if (dir.sqrMagnitude > 1f) dir.Normalize();
        _move = dir * WalkSpeed;
    }

    // Leaves the seat, or takes the first free seat of a vehicle within reach.
    void UseVehicle()
    {
        if (actor.seat != null) { actor.LeaveSeat(false); return; }
        foreach (Vehicle v in ActorManager.instance.vehicles)
        {
            if (v == null || v.dead || (v.transform.position - actor.Position()).sqrMagnitude > 16f) continue;
            foreach (Seat s in v.seats)
                if (s.occupant == null) { actor.EnterSeat(s, false, false); return; }
        }
    }

    void TogglePauseMenuInput()
    {
        if (!Input.GetKeyDown(KeyCode.Escape) || GameManager.gameOver) return;
        if (IngameMenuUi.IsOpen()) IngameMenuUi.Close();
        else IngameMenuUi.Open();
    }

    // After a death: the kill camera, then the loadout screen, where the player accepts the loadout to join the next wave.
    void UpdateUI()
    {
        if (actor == null) return;
        if (!actor.dead)
        {
            if (_deathSeen) { _deathSeen = false; KillCamera.Hide(); }
            return;
        }
        if (!_deathSeen)
        {
            _deathSeen = true;
            _loadoutShown = false;
            KillCamera.Show(actor, _lastAttacker);
        }
        if (hasAcceptedLoadoutAfterDeath || LoadoutUi.IsOpen() || GameManager.gameOver) return;
        bool due = !_loadoutShown && Time.time - actor.deathTimestamp >= 2f;
        if (due || (inputEnabled && Pressed(SteelInput.KeyBinds.OpenLoadout)))
        {
            LoadoutUi.Show(false);
            _loadoutShown = true;
        }
    }

    public override void ReceivedDamage(DamageInfo info) => _lastAttacker = info.sourceActor;

    public bool IsCursorFree() => MouseLook.paused || IngameMenuUi.IsOpen() || LoadoutUi.IsOpen() || GameManager.gameOver;

    public override Vector3 FacingDirection() => actor.transform.forward;
    public override Vector3 Velocity() => _move;
    public override bool WantsToFire() => ReadyForInput && actor.seat == null && Held(SteelInput.KeyBinds.Fire);
    public override bool Aiming() => ReadyForInput && Held(SteelInput.KeyBinds.Aim);
    public override bool Reload() => ReadyForInput && Pressed(SteelInput.KeyBinds.Reload);

    public override Vector2 CarInput() => ReadyForInput
        ? new Vector2(SteelInput.GetInput(SteelInput.KeyBinds.Horizontal).GetValueUnity(), SteelInput.GetInput(SteelInput.KeyBinds.Vertical).GetValueUnity())
        : Vector2.zero;

    // The spawn point picked on the minimap while the team holds it, else the team's first one.
    public override SpawnPoint SelectedSpawnPoint()
    {
        SpawnPoint sp = MinimapUi.instance != null ? MinimapUi.instance.selectedSpawnPoint : null;
        if (sp != null && sp.owner == actor.team) return sp;
        List<SpawnPoint> owned = ActorManager.SpawnPointsOf(actor.team);
        return owned.Count > 0 ? owned[0] : null;
    }

    public Camera GetActiveCamera()
    {
        if (_override != null) return _override;
        Camera kill = KillCamera.ActiveCamera;
        return kill != null ? kill : fpCamera;
    }

    public void SetOverrideCamera(Camera camera, CameraRenderOptions options)
    {
        _override = camera;
        if (fpCamera != null) fpCamera.enabled = false;
        if (actor.activeWeapon != null && !options.renderFirstPersonWeapon) actor.activeWeapon.Hide();
    }

    public void CancelOverrideCameraIfSetTo(Camera camera)
    {
        if (_override != camera) return;
        _override = null;
        if (fpCamera != null) fpCamera.enabled = true;
        if (actor.activeWeapon != null) actor.activeWeapon.Show();
    }
}

public class AiActorController : ActorController
{
    public enum SkillLevel { Noob = 0, Medium = 1, Pro = 2 }

    public SkillLevel skill = SkillLevel.Medium;
    public Transform eyeTransform;
    public Squad squad;

    const float WalkSpeed = 4f, SprintSpeed = 6.5f, SpotRange = 60f;

    Actor target;
    Vector3 facing = Vector3.forward;
    Vector3 moveVelocity;
    Vector3 destination;
    Vector3 aimOffset;
    bool hasPath, aiming, firing, sprinting, crouching, takingFire, inCover;
    int carGear = 1;
    float nextThink, lastDamageTime = float.NegativeInfinity;

    void Update()
    {
        if (actor == null || actor.dead || !inputEnabled)
        {
            moveVelocity = Vector3.zero;
            aiming = firing = sprinting = false;
            return;
        }
        if (Time.time >= nextThink) { nextThink = Time.time + 0.5f; TickAiCoroutines(); }
        if (target != null && target.dead) target = null;
        if (actor.IsSeated())
        {
            moveVelocity = Vector3.zero;
            aiming = firing = false;
            FillDriverSeat();
            return;
        }
        if (target != null)
        {
            LookAt(target.CenterPosition() + aimOffset);
            moveVelocity = Vector3.zero;
            aiming = firing = true;
            sprinting = false;
            crouching = takingFire;
            return;
        }
        aiming = firing = crouching = false;
        Vector3 to = destination - actor.Position();
        to.y = 0f;
        if (!hasPath || to.sqrMagnitude < 9f)
        {
            if (hasPath) MarkReachedWaypoint();
            moveVelocity = Vector3.zero;
            return;
        }
        sprinting = to.sqrMagnitude > 40f * 40f;
        facing = to.normalized;
        moveVelocity = facing * (sprinting ? SprintSpeed : WalkSpeed);
    }

    // Spotting and orders, twice a second: the nearest enemy in sight range (half at night), else walk to the
    // squad leader or to the game mode's objective. Aim error grows as skill falls.
    public void TickAiCoroutines()
    {
        float range = GameManager.NightMode ? SpotRange * 0.5f : SpotRange;
        target = null;
        float best = range * range;
        foreach (Actor a in ActorManager.instance.actors)
        {
            if (a == null || a.dead || a.team == actor.team) continue;
            float d = (a.Position() - actor.Position()).sqrMagnitude;
            if (d < best) { best = d; target = a; }
        }
        float error = skill == SkillLevel.Pro ? 0.005f : skill == SkillLevel.Medium ? 0.02f : 0.05f;
        aimOffset = target != null ? new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)) * error * Mathf.Sqrt(best) : Vector3.zero;

        Actor leader = squad != null ? squad.Leader : null;
        if (leader != null && leader != actor && !leader.dead)
        {
            destination = leader.Position();
            hasPath = true;
            return;
        }
        GameModeBase mode = GameModeBase.activeGameMode;
        hasPath = mode != null && mode.Objective(actor, out destination);
    }

    void FixedUpdate()
    {
        if (takingFire && Time.time - lastDamageTime > 3f) takingFire = false;
    }

    public override void ReceivedDamage(DamageInfo info)
    {
        lastDamageTime = Time.time;
        takingFire = true;
        Actor from = info.sourceActor;
        if (from != null && !from.dead && from.team != actor.team) target = from;
    }

    public void OnVehicleWasDamaged(DamageInfo info)
    {
        lastDamageTime = Time.time;
        takingFire = true;
    }

    public void LookAt(Vector3 point)
    {
        Vector3 d = point - actor.WeaponMuzzlePosition();
        if (d.sqrMagnitude > 0.0001f) facing = d.normalized;
    }

    public void MarkReachedWaypoint() => hasPath = false;

    // A passenger moves to the driver seat when it is free.
    public void FillDriverSeat()
    {
        Vehicle v = actor.seat != null ? actor.seat.vehicle : null;
        if (v == null || actor.IsDriver() || v.seats.Count == 0 || v.seats[0].occupant != null) return;
        actor.EnterSeat(v.seats[0], false, true);
    }

    public void OnAssignedToSquad(Squad squad) => this.squad = squad;

    public void ChangeToSquad(Squad squad)
    {
        if (this.squad != null) OnDroppedFromSquad();
        squad.AddMember(actor);
    }

    public void OnDroppedFromSquad()
    {
        if (squad != null) squad.members.Remove(actor);
        squad = null;
    }

    public void LeaveCover() => inCover = false;

    public void OnChangeCarGear() => carGear = -carGear;

    // Bots equip the standard loadout, or anything from the full list in an all-weapons match.
    public override WeaponManager.LoadoutSet GetLoadout() => GameManager.AllWeapons ? WeaponManager.RandomLoadout() : WeaponManager.DefaultLoadout();

    public override Actor GetTarget() => target;

    // One of the team's spawn points, front-line ones first.
    public override SpawnPoint SelectedSpawnPoint()
    {
        List<SpawnPoint> owned = ActorManager.SpawnPointsOf(actor.team);
        if (owned.Count == 0) return null;
        List<SpawnPoint> front = owned.FindAll(s => s.IsFrontLine());
        List<SpawnPoint> pick = front.Count > 0 ? front : owned;
        return pick[Random.Range(0, pick.Count)];
    }

    // A driving bot steers toward its destination.
    public override Vector2 CarInput()
    {
        if (!actor.IsDriver() || !hasPath) return Vector2.zero;
        Vector3 local = actor.seat.vehicle.transform.InverseTransformDirection(destination - actor.Position());
        return new Vector2(Mathf.Clamp(local.x, -1f, 1f), carGear);
    }

    public override Vector3 FacingDirection() => facing;
    public override Vector3 Velocity() => moveVelocity;
    public bool IsMoving() => moveVelocity.sqrMagnitude > 0.01f;
    public override bool OnGround() => true;
    public override bool WantsToFire() => firing;
    public override bool ProjectToGround() => true;
    public override bool Aiming() => aiming;
    public override bool Reload() => actor.activeWeapon != null && actor.activeWeapon.ammo == 0 && !actor.activeWeapon.reloading;
    public override bool Crouch() => crouching;
    public override bool Prone() => false;
    public bool IsAirborne() => false;
    public override bool IsSprinting() => sprinting;
    public bool HoldingSprint() => sprinting;
    public bool UseSprintingAnimation() => sprinting && IsMoving();
    public bool UseMuzzleDirection() => aiming;
    public bool IdlePose() => !IsMoving() && target == null;
    public bool IsTakingFire() => takingFire;
    public bool HasSpottedTarget() => target != null;
    public bool HasPath() => hasPath;
    public bool IsInCover() => inCover;
    public bool IsAlert() => takingFire || target != null;

    // What this brain never does on the plain level: jump, change fire or sight modes, parachute, pilot, take cover.
    public bool Jump() => false;
    public bool SwitchFireMode() => false;
    public bool NextSightMode() => false;
    public bool PreviousSightMode() => false;
    public bool DeployParachute() => false;
    public bool Countermeasures() => false;
    public bool ForceStopVehicle() => false;
    public bool UseEyeMuzzle() => false;
    public bool IsReadyToPickUpPassengers() => false;
    public bool FindCover() => false;
    public bool EnterCover() => false;
    public bool FindCoverAtPoint(Vector3 point) => false;
    public bool FindCoverAwayFrom(Vector3 point) => false;
    public bool FindCoverTowards(Vector3 direction) => false;
    public float Lean() => 0f;
    public float LadderInput() => 0f;
    public float RangeInput() => 0f;
    public Vector2 AimInput() => Vector2.zero;
    public Vector2 BoatInput() => Vector2.zero;
    public Vector2 ParachuteInput() => Vector2.zero;
    public Vector4 HelicopterInput() => Vector4.zero;
    public Vector4 AirplaneInput() => Vector4.zero;
    public Vector3 SwimInput() => Vector3.zero;
}
