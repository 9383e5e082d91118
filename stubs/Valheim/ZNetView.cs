// Stand-in for the game's ZNetView: a live networked object gets a ZDO (owner: this peer, prefab hash
// from its name without "(Clone)") on Awake and gives it up when destroyed.
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }
        string prefab = gameObject.name.Replace("(Clone)", "").Trim();
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab.GetStableHashCode());
        m_zdo.m_view = this;
    }

    private void OnDestroy()
    {
        if (m_zdo == null)
        {
            return;
        }
        ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo.m_view = null;
        m_zdo = null;
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.IsOwner();
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }
}
