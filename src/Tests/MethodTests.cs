/*
 * Calls the demo Add method, which sums two numbers, through each call path: direct Call,
 * CallSafe, the node indexer, and MethodBuilder with arguments given by index or by name. A second
 * test checks how argument-count, type, method and object errors come back. Call throws them as
 * OpcUaException, while CallSafe and Invoke return them as a status.
 */
namespace FenleVo.Tests;

public sealed class MethodTests
{
    const string Demo = "ns=2;s=Demo", Add = "ns=2;s=Demo.Add";
    const StatusCode BadMethodInvalid = (StatusCode)0x80750000, BadArgumentsMissing = (StatusCode)0x80760000,
        BadTooManyArguments = (StatusCode)0x80E50000;

    /// <summary>
    /// Asserts that there is exactly one output and reads it as a double.
    /// </summary>
    static double? Sum(IReadOnlyList<Variant>? outs) => Assert.Single(outs!).AsDouble;

    [Fact]
    public void Add_ComputesTheSum_ThroughCallCallSafeNodeAndBuilder()
    {
        using var ua = StandIn.Connect();
        using var a = new Variant { Double = 1.25 };
        using var b = new Variant { Double = 2.5 };
        using var f = new Variant { Float = 0.5f };

        Assert.Equal(3.75, Sum(ua.Call(Demo, Add, a, b)));
        var (status, outs) = ua.CallSafe(Demo, Add, b, f);
        // A Float input is accepted next to a Double: 2.5 + 0.5 = 3.0.
        Assert.Equal((StatusCode.Good, 3.0), (status, Sum(outs)));
        Assert.Equal(2.5, Sum(ua.Nodes[Add].Call(Demo, a, a)));

        var loaded = new MethodBuilder(ua, Demo, Add).LoadInputArgs();
        Assert.True(loaded.InputArgsLoaded);
        Assert.Equal(2, loaded.InputArgs.Count);
        // Arguments may be set by index in any order: A = 10 and B = 4 give 14.
        var byIndex = loaded.Arg(1, 4.0).Arg(0, 10.0).Invoke();
        Assert.True(byIndex.IsGood);
        Assert.Equal(14.0, Sum(byIndex.Outputs));
        // By name, A = 2 and B = −3 give −1; this builder resolves the names without calling
        // LoadInputArgs first.
        Assert.Equal(-1.0, Sum(new MethodBuilder(ua, Demo, Add).Arg("A", 2.0).Arg("B", -3.0).Invoke().Outputs));
    }

    [Fact]
    public void Call_Errors_ComeBackAsMethodStatus()
    {
        using var ua = StandIn.Connect();
        using var a = new Variant { Double = 1 };
        using var i = new Variant { Int32 = 1 };
        using var s = new Variant { String = "1" };

        Assert.Equal(BadArgumentsMissing, Assert.Throws<OpcUaException>(() => ua.Call(Demo, Add, a)).StatusCode);
        Assert.Equal(BadTooManyArguments, ua.CallSafe(Demo, Add, a, a, a).status);
        Assert.Equal(StatusCode.BadTypeMismatch, ua.CallSafe(Demo, Add, a, s).status);
        // An Int32 where a Double is expected is a type mismatch, unlike the Float accepted in the
        // first test.
        Assert.Equal(StatusCode.BadTypeMismatch, ua.CallSafe(Demo, Add, i, a).status);
        Assert.Equal(BadMethodInvalid, ua.CallSafe(Demo, "ns=2;s=Demo.Temperature", a, a).status);
        Assert.Equal(BadMethodInvalid, ua.CallSafe("ns=2;s=Demo.File", Add, a, a).status);
        Assert.Equal(StatusCode.BadNodeIdUnknown, ua.CallSafe("ns=2;s=Nope", Add, a, a).status);
        Assert.Equal(StatusCode.BadNodeIdInvalid, ua.CallSafe("not a node", Add, a, a).status);

        // Invoke reports the missing second argument in Status with an empty output list instead
        // of throwing.
        var missing = new MethodBuilder(ua, Demo, Add).Arg(0, 1.0).Invoke();
        Assert.Equal((BadArgumentsMissing, 0), (missing.Status, missing.Outputs!.Count));
    }
}
