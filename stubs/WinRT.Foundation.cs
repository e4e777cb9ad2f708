// Stand-in for the WinRT basics that src/MelriRia.App/WinCodec.cs and src/MelriRia.App/WinPlatform.cs
// touch: Windows.Foundation (Size, PropertyType, IAsyncOperation with its AsTask), Windows.UI.Color,
// Windows.Storage.StorageFile, Windows.Storage.Streams (a buffer over a byte array, an in-memory
// random-access stream) and byte[].AsBuffer(); async members return Task.
// Also the helpers the other stand-ins share: a stream's bytes, running a program, a temporary folder.
using System.Diagnostics;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    /// <summary>An operation over a task (the stand-ins' own async members return Task).</summary>
    public interface IAsyncOperation<TResult>
    {
        Task<TResult> Task { get; }
    }

    public readonly record struct Size(double Width, double Height);

    public enum PropertyType { UInt16 = 3, Single = 8 }
}

namespace Windows.UI
{
    public readonly record struct Color(byte A, byte R, byte G, byte B)
    {
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);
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
        uint Length { get; }
    }

    /// <summary>A buffer over a byte array, the array itself for <c>bytes.AsBuffer()</c>.</summary>
    public sealed class Buffer : IBuffer
    {
        internal readonly byte[] Bytes;
        internal Buffer(byte[] bytes) => (Bytes, Length) = (bytes, (uint)bytes.Length);
        public uint Length { get; internal set; }
    }

    public enum InputStreamOptions : uint { None = 0 }

    public interface IRandomAccessStream : IDisposable
    {
        ulong Size { get; }
        void Seek(ulong position);
        /// <summary>Reads up to count bytes into the buffer from its start; its Length tells how many.</summary>
        Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options);
        /// <summary>Writes the buffer's Length bytes at the position.</summary>
        Task<uint> WriteAsync(IBuffer buffer);
    }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        internal readonly MemoryStream Data = new();
        public ulong Size => (ulong)Data.Length;
        public void Seek(ulong position) => Data.Position = (long)position;
        public void Dispose() => Data.Dispose();

        public Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
        {
            // Only this stub's Buffer is accepted; any other IBuffer fails the cast, whereas WinRT
            // reads into any buffer.
            var b = (Buffer)buffer;
            b.Length = (uint)Data.Read(b.Bytes, 0, count <= b.Bytes.Length ? (int)count : throw new ArgumentOutOfRangeException(nameof(count)));
            return Task.FromResult(buffer);
        }

        public Task<uint> WriteAsync(IBuffer buffer)
        {
            // The same cast limits writing to this stub's Buffer, unlike WinRT, which writes from
            // any IBuffer.
            var b = (Buffer)buffer;
            Data.Write(b.Bytes, 0, (int)b.Length);
            return Task.FromResult(b.Length);
        }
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
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => source.Task;
    }
}

namespace MelriRia.Stubs
{
    internal static class StreamBytes
    {
        /// <summary>Everything from the stream's position to its end (every stream here is in memory).</summary>
        public static byte[] Rest(this IRandomAccessStream stream)
        {
            var data = ((InMemoryRandomAccessStream)stream).Data;
            var bytes = new byte[data.Length - data.Position];
            data.Read(bytes, 0, bytes.Length);
            return bytes;
        }

        public static void Put(this IRandomAccessStream stream, byte[] bytes) => ((InMemoryRandomAccessStream)stream).Data.Write(bytes, 0, bytes.Length);
    }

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
