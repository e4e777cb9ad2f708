// Stand-in for the WinRT basics that src/MelriRia.App/WinCodec.cs and src/platform/WinPlatform.cs
// touch: Windows.Foundation (async operation, Size, PropertyType), Windows.UI.Color,
// Windows.Storage.StorageFile, Windows.Storage.Streams (a byte-array buffer, an in-memory
// random-access stream), byte[].AsBuffer() and IAsyncOperation.AsTask(); async members return Task.
// Also the helpers the other stand-ins share: running a program, a temporary folder.
using System.Diagnostics;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    /// <summary>Reports once to Completed when it ends (at once when set after that).</summary>
    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult>? Completed { get; set; }
        TResult GetResults();
    }

    public struct Size(double width, double height)
    {
        public double Width { get; set; } = width;
        public double Height { get; set; } = height;
    }

    public enum PropertyType { Empty = 0, UInt16 = 3, Single = 8, Double = 9, String = 12 }
}

namespace Windows.UI
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new() { A = a, R = r, G = g, B = b };
    }
}

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        StorageFile(string path) => Path = path;
        public string Path { get; }

        public static Task<StorageFile> GetFileFromPathAsync(string path) => Task.Run(() =>
            !System.IO.Path.IsPathRooted(path) ? throw new ArgumentException("The path is not absolute.", nameof(path))
            : File.Exists(path) ? new StorageFile(path) : throw new FileNotFoundException("The file was not found.", path));
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    /// <summary>A buffer over a byte array, the array itself for <c>bytes.AsBuffer()</c>.</summary>
    public sealed class Buffer : IBuffer
    {
        internal readonly byte[] Bytes;
        uint length;
        internal Buffer(byte[] bytes) => (Bytes, length) = (bytes, (uint)bytes.Length);
        public uint Capacity => (uint)Bytes.Length;
        public uint Length
        {
            get => length;
            set => length = value <= Capacity ? value : throw new ArgumentOutOfRangeException(nameof(value));
        }
        internal static Buffer Of(IBuffer b) => b as Buffer ?? throw new ArgumentException("Not a buffer from AsBuffer.");
    }

    [Flags]
    public enum InputStreamOptions : uint { None = 0, Partial = 1, ReadAhead = 2 }

    public interface IRandomAccessStream : IDisposable
    {
        ulong Size { get; }
        ulong Position { get; }
        void Seek(ulong position);
        /// <summary>Reads up to count bytes into the buffer from its start; its Length tells how many.</summary>
        Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options);
        /// <summary>Writes the buffer's Length bytes at the position.</summary>
        Task<uint> WriteAsync(IBuffer buffer);
    }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        readonly MemoryStream data = new();
        public ulong Size => (ulong)data.Length;
        public ulong Position => (ulong)data.Position;
        public void Seek(ulong position) => data.Position = (long)position;
        public void Dispose() => data.Dispose();

        public Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
        {
            var b = Buffer.Of(buffer);
            b.Length = (uint)data.Read(b.Bytes, 0, count <= b.Capacity ? (int)count : throw new ArgumentOutOfRangeException(nameof(count)));
            return Task.FromResult<IBuffer>(b);
        }

        public Task<uint> WriteAsync(IBuffer buffer)
        {
            var b = Buffer.Of(buffer);
            data.Write(b.Bytes, 0, (int)b.Length);
            return Task.FromResult(b.Length);
        }
    }

    internal static class StreamBytes
    {
        /// <summary>Everything from the position to the end.</summary>
        public static async Task<byte[]> ReadToEndAsync(this IRandomAccessStream stream)
        {
            var bytes = new byte[stream.Size - stream.Position];
            var got = await stream.ReadAsync(new Buffer(bytes), (uint)bytes.Length, InputStreamOptions.None);
            return got.Length == bytes.Length ? bytes : bytes.AsSpan(0, (int)got.Length).ToArray();
        }

        public static Task<uint> WriteBytesAsync(this IRandomAccessStream stream, byte[] bytes) => stream.WriteAsync(new Buffer(bytes));
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>A buffer backed by this very array: reads into it land in the array.</summary>
        public static IBuffer AsBuffer(this byte[] source) => new global::Windows.Storage.Streams.Buffer(source);
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            var done = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            source.Completed = (op, status) =>
            {
                if (status == AsyncStatus.Canceled) { done.TrySetCanceled(); return; }
                try { done.TrySetResult(op.GetResults()); }
                catch (Exception e) { done.TrySetException(e); }
            };
            return done.Task;
        }
    }
}

namespace MelriRia.Stubs
{
    internal static class Tool
    {
        /// <summary>Runs a program to its end: its standard output, or an IOException with its error text.</summary>
        public static string Run(string program, params string[] args)
        {
            var info = new ProcessStartInfo(program)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                // Mono splits the command line the POSIX shell's way (without expansion), not Windows': quote for that.
                Arguments = string.Join(" ", args.Select(a => "'" + a.Replace("'", "'\\''") + "'")),
            };
            info.EnvironmentVariables["LC_ALL"] = "C";
            using var process = Process.Start(info) ?? throw new IOException(program + " did not start.");
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode == 0 ? output : throw new IOException($"{program} failed ({process.ExitCode}): {error.Result.Trim()}");
        }
    }

    /// <summary>A new folder under the temporary path, deleted with its content on Dispose.</summary>
    internal sealed class TempFolder : IDisposable
    {
        public string Path { get; } = Directory.CreateDirectory(
            System.IO.Path.Combine(System.IO.Path.GetTempPath(), "melriria-" + Guid.NewGuid().ToString("N"))).FullName;
        public string this[string name] => System.IO.Path.Combine(Path, name);
        public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
}
