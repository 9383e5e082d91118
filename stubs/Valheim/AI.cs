// Stand-in for the game's creature AI: BaseAI (who is an enemy of whom, by faction) and MonsterAI (faces
// the nearest enemy in view and attacks it when in reach).
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 10f;
    protected Character m_character;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
    }

    // Players and tamed creatures stand together against the rest; a training dummy is everybody's target.
    public static bool IsEnemy(Character a, Character b)
    {
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        if (fa == Character.Faction.TrainingDummy || fb == Character.Faction.TrainingDummy) return fa != fb;
        return PlayerSide(a) != PlayerSide(b);
    }

    private static bool PlayerSide(Character c)
    {
        return c.GetFaction() == Character.Faction.Players || c.IsTamed();
    }

    protected Character FindEnemy()
    {
        Character best = null;
        float bestDistance = m_viewRange;
        foreach (Character other in Character.GetAllCharacters())
        {
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance <= bestDistance && !other.IsDead() && IsEnemy(m_character, other) && other.GetFaction() != Character.Faction.TrainingDummy)
            {
                best = other;
                bestDistance = distance;
            }
        }
        return best;
    }
}

public class MonsterAI : BaseAI
{
    public float m_minAttackInterval = 3f;
    private float m_timeSinceAttack;

    private void Update()
    {
        if (!m_character.IsDead()) UpdateAI(Time.deltaTime);
    }

    public bool UpdateAI(float dt)
    {
        m_timeSinceAttack += dt;
        Character target = FindEnemy();
        if (!target) return false;
        m_character.SetLookDir(target.transform.position - transform.position);
        var humanoid = (Humanoid)m_character;
        ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
        if (m_timeSinceAttack < m_minAttackInterval
            || Vector3.Distance(target.GetCenterPoint(), m_character.GetCenterPoint()) > weapon.m_shared.m_attack.m_attackRange) return true;
        if (humanoid.StartAttack(target, false)) m_timeSinceAttack = 0f;
        return true;
    }
}
