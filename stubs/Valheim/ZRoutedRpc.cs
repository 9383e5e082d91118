// Stand-in for the game's routed RPCs: calls to the own peer or to everybody run here at once with the
// own id as sender; calls to other peers are kept in m_sent; DeliverFrom runs a call as from a peer in ZNet.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public readonly List<(long Target, string Method, object[] Parameters)> m_sent = new List<(long, string, object[])>();
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = (sender, args) => f(sender, (T)args[0]);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZNet.GetUID();
        if (targetPeerID != self)
        {
            m_sent.Add((targetPeerID, methodName, Copy(parameters)));
        }
        if (targetPeerID == self || targetPeerID == Everybody)
        {
            DeliverFrom(self, methodName, parameters);
        }
    }

    public void DeliverFrom(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out Action<long, object[]> f))
        {
            f(sender, Copy(parameters));
        }
    }

    // Each receiver reads its own copy, as if the call had crossed the wire.
    private static object[] Copy(object[] parameters)
    {
        return Array.ConvertAll(parameters, p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p);
    }

    private long GetServerPeerID()
    {
        return ZNet.GetUID();
    }
}
