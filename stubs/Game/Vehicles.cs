// Stand-in for the host game's own classes: vehicles, their seats and spawners. Vehicle prefabs are assets
// (EngineLoop.MarkAsset) that spawners copy; a vehicle registers itself with ActorManager when it comes to life.
using System.Collections.Generic;
using UnityEngine;

public class Seat : MonoBehaviour
{
    public Vehicle vehicle;
    public Actor occupant;
    public bool enclosed;
}

[RequireComponent(typeof(Rigidbody))]
public class Vehicle : MonoBehaviour
{
    public float health = 1000f;
    public float maxHealth = 1000f;
    public bool dead;
    public List<Seat> seats = new List<Seat>();
    public float speed = 12f;
    internal VehicleSpawner spawner;

    void Awake()
    {
        if (ActorManager.instance != null) ActorManager.instance.RegisterVehicle(this);
    }

    void OnDestroy()
    {
        if (ActorManager.instance != null) ActorManager.instance.vehicles.Remove(this);
    }

    // input.x steers, input.y drives forward or back.
    internal void Drive(Vector2 input)
    {
        if (dead) return;
        float dt = Time.deltaTime;
        transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y + input.x * 60f * dt, 0f);
        transform.position += transform.forward * (input.y * speed * dt);
    }

    public void Damage(DamageInfo info)
    {
        if (dead) return;
        health -= info.healthDamage;
        foreach (Seat s in seats)
            if (s.occupant != null && s.occupant.controller is AiActorController ai) ai.OnVehicleWasDamaged(info);
        if (health <= 0f) Die(info);
    }

    // A wreck: everyone is thrown out and the spawner starts counting down to a new one.
    public virtual void Die(DamageInfo info)
    {
        if (dead) return;
        dead = true;
        health = 0f;
        foreach (Seat s in seats)
            if (s.occupant != null) s.occupant.LeaveSeat(true);
        if (spawner != null) spawner.VehicleDied(this);
    }

    // A jeep asset: a driver seat and an open passenger seat.
    internal static GameObject BuildPrefab(string name)
    {
        var go = EngineLoop.MarkAsset(new GameObject(name));
        Vehicle v = go.AddComponent<Vehicle>();
        foreach (var (seatName, x) in new[] { ("Driver Seat", -0.4f), ("Passenger Seat", 0.4f) })
        {
            var s = new GameObject(seatName);
            s.transform.SetParent(go.transform, false);
            s.transform.localPosition = new Vector3(x, 0.8f, 0f);
            Seat seat = s.AddComponent<Seat>();
            seat.vehicle = v;
            v.seats.Add(seat);
        }
        return go;
    }
}

public class VehicleSpawner : MonoBehaviour
{
    public GameObject prefab;
    public float respawnTime = 20f;

    Vehicle _last;
    bool _counting;
    float _spawnTime;

    void Update()
    {
        if (_counting && Time.time >= _spawnTime) SpawnVehicleWhenClear();
    }

    public Vehicle SpawnVehicle(GameObject prefab)
    {
        Vehicle v = Instantiate(prefab, transform.position, transform.rotation).GetComponent<Vehicle>();
        v.spawner = this;
        _last = v;
        return v;
    }

    // Spawns once nothing stands on the spot (the old wreck is cleared first); otherwise tries again next frame.
    public void SpawnVehicleWhenClear()
    {
        if (_last != null && _last.dead) Destroy(_last.gameObject);
        foreach (Actor a in ActorManager.instance.actors)
            if (a != null && !a.dead && (a.Position() - transform.position).sqrMagnitude < 9f) return;
        _counting = false;
        SpawnVehicle(prefab);
    }

    public void StartSpawnCountdown()
    {
        _counting = true;
        _spawnTime = Time.time + respawnTime;
    }

    public void VehicleDied(Vehicle vehicle)
    {
        if (vehicle == _last) StartSpawnCountdown();
    }
}

// A material slot of a renderer, as UvOffset scrolls it (tank treads); only its data is used here.
public class MaterialTarget
{
    public Renderer targetRenderer;
    public int materialSlot;

    public bool HasTarget() => targetRenderer != null && materialSlot >= 0 && materialSlot < targetRenderer.sharedMaterials.Length;

    public Material Get() => targetRenderer.sharedMaterials[materialSlot];
}

public class UvOffset : MonoBehaviour
{
    public MaterialTarget targetMaterial = new MaterialTarget();
}
