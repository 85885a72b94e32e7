// Stand-in for the host game's classes (not the game itself): health, body parts and the things
// that deal damage, done plainly. Methods that the plug-in patches are kept from inlining.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum DamageType { Punch, Explosion, Bullet, Other }

public class HealthHandler : MonoBehaviour
{
    public float health = 100f;

    // Returns whether the hit was taken; a fatal one kills through KillPlayer with the damager.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeDamage(float damage, Controller damager, DamageType type, bool playParticles, Vector3 position, Vector3 direction)
    {
        Controller me = GetComponent<Controller>();
        CharacterInformation info = GetComponent<CharacterInformation>();
        if (info.isDead) return false;
        me.damager = damager;
        foreach (SetColorWhenDamaged flash in GetComponentsInChildren<SetColorWhenDamaged>()) flash.Flash();
        health -= damage;
        if (health <= 0f) GameManager.Instance.KillPlayer(me);
        return true;
    }

    internal static bool Hit(GameObject target, float damage, Controller damager, DamageType type)
    {
        HealthHandler h = target != null ? target.transform.root.GetComponent<HealthHandler>() : null;
        return h != null && h.TakeDamage(damage, damager, type, true, target.transform.position, Vector3.zero);
    }
}

public class BodyPart : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(float damage, Controller damager)
    {
        HealthHandler.Hit(gameObject, damage, damager, DamageType.Punch);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamageWithParticle(float damage, Vector3 position, Controller damager)
    {
        HealthHandler.Hit(gameObject, damage, damager, DamageType.Punch);
    }
}

public class Head : MonoBehaviour { }
public class Torso : MonoBehaviour { }
public class Weapons : MonoBehaviour { }

public class DamagerHolder : MonoBehaviour
{
    public Controller damager;
}

public class TeamHolder : MonoBehaviour
{
    public int team;
}

// A rocket: when it goes off it leaves an explosion where it is.
public class SpawnObject : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GO()
    {
        var blast = new GameObject("Explosion");
        blast.transform.position = transform.position;
        blast.AddComponent<Explosion>();
        Destroy(gameObject);
    }
}

// Goes off on its first frame and hits every living player within its radius.
public class Explosion : MonoBehaviour
{
    public Controller damager;
    public float radius = 3f, damage = 100f;

    private void Start() { Explode(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode()
    {
        foreach (Controller p in ControllerHandler.Instance.players.ToArray())
            if ((p.transform.position - transform.position).sqrMagnitude <= radius * radius)
                HealthHandler.Hit(p.gameObject, damage, damager, DamageType.Explosion);
        Destroy(gameObject);
    }
}

// A bullet; a player who deflects it becomes its ricochet causer.
public class ProjectileCollision : MonoBehaviour
{
    public Controller damager;
    public float damage = 100f;
    private Controller ricochetCauser;

    public void Deflect(Controller by) { ricochetCauser = by; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitObject(GameObject hit)
    {
        HealthHandler.Hit(hit, damage, damager, DamageType.Bullet);
    }
}

// A shot: on its first frame the ray runs from here along direction and hits the first player
// whose layer its mask holds, the shooter (its DamagerHolder) aside.
public class RayCastForward : MonoBehaviour
{
    public LayerMask mask = 0xF00;
    public bool dontChangeMask;
    public Vector3 direction;
    public float damage = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        DamagerHolder holder = GetComponentInParent<DamagerHolder>();
        Controller shooter = holder != null ? holder.damager : null;
        Controller hit = null;
        float best = float.MaxValue;
        foreach (Controller p in ControllerHandler.Instance.players)
        {
            if (p == shooter || (mask & (1 << p.gameObject.layer)) == 0) continue;
            Vector3 d = p.transform.position - transform.position;
            float along = d.x * direction.x + d.y * direction.y + d.z * direction.z;
            if (along < 0f || along >= best || (d - direction * along).sqrMagnitude > 1f) continue;
            best = along;
            hit = p;
        }
        if (hit != null) HealthHandler.Hit(hit.gameObject, damage, shooter, DamageType.Bullet);
        Destroy(gameObject);
    }
}

// Bites a living player within reach every frame.
public class SnakeAI : MonoBehaviour
{
    public float damage = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        foreach (Controller p in ControllerHandler.Instance.players.ToArray())
            if ((p.transform.position - transform.position).sqrMagnitude <= 1f)
                HealthHandler.Hit(p.gameObject, damage, null, DamageType.Other);
    }
}

public class TriggerDamage : MonoBehaviour
{
    public float damage = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerStay(Collider other) { HealthHandler.Hit(other.gameObject, damage, null, DamageType.Other); }
}

// Hurts each body once.
public class TriggerDamageOnce : MonoBehaviour
{
    public float damage = 100f;
    private readonly List<GameObject> done = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerStay(Collider other)
    {
        GameObject body = other.transform.root.gameObject;
        if (done.Contains(body)) return;
        done.Add(body);
        HealthHandler.Hit(body, damage, null, DamageType.Other);
    }
}

public class CollisionDamage : MonoBehaviour
{
    public float damage = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter(Collision collision) { HealthHandler.Hit(collision.collider.gameObject, damage, null, DamageType.Other); }
}
