// Stand-in for the game's EffectList: effect prefabs (sounds, particles) spawned together at a point.
using System;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public int m_variant = -1;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // The source is the object the effect belongs to; effects here are only local copies.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID source = default)
    {
        var created = new System.Collections.Generic.List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_prefab || (effect.m_variant >= 0 && variant >= 0 && effect.m_variant != variant)) continue;
            GameObject instance = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (baseParent) instance.transform.SetParent(baseParent, true);
            instance.transform.localScale *= scale;
            created.Add(instance);
        }
        return created.ToArray();
    }
}
