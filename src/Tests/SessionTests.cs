/*
 * Exercises a session's connect and disconnect path against the StandIn endpoint and account. It
 * checks the order of lifecycle events and the status code carried by OpcUaException for each
 * refused connection. It also checks how message security mode, security policy URI and
 * certificate file paths must agree before Connect succeeds. Each failing case goes through a
 * local helper that disposes the client once the thrown status is captured.
 */
namespace FenleVo.Tests;

public sealed class SessionTests
{
    [Fact]
    public void Connect_Then_Disconnect_RaisesLifecycleEvents()
    {
        using var ua = new GarlavexOpcUa(StandIn.Endpoint);
        var seen = new List<string>();
        ua.Events.Connected += (_, _) => seen.Add("connected");
        ua.Events.Disconnected += (_, _) => seen.Add("disconnected");
        ua.Events.StateChanged += (_, e) => seen.Add(e.NewState.ToString());

        ua.Connect();
        Assert.True(ua.IsConnected);
        ua.Disconnect();

        Assert.Equal(SessionState.Disconnected, ua.State);
        // StateChanged fires before the matching Connected or Disconnected event, so each
        // transition shows up as the state name first and the lowercase event entry second.
        Assert.Equal(new[] { "Connecting", "Connected", "connected", "Disconnected", "disconnected" }, seen);
    }

    [Fact]
    public void Connect_Failures_ThrowWithTheServersStatus()
    {
        StatusCode Fails(GarlavexOpcUa ua)
        {
            // Assert.Throws catches the exception from Connect, so the status is returned and the
            // using block then disposes the client.
            using (ua) return Assert.Throws<OpcUaException>(ua.Connect).StatusCode;
        }

        Assert.Equal(StatusCode.BadConnectionRejected, Fails(new GarlavexOpcUa("opc.tcp://127.0.0.1:49999")));
        Assert.Equal(StatusCode.BadIdentityTokenRejected, Fails(new GarlavexOpcUa(StandIn.Endpoint, username: StandIn.User, password: "wrong")));
        // The http scheme is refused by the constructor itself, so no instance exists to connect
        // or dispose.
        Assert.Equal(StatusCode.BadTcpEndpointUrlInvalid,
            Assert.Throws<OpcUaException>(() => new GarlavexOpcUa("http://127.0.0.1:48400")).StatusCode);

        using var ok = StandIn.Connect(StandIn.User, StandIn.Password);
        Assert.Equal(SessionState.Connected, ok.State);
    }

    [Fact]
    public void Connect_SecurityChecks_NeedPolicyAndCertificateFiles()
    {
        const string b256 = "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256";
        // Both temporary files start empty and the secure connection below succeeds with them; the
        // finally block deletes them whatever the asserts do.
        string cert = Path.GetTempFileName(), key = Path.GetTempFileName();
        try
        {
            StatusCode Fails(GarlavexOpcUa ua)
            {
                using (ua) return Assert.Throws<OpcUaException>(ua.Connect).StatusCode;
            }

            Assert.Equal(StatusCode.BadCertificateInvalid, Fails(new GarlavexOpcUa(StandIn.Endpoint, MessageSecurityMode.Sign)));
            // Basic256Sha256 with the default mode is rejected, and so is SignAndEncrypt with the
            // None policy in the next case, so mode and policy must agree.
            Assert.Equal(StatusCode.BadSecurityPolicyRejected, Fails(new GarlavexOpcUa(StandIn.Endpoint, securityPolicyUri: b256)));
            Assert.Equal(StatusCode.BadSecurityPolicyRejected, Fails(new GarlavexOpcUa(StandIn.Endpoint,
                MessageSecurityMode.SignAndEncrypt, "http://opcfoundation.org/UA/SecurityPolicy#None", cert, key, null, null, null)));

            using var secure = new GarlavexOpcUa(StandIn.Endpoint, MessageSecurityMode.SignAndEncrypt, b256,
                cert, key, null, StandIn.User, StandIn.Password);
            secure.Connect();
            Assert.True(secure.IsConnected);
        }
        finally { File.Delete(cert); File.Delete(key); }
    }
}
