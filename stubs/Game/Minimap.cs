// Stand-in for the game's minimap and its saved exploration, and for ZPackage, the game's binary
// package (reads, writes and gzip compression for real).
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Minimap
{
    public static Minimap instance;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;
    public float m_maxZoom = 1f;
    public Texture2D m_mapTexture;
    public bool[] m_explored;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_mapTexture = new Texture2D(m_textureSize, m_textureSize);
        m_explored = new bool[m_textureSize * m_textureSize];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateWorldMap()
    {
        // Only a blank texture of the current size replaces the old one, whereas the game's own
        // method computes the world map and draws it into its textures.
        UnityEngine.Object.Destroy(m_mapTexture);
        m_mapTexture = new Texture2D(m_textureSize, m_textureSize);
    }

    /// <summary>
    /// The version, then from version 7 a compressed package, the size and one flag per pixel. The
    /// exploration is kept only when its size is the texture's.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapData(byte[] data)
    {
        var reader = new ZPackage(data);
        if (reader.ReadInt() >= 7) reader = reader.ReadCompressedPackage();
        int size = reader.ReadInt();
        if (size != m_textureSize) return;
        for (int i = 0; i < m_explored.Length; i++) m_explored[i] = reader.ReadBool();
    }
}

public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryReader _reader;
    private readonly BinaryWriter _writer;

    public ZPackage() : this(Array.Empty<byte>())
    {
    }

    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _reader = new BinaryReader(_stream);
        _writer = new BinaryWriter(_stream);
    }

    public byte[] GetArray() => _stream.ToArray();

    public void Write(int value) => _writer.Write(value);
    public void Write(bool value) => _writer.Write(value);
    public void Write(string value) => _writer.Write(value);

    public void Write(byte[] value)
    {
        _writer.Write(value.Length);
        _writer.Write(value);
    }

    public void Write(ZPackage package) => Write(package.GetArray());

    public void WriteCompressed(ZPackage package)
    {
        var compressed = new MemoryStream();
        using (var gzip = new GZipStream(compressed, CompressionLevel.Fastest)) gzip.Write(package.GetArray());
        Write(compressed.ToArray());
    }

    public int ReadInt() => _reader.ReadInt32();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();
    public byte[] ReadByteArray() => _reader.ReadBytes(_reader.ReadInt32());
    public ZPackage ReadPackage() => new(ReadByteArray());

    public ZPackage ReadCompressedPackage()
    {
        using var gzip = new GZipStream(new MemoryStream(ReadByteArray()), CompressionMode.Decompress);
        var data = new MemoryStream();
        gzip.CopyTo(data);
        return new ZPackage(data.ToArray());
    }
}
