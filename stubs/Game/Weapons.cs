// Stand-in for the host game's own classes: weapons, projectiles and the weapon list. A weapon fires Projectile
// copies of its projectile prefab; a projectile flies under gravity each frame and damages the first soldier
// (of another team) or vehicle it passes through. Weapon and projectile prefabs are assets (EngineLoop.MarkAsset).
using System.Collections.Generic;
using UnityEngine;

public class Weapon : MonoBehaviour
{
    public class Configuration
    {
        public GameObject projectilePrefab;
        public int ammo = 30;
        public float cooldown = 0.1f;
        public float reloadTime = 2f;
    }

    public Configuration configuration = new Configuration();
    public string displayName;
    public Actor user;
    public WeaponManager.WeaponEntry weaponEntry;
    public int ammo;
    public bool reloading;

    float _nextShotTime, _reloadDoneTime;

    void Awake() => ammo = configuration.ammo;

    void Update()
    {
        if (reloading && Time.time >= _reloadDoneTime) InstantlyReload();
    }

    public virtual void Show() => gameObject.SetActive(true);

    public virtual void Hide() => gameObject.SetActive(false);

    public void Reload()
    {
        if (reloading || ammo == configuration.ammo) return;
        reloading = true;
        _reloadDoneTime = Time.time + configuration.reloadTime;
    }

    public void InstantlyReload()
    {
        ammo = configuration.ammo;
        reloading = false;
    }

    // One shot along direction when the weapon is ready; an empty magazine starts a reload.
    public void Fire(Vector3 direction)
    {
        if (reloading || Time.time < _nextShotTime) return;
        if (ammo <= 0) { Reload(); return; }
        ammo--;
        _nextShotTime = Time.time + configuration.cooldown;
        SpawnProjectile(direction, transform.position, true);
    }

    // hasUser credits the shot to the weapon's user.
    public Projectile SpawnProjectile(Vector3 direction, Vector3 muzzlePosition, bool hasUser)
    {
        if (configuration.projectilePrefab == null || direction.sqrMagnitude < 0.0001f) return null;
        Vector3 d = direction.normalized;
        Projectile p = Instantiate(configuration.projectilePrefab, muzzlePosition, Quaternion.LookRotation(d)).GetComponent<Projectile>();
        p.velocity = d * p.configuration.speed;
        p.source = hasUser ? user : null;
        p.sourceWeapon = this;
        return p;
    }
}

public class MountedWeapon : Weapon
{
}

public class Projectile : MonoBehaviour
{
    public class Configuration
    {
        public float speed = 300f;
        public float damage = 25f;
        public float balanceDamage = 20f;
        public float gravityMultiplier = 1f;
        public float lifetime = 3f;
    }

    public Configuration configuration = new Configuration();
    public Vector3 velocity;
    public Actor source;
    public Weapon sourceWeapon;

    const float Gravity = 9.81f, BodyRadius = 0.6f, VehicleRadius = 2.5f;
    float _dieTime;

    void Start() => _dieTime = Time.time + configuration.lifetime;

    void Update()
    {
        UpdatePosition();
        if (this != null && Time.time >= _dieTime) Destroy(gameObject);
    }

    protected void UpdatePosition()
    {
        float dt = Time.deltaTime;
        velocity += Vector3.down * (Gravity * configuration.gravityMultiplier * dt);
        Vector3 from = transform.position, to = from + velocity * dt;
        if (Hit(from, to) || to.y < 0f) { Destroy(gameObject); return; }
        transform.SetPositionAndRotation(to, velocity.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(velocity) : transform.rotation);
    }

    bool Hit(Vector3 from, Vector3 to)
    {
        int team = source != null ? source.team : -1;
        foreach (Actor a in ActorManager.instance.actors)
        {
            if (a == null || a.dead || a == source || a.team == team || a.IsSeated()) continue;
            Vector3 c = a.CenterPosition();
            if (SegmentDistance(from, to, c) > BodyRadius) continue;
            a.Damage(Info(c));
            return true;
        }
        foreach (Vehicle v in ActorManager.instance.vehicles)
        {
            if (v == null || v.dead) continue;
            Vector3 c = v.transform.position + Vector3.up;
            if (SegmentDistance(from, to, c) > VehicleRadius) continue;
            v.Damage(Info(c));
            return true;
        }
        return false;
    }

    DamageInfo Info(Vector3 point) => new DamageInfo(DamageInfo.DamageSourceType.Projectile, source, sourceWeapon)
    {
        healthDamage = configuration.damage,
        balanceDamage = configuration.balanceDamage,
        point = point,
        direction = velocity.normalized,
        impactForce = velocity.normalized * configuration.damage,
    };

    static float SegmentDistance(Vector3 a, Vector3 b, Vector3 p)
    {
        Vector3 ab = b - a;
        float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
        return (a + ab * t - p).magnitude;
    }
}

// The weapon list and loadouts; each entry's prefab is a weapon asset built when the game starts.
public class WeaponManager : MonoBehaviour
{
    public class WeaponEntry
    {
        public string name;
        public int slot;   // 0 primary, 1 secondary, 2-4 gear
        public GameObject prefab;
    }

    public class LoadoutSet
    {
        public WeaponEntry primary;
        public WeaponEntry secondary;
        public WeaponEntry gear1;
        public WeaponEntry gear2;
        public WeaponEntry gear3;
    }

    public static WeaponManager instance;

    public readonly List<WeaponEntry> allWeapons = new List<WeaponEntry>();

    void Awake()
    {
        instance = this;
        GameObject bullet = Asset("Bullet", go => go.AddComponent<Projectile>());
        GameObject slug = Asset("Marksman Bullet", go => go.AddComponent<Projectile>().configuration = new Projectile.Configuration { speed = 600f, damage = 60f, gravityMultiplier = 0.5f });
        Add("Rifle", 0, bullet, 30, 0.1f);
        Add("Carbine", 0, bullet, 25, 0.08f);
        Add("Marksman Rifle", 0, slug, 10, 0.6f);
        Add("Pistol", 1, bullet, 12, 0.25f);
    }

    static GameObject Asset(string name, System.Action<GameObject> build)
    {
        var go = EngineLoop.MarkAsset(new GameObject(name));
        build(go);
        return go;
    }

    void Add(string name, int slot, GameObject projectile, int ammo, float cooldown)
    {
        GameObject prefab = Asset(name, go =>
        {
            Weapon w = go.AddComponent<Weapon>();
            w.displayName = name;
            w.configuration = new Weapon.Configuration { projectilePrefab = projectile, ammo = ammo, cooldown = cooldown };
        });
        allWeapons.Add(new WeaponEntry { name = name, slot = slot, prefab = prefab });
    }

    public static WeaponEntry GetWeaponEntryByName(string name, ModInformation prioritizedMod) =>
        instance.allWeapons.Find(e => e.name == name);

    internal static LoadoutSet DefaultLoadout() => new LoadoutSet { primary = GetWeaponEntryByName("Rifle", null), secondary = GetWeaponEntryByName("Pistol", null) };

    internal static LoadoutSet RandomLoadout()
    {
        List<WeaponEntry> primaries = instance.allWeapons.FindAll(e => e.slot == 0);
        List<WeaponEntry> secondaries = instance.allWeapons.FindAll(e => e.slot == 1);
        return new LoadoutSet { primary = primaries[Random.Range(0, primaries.Count)], secondary = secondaries[Random.Range(0, secondaries.Count)] };
    }
}
