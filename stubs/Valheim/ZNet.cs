// Stand-in for the game's network host: this process is always the hosting server with its own peer id;
// remote peers are only entries in m_peers (tests add them with AddPeer).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long s_uid;
    private static int s_sessions;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        s_uid = 1000L * ++s_sessions;
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        if (instance != this)
        {
            return;
        }
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    public static long GetUID()
    {
        return s_uid;
    }

    public bool IsServer()
    {
        return true;
    }

    public DateTime GetTime()
    {
        return new DateTime(2000, 1, 1).AddTicks((long)(Time.time * (double)TimeSpan.TicksPerSecond));
    }

    public ZNetPeer GetPeer(long uid)
    {
        return m_peers.Find(p => p.m_uid == uid);
    }

    public ZNetPeer AddPeer(ZDOID characterID)
    {
        var peer = new ZNetPeer { m_uid = s_uid + m_peers.Count + 1, m_characterID = characterID };
        m_peers.Add(peer);
        return peer;
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
}
