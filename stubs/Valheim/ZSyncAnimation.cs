// Stand-in for the game's ZSyncAnimation: hands a character's animation triggers and flags to its
// animator through the trigger RPC.
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>(true);
    }

    public void SetTrigger(string name)
    {
        RPC_SetTrigger(ZNet.GetUID(), name);
    }

    public void SetBool(string name, bool value)
    {
        if (m_animator) m_animator.SetBool(name, value);
    }

    private void RPC_SetTrigger(long sender, string name)
    {
        if (m_animator) m_animator.SetTrigger(name);
    }
}
