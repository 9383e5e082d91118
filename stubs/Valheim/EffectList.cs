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
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Each effect is a local copy at the point; its callers use no parent, scale, variant or source.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID source)
    {
        return Array.ConvertAll(m_effectPrefabs, effect => UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot));
    }
}
