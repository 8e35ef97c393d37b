/*
 * Exercises the file object over the demo file node. It round-trips a file larger than 4 KB
 * through UploadFrom and DownloadTo. It then checks open modes, per-handle positions, one writer
 * excluding readers and readers excluding a writer, handles bound to the session that opened them,
 * and release of open handles when that session disconnects. Raw CallSafe calls check the argument
 * and object errors that the wrapper methods otherwise hide.
 */
using System.Text;

namespace FenleVo.Tests;

public sealed class FileTests
{
    const string FileNode = "ns=2;s=Demo.File";
    const StatusCode BadInvalidArgument = (StatusCode)0x80AB0000, BadInvalidState = (StatusCode)0x80AF0000,
        BadMethodInvalid = (StatusCode)0x80750000;

    [Fact]
    public void UploadFrom_ThenDownloadTo_GivesTheSameBytes()
    {
        using var ua = StandIn.Connect();
        string up = Path.GetTempFileName(), down = Path.GetTempFileName();
        try
        {
            // Non-ASCII text, a NUL byte and 600 lines make the file exceed 4096 bytes, as
            // asserted below, and the byte comparison covers multi-byte UTF-8.
            File.WriteAllText(up, "Grüße, ünïcödé — first line\0\n" + string.Join("\n", Enumerable.Range(0, 600).Select(i => $"line {i}")));
            using var file = new OpcUaFile(ua, FileNode);

            Assert.Equal(StatusCode.Good, file.UploadFrom(up));
            Assert.Equal((ulong)new FileInfo(up).Length, file.Size);
            Assert.Equal(StatusCode.Good, file.DownloadTo(down));

            Assert.True(new FileInfo(up).Length > 4096);
            Assert.Equal(File.ReadAllBytes(up), File.ReadAllBytes(down));
            // Once upload and download have finished, no handle is left open on the node.
            Assert.Equal(0, file.OpenCount);
        }
        finally { File.Delete(up); File.Delete(down); }
    }

    [Fact]
    public void OpenModes_PositionsAndLocks_FollowTheFileType()
    {
        using var ua = StandIn.Connect();
        using var w = new OpcUaFile(ua, FileNode);
        using var r = new OpcUaFile(ua, FileNode);
        using var r2 = new OpcUaFile(ua, FileNode);
        string Text(byte[] b) => Encoding.ASCII.GetString(b);
        byte[] Bytes(string s) => Encoding.ASCII.GetBytes(s);

        Assert.True(w.Writable && w.UserWritable);
        // EraseExisting truncates the file, so Size is 0 right after opening; OpenCount is the
        // number of handles open on the node.
        Assert.Equal(StatusCode.Good, w.Open(FileOpenMode.Write | FileOpenMode.EraseExisting));
        Assert.Equal((1, 0UL), (w.OpenCount, w.Size));
        Assert.Equal(StatusCode.Good, w.Write(Bytes("hello world")));
        Assert.Equal((StatusCode.Good, 11UL), w.GetPosition());
        // Writing WORLD at position 6 overwrites world, leaving hello WORLD at 11 bytes, which the
        // readers check later.
        Assert.Equal(StatusCode.Good, w.SetPosition(6));
        Assert.Equal(StatusCode.Good, w.Write(Bytes("WORLD")));
        Assert.Equal(BadInvalidState, w.Read(5).status);
        // While the writer holds the file, opening it for reading gives BadNotReadable; further
        // down, while readers hold it, opening for writing gives BadNotWritable.
        Assert.Equal(StatusCode.BadNotReadable, r.Open(FileOpenMode.Read));
        Assert.Equal(StatusCode.Good, w.Close());

        Assert.Equal(StatusCode.Good, r.Open(FileOpenMode.Read));
        Assert.Equal(StatusCode.Good, r2.Open(FileOpenMode.Read));
        Assert.Equal((2, 11UL), (r.OpenCount, r.Size));
        Assert.Equal(StatusCode.BadNotWritable, w.Open(FileOpenMode.Write));
        Assert.Equal(StatusCode.Good, r.SetPosition(6));
        Assert.Equal("WORLD", Text(r.Read(100).data));
        var end = r.Read(10);
        Assert.Equal((StatusCode.Good, 0), (end.status, end.data.Length));
        Assert.Equal("hello", Text(r2.Read(5).data));
        // A position past the end is accepted, but GetPosition then reports the 11-byte size.
        Assert.Equal(StatusCode.Good, r.SetPosition(500));
        Assert.Equal((StatusCode.Good, 11UL), r.GetPosition());
        Assert.Equal(BadInvalidState, r.Write(Bytes("x")));

        using var other = StandIn.Connect();
        using var h = new Variant { UInt32 = r.FileHandle };
        using var len = new Variant { Int32 = 1 };
        // A handle belongs to the session that opened it, so another session passing r's handle
        // with a length of 1 gets BadInvalidArgument.
        Assert.Equal(BadInvalidArgument, other.CallSafe(FileNode, "i=11585", h, len).status);
        r.Close(); r2.Close();

        Assert.Equal(StatusCode.Good, w.Open(FileOpenMode.Write | FileOpenMode.Append));
        Assert.Equal(StatusCode.Good, w.Write(Bytes("!")));
        Assert.Equal((StatusCode.Good, 12UL), w.GetPosition());
        Assert.Equal(StatusCode.Good, w.Close());
        // h still holds r's handle, which was closed above, so closing it again is rejected as an
        // invalid argument.
        Assert.Equal(BadInvalidArgument, ua.CallSafe(FileNode, "ns=2;s=Demo.File.Close", h).status);

        using var erase = new Variant { Byte = (byte)FileOpenMode.EraseExisting };
        // EraseExisting without the Write bit is an invalid argument, and calling the method on an
        // object other than the file gives BadMethodInvalid.
        Assert.Equal(BadInvalidArgument, ua.CallSafe(FileNode, "i=11580", erase).status);
        using var read = new Variant { Byte = (byte)FileOpenMode.Read };
        Assert.Equal(BadMethodInvalid, ua.CallSafe("ns=2;s=Demo", "i=11580", read).status);

        // Only the returned output variants are disposed; the handle stays open, as the OpenCount
        // of 1 shows.
        foreach (var o in other.Call(FileNode, "ns=2;s=Demo.File.Open", read)) o.Dispose();
        Assert.Equal(1, r.OpenCount);
        other.Disconnect();
        // Disconnecting the opening session releases its handle; WaitFor is used because the count
        // is not asserted to drop at once.
        Assert.True(StandIn.WaitFor(() => r.OpenCount == 0));
    }
}
