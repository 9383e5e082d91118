// Stand-in for the game's ZNetScene: holds the game's prefabs (made by GamePrefabs) and finds the live
// object of a ZDO.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        m_prefabs.AddRange(GamePrefabs.Create());
        Jotunn.Managers.ItemManager.Instance.Register(null, this);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        return m_prefabs.Find(p => p && p.name.GetStableHashCode() == hash);
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && zdo.m_view ? zdo.m_view.gameObject : null;
    }
}
