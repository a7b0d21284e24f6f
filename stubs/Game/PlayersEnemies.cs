// Stand-in for R.E.P.O.'s monsters: the enemy, its health (Hurt/Death are real methods src/
// patches), its parent with the name, and the director's list of spawned ones.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Enemy : MonoBehaviour
{
    public Transform CenterTransform;
    public bool HasHealth = true, stunned;
    public EnemyHealth Health;
    public bool IsStunned() => stunned;
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public bool dead;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || _damage <= 0) return;
        health -= _damage;
        if (health <= 0) Death(_hurtDirection);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Death(Vector3 _deathDirection) => dead = true;
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public bool Spawned = true;
    public Enemy Enemy;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new();
    void Awake() => instance = this;
}
