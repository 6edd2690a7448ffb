/*
 * Exercises the network packet layer. PacketWriter and PacketReader carry typed fields behind a
 * 4-byte header, and NetKartState, NetPlayerInfo and RosterEntry write and read themselves through
 * them in a fixed order. The reader and writer flag short or overflowing data rather than
 * throwing. The tests also cover the sanity rules for a kart state and the track key format.
 */
using System.Numerics;
using TelreDex.Core.Net;

namespace TelreDex.Core.Tests;

public class NetProtocolTests
{
    static NetKartState State() => new()
    {
        Seq = 7, TimeMs = 123456, Position = new(1f, 2f, 3f), Orientation = Quaternion.CreateFromYawPitchRoll(0.5f, 0f, 0f),
        Velocity = new(4f, 0f, 5f), SteerDeg = -30f, Rpm = 12000, Throttle = 255, Brake = 10, TrackS = 150.5f,
        LapTime = 12.25f, Lap = 3, Flags = NetKartState.FlagInLap | NetKartState.FlagValid,
    };

    [Fact]
    public void PacketsRoundTrip()
    {
        var buf = new byte[NetProtocol.MaxPacket];
        var w = new PacketWriter(buf, NetProtocol.State);
        State().Write(ref w);
        // The state is written as a fixed size after the 4-byte header.
        Assert.Equal(4 + NetKartState.Size, w.Length);
        var info = new NetPlayerInfo
        {
            ClientId = ulong.MaxValue - 1, Name = "Ana", KartNumber = "17", Kart = "Padrão", GameVersion = "1.2",
            TrackKey = NetProtocol.TrackKey(" Teste ", 296.6f), Status = PlayerStatus.Driving, BestLap = 17.9f, LastLap = 18.2f, Laps = 4, PingMs = 35,
        };
        info.Write(ref w);
        var entry = new RosterEntry { Id = 2, Name = "Bia", TrackKey = "Teste|297", Status = PlayerStatus.Box, BestLap = 19f, Laps = 1, PingMs = 80 };
        entry.Write(ref w);
        Assert.False(w.Overflow);

        // Reads must follow the write order; Remaining = 0 shows that every byte was consumed.
        var r = new PacketReader(buf.AsSpan(0, w.Length));
        Assert.Equal(NetProtocol.State, r.Type);
        var st = NetKartState.Read(ref r);
        var info2 = NetPlayerInfo.Read(ref r);
        var entry2 = RosterEntry.Read(ref r);
        Assert.False(r.Bad);
        Assert.Equal(0, r.Remaining);

        Assert.Equal(State(), st);
        Assert.True(st.InLap && st.LapValid && st.IsSane());
        Assert.True(info.SameAs(info2));
        Assert.Equal((info.ClientId, info.PingMs, "Teste|297"), (info2.ClientId, info2.PingMs, info2.TrackKey));
        Assert.Equal((entry.Id, entry.Name, entry.Status, entry.BestLap, entry.PingMs), (entry2.Id, entry2.Name, entry2.Status, entry2.BestLap, entry2.PingMs));
    }

    [Fact]
    public void ReaderAndWriterGuardTheBuffer()
    {
        var buf = new byte[NetProtocol.MaxPacket];
        var w = new PacketWriter(buf, NetProtocol.State);
        State().Write(ref w);
        Assert.True(new PacketReader(new byte[] { (byte)'R', (byte)'S', 2, NetProtocol.State, 0 }).Bad);   // another version
        // Three bytes, even with the right version, are shorter than the 4-byte header.
        Assert.False(NetProtocol.IsPacket(new byte[] { (byte)'R', (byte)'S', NetProtocol.Version }));

        // One byte short: the reader marks itself Bad, the state comes back with default fields,
        // and later reads return empty values rather than throw.
        var r = new PacketReader(buf.AsSpan(0, w.Length - 1));   // truncated
        var st = NetKartState.Read(ref r);
        Assert.True(r.Bad);
        Assert.Equal(0, st.Flags);
        Assert.Equal("", r.Str());

        var small = new byte[10];
        var ws = new PacketWriter(small, NetProtocol.Ping);
        // The header's 4 bytes plus an 8-byte value need 12 bytes, more than 10, so the write is
        // refused and Length stays 4.
        ws.U64(1);
        Assert.True(ws.Overflow);
        Assert.Equal(4, ws.Length);

        // Strings: cut on whole characters at the cap, sanitised when read.
        var wt = new PacketWriter(buf, NetProtocol.Hello);
        // Two of the three characters survive a cap of 5, consistent with a byte cap where each ã
        // takes two bytes in UTF-8.
        wt.Str("ããã", 5);
        // On reading, the control characters and the surrounding spaces are dropped, leaving "ab".
        wt.Str("  a\u0001b\n ");
        var rt = new PacketReader(buf.AsSpan(0, wt.Length));
        Assert.Equal("ãã", rt.Str());
        Assert.Equal("ab", rt.Str());
        Assert.False(rt.Bad);
    }

    [Fact]
    public void SanityAndTrackKeys()
    {
        var bad = State();
        // A NaN position, a speed of 500 m/s and an all-zero quaternion each fail IsSane.
        bad.Position.X = float.NaN;
        Assert.False(bad.IsSane());
        bad = State();
        bad.Velocity.Z = 500f;
        Assert.False(bad.IsSane());
        bad = State();
        bad.Orientation = default;
        Assert.False(bad.IsSane());

        Assert.Equal("Teste|297", NetProtocol.TrackKey(" Teste ", 296.6f));
        // The name is everything before the last '|'; for "|120" the whole key comes back.
        Assert.Equal("A|B", NetProtocol.TrackNameOf("A|B|120"));
        Assert.Equal("|120", NetProtocol.TrackNameOf("|120"));
    }
}
