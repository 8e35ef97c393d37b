/*
 * Checks that StructDecoder turns a structure value into a name-to-value dictionary or a typed
 * object, reading each data type definition once and caching it. It also checks that DecodeBody
 * reads a raw binary body field by field. Absent optional fields are skipped, nested structures
 * are descended into, and decoding stops with a status entry when the bytes run out.
 */
namespace FenleVo.Tests;

public sealed class StructDecoderTests
{
    /// <summary>
    /// Temperature and Label are fields while Count is a property, so the typed decode must fill
    /// both kinds of member by name.
    /// </summary>
    public sealed class SensorSample
    {
        public double Temperature;
        public int Count { get; set; }
        public string? Label;
    }

    [Fact]
    public void Decode_ReadsTheStructureThroughItsDataTypeDefinition()
    {
        using var ua = StandIn.Connect();
        var decoder = new StructDecoder(ua);
        using var dv = ua.Read("ns=2;s=Demo.Sample");
        var value = dv.Value;

        var fields = decoder.Decode(value)!;
        Assert.Equal(new Dictionary<string, object?> { ["Temperature"] = 21.5, ["Count"] = 3, ["Label"] = "probe" }, fields);
        var typed = value.DecodeStructured<SensorSample>(decoder)!;
        Assert.Equal((21.5, 3, "probe"), (typed.Temperature, typed.Count, typed.Label));
        Assert.Equal(fields, value.DecodeStructured(decoder));
        // Three decodes of the same value leave one cached definition, so the definition is
        // fetched once and reused.
        Assert.Equal(1, decoder.CachedDefinitionCount);

        decoder.ClearCache();
        Assert.Equal(0, decoder.CachedDefinitionCount);
        // A value that is not a structure decodes to null rather than throwing.
        Assert.Null(decoder.Decode(ua.Read("ns=2;s=Demo.ReadOnly").Value));
    }

    [Fact]
    public void DecodeBody_SkipsAbsentOptionalFields_AndRejectsUnknownTypes()
    {
        using var ua = StandIn.Connect();
        var decoder = new StructDecoder(ua);
        var body = new byte[4 + 8 + 4];                     // encoding mask 0: Label absent
        // After the 4-byte mask, Temperature is a double at bytes 4 to 11 and Count an Int32 at
        // bytes 12 to 15.
        BitConverter.GetBytes(-4.5).CopyTo(body, 4);
        BitConverter.GetBytes(7).CopyTo(body, 12);

        Assert.Equal(new Dictionary<string, object?> { ["Temperature"] = -4.5, ["Count"] = 7 }, decoder.DecodeBody(body, "ns=2;i=3001"));
        // A 10-byte body holds only 6 of Temperature's 8 bytes, and the result still comes back,
        // with exactly one underscore key: the status entry.
        Assert.Equal(StructDecoder.StatusKey, Assert.Single(decoder.DecodeBody(body[..10], "ns=2;i=3001")!.Keys, k => k.StartsWith('_')));
        Assert.Null(decoder.DecodeBody(body, "ns=2;s=Demo.Text"));

        // SampleRecord: Sample (a SensorSample: mask, Temperature, Count, Label), then Sequence
        byte[] Record(int mask, params int[] rest) => BitConverter.GetBytes(mask).Concat(body[4..]).Concat(rest.SelectMany(BitConverter.GetBytes)).ToArray();
        // Record(0, 9) puts in mask 0, reuses Temperature and Count and appends Sequence 9, giving
        // 20 bytes.
        var nested = decoder.DecodeBody(Record(0, 9), "ns=2;i=3003")!;
        // The nested Sample comes back as its own dictionary. In the next case mask 1 makes the
        // appended 100 the Label's byte length with only 4 bytes left, so the whole result shrinks
        // to the status entry alone.
        Assert.Equal((7, 9), (((Dictionary<string, object?>)nested["Sample"]!)["Count"], nested["Sequence"]));
        // Label present but longer than the body: the stream is lost, so Sequence is not read after it
        Assert.Equal(StructDecoder.StatusKey, Assert.Single(decoder.DecodeBody(Record(1, 100, 9), "ns=2;i=3003")!.Keys));
    }
}
