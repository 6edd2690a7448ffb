using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace TelreDex.Core.Net;

/// <summary>
/// Multiplayer wire protocol over UDP: clients send HELLO / STATE / PING / BYE to a relay, which
/// answers with WELCOME, peer states, the roster, events and PONG.
///
/// Guards: every packet starts with "RS" and the protocol version and is size-checked before reading;
/// strings are UTF-8 with a byte cap and are sanitized (trim + control-char removal) when read.
/// </summary>
public static class NetProtocol
{
    public const byte Version = 1;             // protocol version in the header
    public const int DefaultUdpPort = 7700;
    /// <summary>
    /// This is the largest packet size; PacketWriter raises Overflow rather than growing past the
    /// buffer it is given.
    /// </summary>
    public const int MaxPacket = 1200;         // kept under typical MTU so packets don't fragment
    public const int StateHz = 30;
    public const int MaxNameBytes = 32;

    // Client → relay (0x01–0x04)
    public const byte Hello = 1;
    public const byte State = 2;
    public const byte Ping  = 3;
    public const byte Bye   = 4;

    // Relay → client (0x65–0x69)
    public const byte Welcome   = 101;
    public const byte PeerState = 102;
    public const byte Roster    = 103;
    public const byte Event     = 104;
    public const byte Pong      = 105;

    /// <summary>Track id aligning clients: trimmed name + circuit length rounded to whole metres.</summary>
    public static string TrackKey(string name, float lengthM) =>
        $"{name.Trim()}|{MathF.Round(lengthM):0}";

    public static string TrackNameOf(string key)
    {
        // The last bar splits the key, so a track name that itself has '|' stays whole; a key
        // starting with '|' is returned unchanged.
        int bar = key.LastIndexOf('|');
        return bar > 0 ? key[..bar] : key;
    }

    public static bool IsPacket(ReadOnlySpan<byte> p) =>
        p.Length >= 4 && p[0] == (byte)'R' && p[1] == (byte)'S' && p[2] == Version;
}

/// <summary>A participant's kart state as sent on the wire; fixed little-endian field order, all fields always present.</summary>
public struct NetKartState
{
    /// <summary>
    /// A uint counter wraps after about 4.29 billion packets, so order comparisons have to tolerate
    /// the wraparound.
    /// </summary>
    public uint Seq;          // packet counter (reorder/duplicate detection)
    public uint TimeMs;       // sender's clock (ms)
    public Vector3 Position;
    public Quaternion Orientation;
    public Vector3 Velocity;  // for prediction
    public float SteerDeg;    // wheel angle
    public ushort Rpm;
    public byte Throttle;     // 0..255
    public byte Brake;        // 0..255
    public float TrackS;      // arc-length position along the track
    public float LapTime;     // 0=not on a lap yet
    public ushort Lap;
    public byte Flags;

    public const byte FlagInLap  = 1 << 0;
    public const byte FlagValid  = 1 << 1;
    public const byte FlagReverse = 1 << 2;
    public const byte FlagLimiter = 1 << 3;

    /// <summary>
    /// 4+4+12+16+12+4+2+1+1+4+4+2+1 = 67 bytes; change this whenever a field is added to Write or
    /// Read.
    /// </summary>
    public const int Size = 67;

    public readonly bool InLap => (Flags & FlagInLap) != 0;
    public readonly bool LapValid => (Flags & FlagValid) != 0;

    public readonly void Write(ref PacketWriter w)
    {
        // Write and Read must list the fields in exactly the same order, because the wire format
        // carries no field tags.
        w.U32(Seq); w.U32(TimeMs);
        w.Vec3(Position); w.Quat(Orientation); w.Vec3(Velocity);
        w.F32(SteerDeg); w.U16(Rpm); w.U8(Throttle); w.U8(Brake);
        w.F32(TrackS); w.F32(LapTime); w.U16(Lap); w.U8(Flags);
    }

    public static NetKartState Read(ref PacketReader r) => new()
    {
        Seq = r.U32(), TimeMs = r.U32(),
        Position = r.Vec3(), Orientation = r.Quat(), Velocity = r.Vec3(),
        SteerDeg = r.F32(), Rpm = r.U16(), Throttle = r.U8(), Brake = r.U8(),
        TrackS = r.F32(), LapTime = r.F32(), Lap = r.U16(), Flags = r.U8(),
    };

    /// <summary>Deliberately coarse: a received state must not put NaN or absurd values into the simulation.</summary>
    public readonly bool IsSane()
    {
        static bool F(float v, float lim) => float.IsFinite(v) && MathF.Abs(v) < lim;
        // Position, velocity, steering, TrackS and LapTime are range-checked; Seq, TimeMs, Rpm,
        // Throttle, Brake, Lap and Flags are not.
        return F(Position.X, 100000f) && F(Position.Y, 10000f) && F(Position.Z, 100000f)
            && F(Orientation.X, 2f) && F(Orientation.Y, 2f) && F(Orientation.Z, 2f) && F(Orientation.W, 2f)
            && Orientation.LengthSquared() > 0.5f
            && F(Velocity.X, 200f) && F(Velocity.Y, 200f) && F(Velocity.Z, 200f)
            && F(SteerDeg, 2000f) && F(TrackS, 100000f) && F(LapTime, 1e6f);
    }
}

/// <summary>Per-participant info that <see cref="NetKartState"/> doesn't carry: identity, status, track and lap times.</summary>
public sealed class NetPlayerInfo
{
    public string Name = "";
    public string KartNumber = "";
    public string Kart = "";          // setup name
    public string TrackKey = "";
    public string GameVersion = "";

    public PlayerStatus Status;
    public float BestLap;
    public float LastLap;
    public ushort Laps;
    public ushort PingMs;
    public ulong ClientId;            // 64-bit client id

    public void Write(ref PacketWriter w)
    {
        // TrackKey may take up to 120 bytes while the other strings are held to 32, so a long
        // track name still fits.
        w.U64(ClientId); w.Str(Name); w.Str(KartNumber); w.Str(Kart); w.Str(TrackKey, 120); w.Str(GameVersion);
        w.U8((byte)Status); w.F32(BestLap); w.F32(LastLap); w.U16(Laps); w.U16(PingMs);
    }

    public static NetPlayerInfo Read(ref PacketReader r) => new()
    {
        ClientId = r.U64(), Name = r.Str(), KartNumber = r.Str(), Kart = r.Str(), TrackKey = r.Str(), GameVersion = r.Str(),
        Status = (PlayerStatus)r.U8(), BestLap = r.F32(), LastLap = r.F32(), Laps = r.U16(), PingMs = r.U16(),
    };

    public bool SameAs(NetPlayerInfo o) =>
        Name == o.Name && KartNumber == o.KartNumber && Kart == o.Kart && TrackKey == o.TrackKey
        && Status == o.Status && BestLap == o.BestLap && LastLap == o.LastLap && Laps == o.Laps && GameVersion == o.GameVersion;
}

/// <summary>Session roster entry.</summary>
public sealed class RosterEntry
{
    public ushort Id;
    public string Name = "";
    public string KartNumber = "";
    public string Kart = "";
    public string TrackKey = "";
    public PlayerStatus Status;
    public float BestLap;
    public float LastLap;
    public ushort Laps;
    public ushort PingMs;

    public void Write(ref PacketWriter w)
    {
        w.U16(Id); w.Str(Name); w.Str(KartNumber); w.Str(Kart); w.Str(TrackKey, 120);
        w.U8((byte)Status); w.F32(BestLap); w.F32(LastLap); w.U16(Laps); w.U16(PingMs);
    }

    public static RosterEntry Read(ref PacketReader r) => new()
    {
        Id = r.U16(), Name = r.Str(), KartNumber = r.Str(), Kart = r.Str(), TrackKey = r.Str(),
        Status = (PlayerStatus)r.U8(), BestLap = r.F32(), LastLap = r.F32(), Laps = r.U16(), PingMs = r.U16(),
    };
}

/// <summary>Little-endian packet writer over a caller-supplied span; UTF-8 strings with a byte cap.</summary>
public ref struct PacketWriter
{
    private readonly Span<byte> _buf;

    public int Length { get; private set; }
    public bool Overflow { get; private set; }

    /// <summary>New packet with the header already written (magic + version + type).</summary>
    public PacketWriter(Span<byte> buf, byte type)
    {
        _buf = buf; Length = 0; Overflow = false;
        U8((byte)'R'); U8((byte)'S'); U8(NetProtocol.Version); U8(type);
    }

    private Span<byte> Take(int n)
    {
        // On overflow nothing is written, but Length stays unchanged, so later smaller fields can
        // still land; check Overflow once the packet is finished.
        if (Length + n > _buf.Length) { Overflow = true; return Span<byte>.Empty; }
        var s = _buf.Slice(Length, n); Length += n; return s;
    }

    public void U8(byte v) { var s = Take(1); if (!s.IsEmpty) s[0] = v; }
    public void U16(ushort v) { var s = Take(2); if (!s.IsEmpty) BinaryPrimitives.WriteUInt16LittleEndian(s, v); }
    public void U32(uint v) { var s = Take(4); if (!s.IsEmpty) BinaryPrimitives.WriteUInt32LittleEndian(s, v); }
    public void U64(ulong v) { var s = Take(8); if (!s.IsEmpty) BinaryPrimitives.WriteUInt64LittleEndian(s, v); }
    public void F32(float v) { var s = Take(4); if (!s.IsEmpty) BinaryPrimitives.WriteSingleLittleEndian(s, v); }
    public void Vec3(Vector3 v) { F32(v.X); F32(v.Y); F32(v.Z); }

    public void Quat(Quaternion q)
    {
        F32(q.X); F32(q.Y); F32(q.Z); F32(q.W);
    }

    /// <summary>UTF-8 string, whole characters only up to maxBytes (never half a surrogate pair).</summary>
    public void Str(string? s, int maxBytes = 32)
    {
        s ??= "";
        // The length goes out as a single byte, so the cap can never exceed 255.
        maxBytes = Math.Min(maxBytes, 255);
        Span<byte> tmp = stackalloc byte[256];
        int n = 0;
        foreach (var rune in s.EnumerateRunes())
        {
            int len = rune.Utf8SequenceLength;
            // A character that would cross the cap ends the string, so the output is always whole
            // UTF-8 characters.
            if (n + len > maxBytes) break;
            rune.EncodeToUtf8(tmp[n..]);
            n += len;
        }
        // The prefix holds the bytes actually written, which can be fewer than maxBytes when the
        // cap falls inside a character.
        U8((byte)n);
        var dst = Take(n);
        if (!dst.IsEmpty) tmp.Slice(0, n).CopyTo(dst);
    }
}

/// <summary>
/// Packet reader. Every read after an inconsistency sticks <see cref="Bad"/> at true and returns 0/empty — the caller
/// checks Bad at the end of the parse (never assume a minimum size without checking it).
/// </summary>
public ref struct PacketReader
{
    private readonly ReadOnlySpan<byte> _buf;
    private int _pos;

    public bool Bad { get; private set; }
    public byte Type { get; }

    /// <summary>Opens a complete packet: checks the header (magic/version) — if it fails, Bad is set.</summary>
    public PacketReader(ReadOnlySpan<byte> buf)
    {
        // Reading starts past the 4-byte header even when the header is bad; Bad then makes every
        // read return 0.
        _buf = buf; _pos = 4;
        Bad = !NetProtocol.IsPacket(buf);
        Type = Bad ? (byte)0 : buf[3];
    }

    public readonly int Remaining => _buf.Length - _pos;

    private ReadOnlySpan<byte> Take(int n)
    {
        // Once Bad is set it stays set, so one short field makes every later field read as zero or
        // empty.
        if (Bad || _pos + n > _buf.Length) { Bad = true; return ReadOnlySpan<byte>.Empty; }
        var s = _buf.Slice(_pos, n); _pos += n; return s;
    }

    public byte U8() { var s = Take(1); return s.IsEmpty ? (byte)0 : s[0]; }
    public ushort U16() { var s = Take(2); return s.IsEmpty ? (ushort)0 : BinaryPrimitives.ReadUInt16LittleEndian(s); }
    public uint U32() { var s = Take(4); return s.IsEmpty ? 0u : BinaryPrimitives.ReadUInt32LittleEndian(s); }
    public ulong U64() { var s = Take(8); return s.IsEmpty ? 0ul : BinaryPrimitives.ReadUInt64LittleEndian(s); }
    public float F32() { var s = Take(4); return s.IsEmpty ? 0f : BinaryPrimitives.ReadSingleLittleEndian(s); }
    public Vector3 Vec3() { return new Vector3(F32(), F32(), F32()); }

    public Quaternion Quat()
    {
        return new Quaternion(F32(), F32(), F32(), F32());
    }

    /// <summary>UTF-8 string that comes out sanitized straight from the wire: trim + control-char removal.</summary>
    public string Str()
    {
        int len = U8();
        var s = Take(len);
        // A zero-length string and a truncated one both come back empty; only Bad tells them
        // apart.
        if (s.IsEmpty) return "";
        var raw = Encoding.UTF8.GetString(s);
        // Control characters are removed before trimming; the reader doesn't re-apply the byte
        // cap, which is only bounded by the one-byte length.
        return new string(raw.Where(c => !char.IsControl(c)).ToArray()).Trim();
    }
}
