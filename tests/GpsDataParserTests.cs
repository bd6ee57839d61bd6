/*
 * Builds small QuickTime and MP4 files byte by byte in the temp folder and checks what
 * GpsDataParser.ExtractGpsInfo counts and what GetNextGpsData then returns for each index. Atom
 * makes size-prefixed boxes, Record makes one 44-byte GPS record, and Clip pads an mdat atom so
 * the records start at the offset that a `gps ` atom or an stco table names. Every test calls
 * ExtractGpsInfo before it reads entries by index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ValnoRia;
using Xunit;

// GpsDataParser keeps static state, so all its tests stay in this one class.
public class GpsDataParserTests : IDisposable
{
    /// <summary>
    /// Paths written by Clip; xUnit disposes each test's instance after that test, so its clips are
    /// deleted then.
    /// </summary>
    readonly List<string> _clips = new List<string>();

    public void Dispose() => _clips.ForEach(File.Delete);

    /// <summary>
    /// BitConverter gives host byte order, so reversing yields big-endian on a little-endian host:
    /// BE32(44) gives 00 00 00 2C.
    /// </summary>
    static byte[] BE32(int v) => BitConverter.GetBytes(v).Reverse().ToArray();
    /// <summary>
    /// Keeps the low 16 bits, high byte first: BE16(16) gives 00 10.
    /// </summary>
    static byte[] BE16(int v) => new[] { (byte)(v >> 8), (byte)v };

    static byte[] Atom(string type, params byte[][] parts)
    {
        byte[] content = parts.SelectMany(p => p).ToArray();
        // The size counts the 8-byte size and type header, so an atom with 10 content bytes has
        // size 18.
        return BE32(8 + content.Length).Concat(Encoding.ASCII.GetBytes(type)).Concat(content).ToArray();
    }

    /// <summary>
    /// Four brand bytes, then four zero bytes.
    /// </summary>
    static byte[] Ftyp(string brand) => Atom("ftyp", Encoding.ASCII.GetBytes(brand), new byte[4]);

    // A 44-byte GPS record as the camera writes it: little-endian fields, 30 min 15 s, June 7.
    static byte[] Record(int hour, int year, char ew, byte[] lat, byte[] lon, byte[] speed)
    {
        // Hour, minute, second, year, month and day are ints at offsets 0 to 20, the hemisphere
        // letters are at 25 and 26, and latitude, longitude and speed are at 28, 32 and 36.
        byte[] r = new byte[44];
        foreach (var (pos, v) in new[] { (0, hour), (4, 30), (8, 15), (12, year), (16, 6), (20, 7) })
        {
            BitConverter.GetBytes(v).CopyTo(r, pos);
        }
        r[25] = (byte)'N';
        r[26] = (byte)ew;
        lat.CopyTo(r, 28);
        lon.CopyTo(r, 32);
        speed.CopyTo(r, 36);
        return r;
    }

    // Writes the header, then an mdat atom whose records start at dataPos.
    string Clip(byte[] head, int dataPos, params byte[][] records)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mov");
        // Padding makes head length + 8 + padding equal dataPos; a dataPos below head.Length + 8
        // gives a negative array size and throws.
        byte[] mdat = Atom("mdat", new byte[dataPos - head.Length - 8], records.SelectMany(r => r).ToArray());
        File.WriteAllBytes(path, head.Concat(mdat).ToArray());
        _clips.Add(path);
        return path;
    }

    // A `gps ` atom: version, entry count, then an offset and a size for each record, which the
    // parser reads 48 bytes past the offset.
    static byte[] GpsAtom(int dataPos, int count) =>
        Atom("gps ", new[] { new byte[4], BE32(count) }
            .Concat(Enumerable.Range(0, count).Select(i => BE32(dataPos - 48 + i * 44).Concat(BE32(44)).ToArray()))
            .ToArray());

    /// <summary>
    /// Width and height follow 76 zero bytes as 16.16 fixed point, so 1920 is written as 1920
    /// &lt;&lt; 16.
    /// </summary>
    static byte[] Tkhd(int width, int height) => Atom("tkhd", new byte[76], BE32(width << 16), BE32(height << 16));

    static byte[] F(float v) => BitConverter.GetBytes(v);
    /// <summary>
    /// Host order, unlike the big-endian atom fields.
    /// </summary>
    static byte[] I(int v) => BitConverter.GetBytes(v);

    [Fact]
    public void MovClipReadsBothFirmwareLayoutsThroughTheGpsTrack()
    {
        // stsd width 16, height 16 and bit count 8 put the records 32768 + 48 bytes past each
        // stco offset.
        byte[] stsd = Atom("stsd", new byte[32], BE16(16), BE16(16), new byte[4], BE16(8));
        // Offsets 0 and 44 plus the 32816-byte skip give 32816 and 32860, where the two
        // back-to-back records land.
        byte[] stco = Atom("stco", new byte[4], BE32(2), BE32(0), BE32(44));
        byte[] gpsTrak = Atom("trak", Tkhd(0, 0), Atom("mdia", Atom("minf", Atom("stbl", stsd, stco))));
        byte[] head = Ftyp("qt  ").Concat(Atom("moov", Atom("trak", Tkhd(1920, 1080)), gpsTrak)).ToArray();
        // The first record holds integer fields with a four-digit year, the second floats with
        // year 19.
        string path = Clip(head, 32816,
            Record(9, 2019, 'W', I(404567890), I(-740123450), I(2500)),
            Record(9, 19, 'W', F(4000f), F(7400f), F(10f)));

        Assert.Equal(2, GpsDataParser.ExtractGpsInfo(path));

        // 404567890 / 10^7 gives 40.456789.
        GPS_INFO full = GpsDataParser.GetNextGpsData(0);
        Assert.Equal(2019u, full.iDate_Year);
        Assert.Equal(40.456789f, full.fLatitude, 4);
        Assert.Equal(-74.012345f, full.fLongitude, 4);
        Assert.Equal(55.923f, full.fSpeed, 2);   // 25 m/s in mph
        Assert.Equal((9u, 30u, 15u, 6u, 7u, 'N', 'W'),
            (full.iTime_Hour, full.iTime_Min, full.iTime_Sec, full.iDate_Month, full.iDate_Day, full.bNSId, full.bEWId));

        GPS_INFO old = GpsDataParser.GetNextGpsData(1);
        Assert.Equal(2019u, old.iDate_Year);
        Assert.Equal(40.09346f, old.fLatitude, 4);
        Assert.Equal(-74.00465f, old.fLongitude, 4);
        Assert.Equal(11.5078f, old.fSpeed, 3);   // 10 knots in mph
    }

    [Fact]
    public void Mp4ClipReadsShiftedCoordinatesAndLocalHour()
    {
        byte[] head = Ftyp("mp42").Concat(Atom("moov", GpsAtom(4096, 4))).ToArray();
        // Coordinates are stored as 187.98216 + 3 × latitude and 2199.1987 + 2 × longitude, so
        // (294.48216 − 187.98216) / 3 gives 35.5.
        string path = Clip(head, 4096,
            Record(3, 19, 'E', F(187.98216f + 3 * 35.5f), F(2199.1987f + 2 * 139.7f), F(30.5f)),
            Record(12, 19, 'W', F(187.98216f + 3 * 40.5f), F(2199.1987f + 2 * 74f), F(0f)),
            Record(20, 19, 'E', F(200f), F(2199.1987f + 2 * 139.7f), F(0f)),
            Record(2, 19, 'W', F(200f), F(2199.1987f + 2 * 74f), F(0f)));

        Assert.Equal(4, GpsDataParser.ExtractGpsInfo(path));

        GPS_INFO east = GpsDataParser.GetNextGpsData(0);
        Assert.Equal(35.5f, east.fLatitude, 3);
        Assert.Equal(139.7f, east.fLongitude, 3);
        // Speed is expected unconverted, unlike the MOV cases.
        Assert.Equal(30.5f, east.fSpeed);
        Assert.Equal(12u, east.iTime_Hour);   // 3 + 139.7 / 15
        Assert.Equal(2019u, east.iDate_Year);

        GPS_INFO west = GpsDataParser.GetNextGpsData(1);
        Assert.Equal(40.5f, west.fLatitude, 3);
        Assert.Equal(-74f, west.fLongitude, 3);
        Assert.Equal(8u, west.iTime_Hour);    // 12 - 74 / 15

        // The local hour wraps past midnight both ways.
        Assert.Equal(5u, GpsDataParser.GetNextGpsData(2).iTime_Hour);   // 20 + 9
        Assert.Equal(22u, GpsDataParser.GetNextGpsData(3).iTime_Hour);  // 2 - 4
    }

    [Fact]
    public void QuickTimeClipWithGpsAtomReadsTheHybridLayout()
    {
        // A qt brand with a `gps ` atom instead of a track: offsets come as for MP4, values as
        // integers.
        byte[] head = Ftyp("qt  ").Concat(Atom("moov", GpsAtom(4096, 1))).ToArray();
        string path = Clip(head, 4096, Record(9, 2020, 'W', I(515000000), I(-1250000), I(1000)));

        Assert.Equal(1, GpsDataParser.ExtractGpsInfo(path));

        GPS_INFO info = GpsDataParser.GetNextGpsData(0);
        Assert.Equal(2020u, info.iDate_Year);
        Assert.Equal(51.5f, info.fLatitude, 4);
        // −1250000 / 10^7 gives −0.125.
        Assert.Equal(-0.125f, info.fLongitude, 4);
        Assert.Equal(22.369f, info.fSpeed, 2);   // 10 m/s in mph
        // The hour is not shifted by longitude here.
        Assert.Equal(9u, info.iTime_Hour);
    }

    [Fact]
    public void FileThatIsNoMovieGivesNoEntries()
    {
        // 23 text bytes plus the 8-byte mdat header make 31, so no padding is added and there is
        // no ftyp or moov.
        string path = Clip(Encoding.ASCII.GetBytes("this is no movie at all"), 31);

        Assert.Equal(0, GpsDataParser.ExtractGpsInfo(path));
    }

    [Fact]
    public void SecondPastTheLastEntryGivesTheLastEntry()
    {
        byte[] head = Ftyp("mp42").Concat(Atom("moov", GpsAtom(4096, 2))).ToArray();
        string path = Clip(head, 4096,
            Record(3, 19, 'E', F(200f), F(2200f), F(1f)),
            Record(4, 19, 'E', F(200f), F(2200f), F(2f)));

        GpsDataParser.ExtractGpsInfo(path);

        // Index 99 is past the two entries, and the test expects the last one back.
        Assert.Equal(2f, GpsDataParser.GetNextGpsData(99).fSpeed);
    }
}
