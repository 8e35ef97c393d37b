// Connects to the stand-in server's endpoint, prints its status, writes a demo variable and reads
// it back. Run: dotnet run --project examples/Example
using FenleVo;

using var ua = new GarlavexOpcUa(args.Length > 0 ? args[0] : "opc.tcp://127.0.0.1:48400");
ua.Connect();
Console.WriteLine($"Server: {ua.ReadServerStatus()}");

const string node = "ns=2;s=Demo.Temperature";
using (var before = ua.Read(node))
    Console.WriteLine($"{node} = {before}");

using (var v = new Variant { Double = 42.5 })
    Console.WriteLine($"Write 42.5: {ua.Write(node, v)}");

using (var after = ua.Read(node))
    Console.WriteLine($"{node} = {after}");

ua.Disconnect();
