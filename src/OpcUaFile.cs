/*
 * Drives a FileType node on an OPC UA server by calling its Open, Read, Write, Close, GetPosition
 * and SetPosition methods through a GarlavexOpcUa connection. Before the first file operation, the
 * method NodeIds are resolved once per instance: standard defaults are used unless a browse-path
 * lookup under this file node returns a usable id. Open stores the server's handle, and every
 * later operation sends it as its first argument. Close clears the handle whether or not the call
 * succeeds. File operations catch exceptions and return them as StatusCode values. DownloadTo and
 * UploadFrom run Open, a 4096-byte chunk loop and Close in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FenleVo
{
    /// <summary>
    /// OPC UA FileType client wrapper
    /// </summary>
    public sealed class OpcUaFile : IDisposable
    {
        // NodeId методов FileType по умолчанию
        private const string NID_Open_Type = "i=11580";        // Open
        private const string NID_Read_Type = "i=11585";        // Read
        private const string NID_Write_Type = "i=11588";       // Write
        private const string NID_Close_Type = "i=11583";       // Close
        private const string NID_GetPosition_Type = "i=11590"; // GetPosition
        private const string NID_SetPosition_Type = "i=11593"; // SetPosition

        /// <summary>
        /// Bytes asked for per Read and sent per Write in DownloadTo and UploadFrom; DownloadTo
        /// treats a read that returns fewer bytes than this as end of file.
        /// </summary>
        private const int DEFAULT_CHUNK = 4096;
        /// <summary>
        /// Returned without any server call when the object's state or the arguments rule the
        /// operation out, e.g. Open while already open or an empty local path.
        /// </summary>
        private const uint SC_BadInvalidArgument = 0x80AB0000;
        /// <summary>
        /// Returned when Open gets no usable handle or when an exception that is not an
        /// OpcUaException is caught.
        /// </summary>
        private const uint SC_BadInternalError = 0x80020000;

        private readonly GarlavexOpcUa _ua;
        private readonly string _fileNodeId;

        // Разрешённые NodeId методов под конкретный сервер
        private string? _nidOpen;
        /// <summary>
        /// Like _nidOpen, these stay null until EnsureMethodsResolved runs; each operation calls it
        /// first, which is what makes the null-forgiving uses in the calls hold.
        /// </summary>
        private string? _nidRead;
        private string? _nidWrite;
        private string? _nidClose;
        private string? _nidGetPos;
        private string? _nidSetPos;

        /// <summary>
        /// Set before the lookup runs, so a failed lookup is not retried and the defaults stay in
        /// use for the life of the instance.
        /// </summary>
        private bool _methodsResolved;
        /// <summary>
        /// Zero means no handle; Open refuses a zero handle from the server, so a stored handle is
        /// non-zero while _isOpen is true.
        /// </summary>
        private uint _fileHandle;
        private bool _isOpen;

        /// <summary>
        /// Throws ArgumentNullException for a null connection or a null or empty node id; no server
        /// traffic happens until a property or operation is used.
        /// </summary>
        public OpcUaFile(GarlavexOpcUa ua, string fileNodeId)
        {
            _ua = ua ?? throw new ArgumentNullException(nameof(ua));
            if (string.IsNullOrEmpty(fileNodeId))
                throw new ArgumentNullException(nameof(fileNodeId));
            _fileNodeId = fileNodeId;
        }

        public bool IsOpen => _isOpen;
        public uint FileHandle => _fileHandle;
        public string FileNodeId => _fileNodeId;

        /// <summary>
        /// Размер файла в байтах (UInt64). Свойство Size в инстансе FileType.
        /// </summary>
        public ulong Size => ReadChildAsUInt64("Size");
        /// <summary>
        /// Each of these properties resolves the child by browse name and reads it on every access,
        /// and yields 0 or false on any failure, so 0 cannot be told apart from an error. OpenCount
        /// is read as UInt32 and truncated, e.g. 70000 becomes 4464.
        /// </summary>
        public ushort OpenCount => (ushort)ReadChildAsUInt32("OpenCount");
        public bool Writable => ReadChildAsBool("Writable");
        public bool UserWritable => ReadChildAsBool("UserWritable");

        // ---------------- File Operations ----------------

        public StatusCode Open(FileOpenMode mode)
        {
            // A second Open is refused without calling the server, so the stored handle is never
            // overwritten; Close first.
            if (_isOpen) return (StatusCode)SC_BadInvalidArgument;
            EnsureMethodsResolved();

            // The mode flags go as a single Byte argument, so combinations such as Write |
            // EraseExisting in UploadFrom are sent as one value.
            using var arg = new Variant { Byte = (byte)mode };
            IReadOnlyList<Variant>? outs = null;
            try
            {
                outs = _ua.Call(_fileNodeId, _nidOpen!, new[] { arg });
                if (outs == null || outs.Count == 0) return (StatusCode)SC_BadInternalError;

                // The handle comes from the first output as UInt32; a missing or zero handle
                // counts as failure and leaves the object closed.
                var h = outs[0].AsUInt32 ?? 0;
                if (h == 0) return (StatusCode)SC_BadInternalError;

                _fileHandle = h;
                _isOpen = true;
                return StatusCode.Good;
            }
            catch (OpcUaException ex) { return ex.StatusCode; }
            catch { return (StatusCode)SC_BadInternalError; }
            finally { DisposeOuts(outs); }
        }

        public StatusCode Close()
        {
            // Closing an object that is not open is a no-op that returns Good, so repeated Close
            // calls and Dispose after Close are harmless.
            if (!_isOpen) return StatusCode.Good;
            EnsureMethodsResolved();

            using var arg = new Variant { UInt32 = _fileHandle };
            IReadOnlyList<Variant>? outs = null;
            try
            {
                outs = _ua.Call(_fileNodeId, _nidClose!, new[] { arg });
                // The local state is reset on this and both catch paths, so after any Close
                // attempt the object accepts a new Open.
                _isOpen = false;
                _fileHandle = 0;
                return StatusCode.Good;
            }
            catch (OpcUaException ex)
            {
                _isOpen = false;
                _fileHandle = 0;
                return ex.StatusCode;
            }
            catch
            {
                _isOpen = false;
                _fileHandle = 0;
                return (StatusCode)SC_BadInternalError;
            }
            finally { DisposeOuts(outs); }
        }

        /// <summary>
        /// Read up to <paramref name="length"/> bytes at current position.
        /// Returns (status, data). Length 0 ⇒ good, empty. Пустой ответ сервера → StatusCode.Good + пустой массив.
        /// </summary>
        public (StatusCode status, byte[] data) Read(int length)
        {
            // Reading while closed gives BadInvalidArgument with an empty array; a length of zero
            // or less gives Good and an empty array without a server call.
            if (!_isOpen) return ((StatusCode)SC_BadInvalidArgument, Array.Empty<byte>());
            if (length <= 0) return (StatusCode.Good, Array.Empty<byte>());
            EnsureMethodsResolved();

            using var arg0 = new Variant { UInt32 = _fileHandle };
            using var arg1 = new Variant { Int32 = length };
            IReadOnlyList<Variant>? outs = null;
            try
            {
                outs = _ua.Call(_fileNodeId, _nidRead!, new[] { arg0, arg1 });
                // No outputs is reported as Good with no data, which DownloadTo then reads as end
                // of file.
                if (outs == null || outs.Count == 0) return (StatusCode.Good, Array.Empty<byte>());

                // ExtractByteString turns a null variant or a missing or empty ByteString into an
                // empty array, so the caller never receives null data.
                return (StatusCode.Good, ExtractByteString(outs[0]));
            }
            catch (OpcUaException ex) { return (ex.StatusCode, Array.Empty<byte>()); }
            catch { return ((StatusCode)SC_BadInternalError, Array.Empty<byte>()); }
            finally { DisposeOuts(outs); }
        }

        public StatusCode Write(byte[] data)
        {
            if (!_isOpen) return (StatusCode)SC_BadInvalidArgument;
            // Null or empty data returns Good without calling the server.
            if (data == null || data.Length == 0) return StatusCode.Good;
            EnsureMethodsResolved();

            using var arg0 = new Variant { UInt32 = _fileHandle };
            using var arg1 = BuildByteStringVariant(data);
            IReadOnlyList<Variant>? outs = null;
            try
            {
                outs = _ua.Call(_fileNodeId, _nidWrite!, new[] { arg0, arg1 });
                // Outputs are not inspected; Good here only means the call did not throw.
                return StatusCode.Good;
            }
            catch (OpcUaException ex) { return ex.StatusCode; }
            catch { return (StatusCode)SC_BadInternalError; }
            finally { DisposeOuts(outs); }
        }

        public (StatusCode status, ulong position) GetPosition()
        {
            if (!_isOpen) return ((StatusCode)SC_BadInvalidArgument, 0UL);
            EnsureMethodsResolved();

            using var arg = new Variant { UInt32 = _fileHandle };
            IReadOnlyList<Variant>? outs = null;
            try
            {
                outs = _ua.Call(_fileNodeId, _nidGetPos!, new[] { arg });
                if (outs == null || outs.Count == 0) return (StatusCode.Good, 0UL);
                // The position is read as Int64 and cast to ulong; a missing output gives position
                // 0.
                var pos = (ulong)(outs[0].AsInt64 ?? 0);
                return (StatusCode.Good, pos);
            }
            catch (OpcUaException ex) { return (ex.StatusCode, 0UL); }
            catch { return ((StatusCode)SC_BadInternalError, 0UL); }
            finally { DisposeOuts(outs); }
        }

        public StatusCode SetPosition(ulong pos)
        {
            if (!_isOpen) return (StatusCode)SC_BadInvalidArgument;
            EnsureMethodsResolved();

            using var arg0 = new Variant { UInt32 = _fileHandle };
            // The position is sent as UInt64, unlike GetPosition, which reads it back as Int64.
            using var arg1 = new Variant { UInt64 = pos };
            IReadOnlyList<Variant>? outs = null;
            try
            {
                outs = _ua.Call(_fileNodeId, _nidSetPos!, new[] { arg0, arg1 });
                return StatusCode.Good;
            }
            catch (OpcUaException ex) { return ex.StatusCode; }
            catch { return (StatusCode)SC_BadInternalError; }
            finally { DisposeOuts(outs); }
        }

        /// <summary>Convenience: download entire file to local path.</summary>
        public StatusCode DownloadTo(string localPath, IProgress<(ulong done, ulong total)>? progress = null)
        {
            if (string.IsNullOrEmpty(localPath)) return (StatusCode)SC_BadInvalidArgument;

            // Size is read before opening; if it cannot be read, progress reports a total of 0.
            var total = Size;
            var openSt = Open(FileOpenMode.Read);
            // If Open fails, the status is returned before the local file is created or truncated.
            if (openSt != StatusCode.Good) return openSt;

            ulong done = 0;
            try
            {
                // FileMode.Create truncates an existing local file; it is opened only after the
                // remote Open succeeded.
                using var fs = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None);

                progress?.Report((0, total));
                while (true)
                {
                    var (st, data) = Read(DEFAULT_CHUNK);
                    // A failed read returns its status at once; the bytes already written stay in
                    // the local file and the finally block still closes the remote handle.
                    if (st != StatusCode.Good) return st;
                    if (data == null || data.Length == 0) break;
                    fs.Write(data, 0, data.Length);
                    done += (ulong)data.Length;
                    progress?.Report((done, total));

                    // Example: a 10000-byte file is read as 4096, 4096 and 1808 bytes and stops
                    // after the short third chunk; an 8192-byte file needs a third read that
                    // returns nothing.
                    if (data.Length < DEFAULT_CHUNK) break;  // EOF
                }
                return StatusCode.Good;
            }
            catch { return (StatusCode)SC_BadInternalError; }
            finally { try { Close(); } catch { } }
        }

        /// <summary>Convenience: upload a local file to remote (truncate and write).</summary>
        public StatusCode UploadFrom(string localPath, IProgress<(ulong done, ulong total)>? progress = null)
        {
            if (string.IsNullOrEmpty(localPath)) return (StatusCode)SC_BadInvalidArgument;
            // A missing local file is rejected before any server call, so the remote file is not
            // erased.
            if (!File.Exists(localPath)) return (StatusCode)SC_BadInvalidArgument;

            var fi = new FileInfo(localPath);
            var total = (ulong)fi.Length;

            // EraseExisting lets the remote file be replaced by the local content instead of
            // overwritten only in part.
            var openSt = Open(FileOpenMode.Write | FileOpenMode.EraseExisting);
            if (openSt != StatusCode.Good) return openSt;

            ulong done = 0;
            try
            {
                using var fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                progress?.Report((0, total));
                var buf = new byte[DEFAULT_CHUNK];
                while (true)
                {
                    int n = fs.Read(buf, 0, buf.Length);
                    if (n <= 0) break;
                    // Full reads pass the buffer as is; the last partial read is copied by Slice
                    // so Write sends exactly n bytes, e.g. a 5000-byte file goes as 4096 then 904
                    // bytes.
                    var chunk = n == buf.Length ? buf : Slice(buf, n);
                    var st = Write(chunk);
                    if (st != StatusCode.Good) return st;
                    done += (ulong)n;
                    progress?.Report((done, total));
                }
                return StatusCode.Good;
            }
            catch { return (StatusCode)SC_BadInternalError; }
            finally { try { Close(); } catch { } }
        }

        /// <summary>
        /// Only closes an open handle; the GarlavexOpcUa connection passed in is not disposed here
        /// and stays with the caller.
        /// </summary>
        public void Dispose()
        {
            if (_isOpen)
            {
                try { Close(); } catch { }
            }
        }

        // ---------------- Private helpers ----------------

        private void EnsureMethodsResolved()
        {
            if (_methodsResolved) return;
            _methodsResolved = true;

            // Дефолт — стандартные NID.
            _nidOpen = NID_Open_Type;
            _nidRead = NID_Read_Type;
            _nidWrite = NID_Write_Type;
            _nidClose = NID_Close_Type;
            _nidGetPos = NID_GetPosition_Type;
            _nidSetPos = NID_SetPosition_Type;

            // Per-instance lookup of method children via TranslateBrowsePaths.
            try
            {
                // The result order is used by index below, so the six paths must stay in this
                // order.
                var q = new (string startNodeId, string browsePathElement)[]
                {
                    (_fileNodeId, "Open"),
                    (_fileNodeId, "Read"),
                    (_fileNodeId, "Write"),
                    (_fileNodeId, "Close"),
                    (_fileNodeId, "GetPosition"),
                    (_fileNodeId, "SetPosition")
                };
                var results = _ua.TranslateBrowsePaths(q);
                // Results are used only when exactly six come back, and each default is replaced
                // only by a Good result with a non-empty NodeId.
                if (results != null && results.Count == 6)
                {
                    if (results[0]?.Status == StatusCode.Good && !string.IsNullOrEmpty(results[0].NodeId)) _nidOpen = results[0].NodeId;
                    if (results[1]?.Status == StatusCode.Good && !string.IsNullOrEmpty(results[1].NodeId)) _nidRead = results[1].NodeId;
                    if (results[2]?.Status == StatusCode.Good && !string.IsNullOrEmpty(results[2].NodeId)) _nidWrite = results[2].NodeId;
                    if (results[3]?.Status == StatusCode.Good && !string.IsNullOrEmpty(results[3].NodeId)) _nidClose = results[3].NodeId;
                    if (results[4]?.Status == StatusCode.Good && !string.IsNullOrEmpty(results[4].NodeId)) _nidGetPos = results[4].NodeId;
                    if (results[5]?.Status == StatusCode.Good && !string.IsNullOrEmpty(results[5].NodeId)) _nidSetPos = results[5].NodeId;
                }
            }
            catch { /* keep standard NIDs */ }
        }

        /// <summary>
        /// The Value is tried as Int64, UInt32, Int32 and then Double, in that order; a Double is
        /// truncated, e.g. 12.9 gives 12. An unresolved child, a bad read or any exception gives 0.
        /// </summary>
        private ulong ReadChildAsUInt64(string browseName)
        {
            try
            {
                var resolved = _ua.Resolve(_fileNodeId, browseName);
                if (resolved == null) return 0;

                using var dv = _ua.Read(resolved.NodeId, AttributeId.Value);
                if (!dv.IsGood) return 0;
                var v = dv.Value;
                if (v.AsInt64 is { } i64) return (ulong)i64;
                if (v.AsUInt32 is { } u32) return u32;
                if (v.AsInt32 is { } i32) return (ulong)i32;
                if (v.AsDouble is { } dbl) return (ulong)dbl;
                return 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Accepts only UInt32 or Int32 values; any other type gives 0.
        /// </summary>
        private uint ReadChildAsUInt32(string browseName)
        {
            try
            {
                var resolved = _ua.Resolve(_fileNodeId, browseName);
                if (resolved == null) return 0;

                using var dv = _ua.Read(resolved.NodeId, AttributeId.Value);
                if (!dv.IsGood) return 0;
                var v = dv.Value;
                if (v.AsUInt32 is { } u32) return u32;
                if (v.AsInt32 is { } i32) return (uint)i32;
                return 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Gives false when the child is missing, the read is not good, the value is not Boolean or
        /// an exception occurs.
        /// </summary>
        private bool ReadChildAsBool(string browseName)
        {
            try
            {
                var resolved = _ua.Resolve(_fileNodeId, browseName);
                if (resolved == null) return false;

                using var dv = _ua.Read(resolved.NodeId, AttributeId.Value);
                if (!dv.IsGood) return false;
                return dv.Value.AsBoolean ?? false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Упаковывает byte[] в Variant как ByteString (аргумент Data метода Write).
        /// </summary>
        private static Variant BuildByteStringVariant(byte[] data)
        {
            var v = new Variant();
            v.ByteString = data ?? Array.Empty<byte>();
            return v;
        }

        private static byte[] ExtractByteString(Variant v)
        {
            if (v == null) return Array.Empty<byte>();
            if (v.AsByteString is { Length: > 0 } b)
                return b;
            return Array.Empty<byte>();
        }

        /// <summary>
        /// Copies the first n bytes of src into a new array of exactly n bytes.
        /// </summary>
        private static byte[] Slice(byte[] src, int n)
        {
            var r = new byte[n];
            Buffer.BlockCopy(src, 0, r, 0, n);
            return r;
        }

        /// <summary>
        /// Disposes each output variant and swallows errors, so cleanup in finally blocks cannot
        /// replace the status being returned.
        /// </summary>
        private static void DisposeOuts(IReadOnlyList<Variant>? outs)
        {
            if (outs == null) return;
            foreach (var o in outs)
            {
                try { o?.Dispose(); } catch { }
            }
        }
    }
}
