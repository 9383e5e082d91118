// Stand-in for the game's ZPackage: values written to a byte buffer and read back in the same order.
using System;
using System.IO;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;
    private long m_readPos;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
    }

    public byte[] GetArray()
    {
        return m_stream.ToArray();
    }

    private BinaryWriter Writer()
    {
        m_stream.Position = m_stream.Length;
        return m_writer;
    }

    /// <summary>
    /// Reads keep their own position and writes always append, so writing after reading does not
    /// move the read point; the game's package shares one stream position.
    /// </summary>
    private T Read<T>(Func<BinaryReader, T> read)
    {
        m_stream.Position = m_readPos;
        T value = read(m_reader);
        m_readPos = m_stream.Position;
        return value;
    }

    public void Write(int data) { Writer().Write(data); }
    public void Write(long data) { Writer().Write(data); }
    public void Write(float data) { Writer().Write(data); }
    public void Write(bool data) { Writer().Write(data); }

    public void Write(Vector3 v)
    {
        Write(v.x); Write(v.y); Write(v.z);
    }

    public void Write(ZDOID id)
    {
        Write(id.UserID); Writer().Write(id.ID);
    }

    public int ReadInt() { return Read(r => r.ReadInt32()); }
    public long ReadLong() { return Read(r => r.ReadInt64()); }
    public float ReadSingle() { return Read(r => r.ReadSingle()); }
    public bool ReadBool() { return Read(r => r.ReadBoolean()); }

    public Vector3 ReadVector3()
    {
        float x = ReadSingle(), y = ReadSingle(), z = ReadSingle();
        return new Vector3(x, y, z);
    }

    public ZDOID ReadZDOID()
    {
        long user = ReadLong();
        return new ZDOID(user, Read(r => r.ReadUInt32()));
    }
}
