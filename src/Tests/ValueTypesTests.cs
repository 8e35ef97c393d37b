/*
 * Checks the text forms of node ids, qualified names, localized texts and numeric index ranges.
 * Valid input must round-trip through Parse and ToString. TryParse must reject malformed input and
 * leave the default value, the Null node id or a range covering everything, while Parse throws
 * FormatException.
 */
namespace FenleVo.Tests;

public sealed class ValueTypesTests
{
    [Fact]
    public void NodeId_ParsesAndFormatsTheStandardTextForms()
    {
        // Prefixes are matched without regard to case, and output is written in lowercase.
        Assert.Equal(OpcUaNodeId.FromNumeric(3, 1001), OpcUaNodeId.Parse("NS=3;I=1001"));
        Assert.Equal("i=2256", OpcUaNodeId.Well.ServerStatus.ToString());
        // Everything after s= is the identifier, so a ';' inside it is kept.
        Assert.Equal("ns=2;s=a;b", OpcUaNodeId.Parse("ns=2;s=a;b").ToString());
        var g = Guid.NewGuid();
        // Braces around a Guid are accepted on input, and output uses the D format without them.
        Assert.Equal($"ns=1;g={g:D}", OpcUaNodeId.Parse($"ns=1;g={{{g}}}").ToString());
        Assert.Equal(new byte[] { 1, 2, 3 }, OpcUaNodeId.Parse("b=AQID").Identifier);
        // An s= with no text counts as null, but numeric 0 in namespace 1 does not.
        Assert.True(OpcUaNodeId.Parse("s=").IsNull && OpcUaNodeId.Null.IsNull && !OpcUaNodeId.FromNumeric(1, 0).IsNull);

        // Rejected in turn: an empty namespace, a namespace above 65535, a space after ';', an
        // unknown prefix, a negative number, invalid base64 and a Guid that is too short.
        foreach (var bad in new[] { "", "ns=;i=1", "ns=70000;i=1", "ns=2; i=1", "x=1", "i=-1", "b=!!", "g=123" })
        {
            Assert.False(OpcUaNodeId.TryParse(bad, out var id), bad);
            Assert.Equal(OpcUaNodeId.Null, id);
        }
        Assert.Throws<FormatException>(() => OpcUaNodeId.Parse("nonsense"));
    }

    [Fact]
    public void QualifiedName_And_LocalizedText_TextForms()
    {
        Assert.Equal(new QualifiedName(2, "Temp"), QualifiedName.Parse("2:Temp"));
        // Without a leading number before the first ':', the whole text is the name, in namespace
        // 0.
        Assert.Equal(new QualifiedName(0, "a:b:c"), QualifiedName.Parse("a:b:c"));
        Assert.Equal(new QualifiedName(0, null), QualifiedName.Parse(""));
        Assert.Equal("2:Temp", new QualifiedName(2, "Temp").ToString());
        Assert.Equal("Text", new LocalizedText(null, "Text").ToString());
        // The locale appears in brackets before the text only when one is set.
        Assert.Equal("[en] Text", new LocalizedText("en", "Text").ToString());
    }

    [Fact]
    public void NumericRange_ParsesAndFormatsIndexRanges()
    {
        Assert.True(NumericRange.Parse("").IsAll);
        Assert.Equal(NumericRange.Single(3), NumericRange.Parse(" 3 "));
        Assert.Equal("0:5", NumericRange.Parse("0:5").ToString());
        // A span whose two ends are equal formats as a single index.
        Assert.Equal("3", NumericRange.Span(3, 3).ToString());
        Assert.Equal("0:5,3", NumericRange.Multi(NumericRange.Span(0, 5), NumericRange.Single(3)).ToString());
        Assert.Equal("1:2,4", NumericRange.Parse("1:2,4").ToString());

        // Rejected in turn: a negative index, a start after its end, three parts, a trailing
        // comma, an empty element and non-digit text.
        foreach (var bad in new[] { "-2", "5:3", "1:2:3", "3,", "1,,2", "a" })
        {
            Assert.False(NumericRange.TryParse(bad, out var r), bad);
            Assert.True(r.IsAll);
        }
        Assert.Throws<FormatException>(() => NumericRange.Parse("x"));
    }
}
