// Stand-in for the game's CharacterAnimEvent: sits with a character's animator, passes the animation's hit
// event to the character and pauses the animator for hit-stop.
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
    private Animator m_animator;
    private Character m_character;
    private float m_freezeUntil;
    private float m_speedBeforeFreeze = 1f;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    public void Hit()
    {
        if (m_character is Humanoid humanoid) humanoid.OnAttackTrigger();
    }

    public void FreezeFrame(float duration)
    {
        if (duration <= 0f) return;
        if (!IsFrozen()) m_speedBeforeFreeze = m_animator.speed;
        m_freezeUntil = Time.time + duration;
        m_animator.speed = 0f;
    }

    public bool IsFrozen()
    {
        return Time.time < m_freezeUntil;
    }

    private void Update()
    {
        if (m_freezeUntil <= 0f || IsFrozen()) return;
        m_freezeUntil = 0f;
        m_animator.speed = m_speedBeforeFreeze;
    }
}
