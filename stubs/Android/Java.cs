// Stand-in for the Java.Lang and Java.Nio bindings of .NET for Android (Mono.Android).
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Device")]
[assembly: InternalsVisibleTo("RemoteViewer.Tests")]

namespace Java.Lang
{
    public class Object : IDisposable
    {
        static long s_next;
        /// <summary>
        /// The handle comes from a process-wide counter rather than a JNI reference as in
        /// Mono.Android.
        /// </summary>
        public IntPtr Handle { get; private set; } = (IntPtr)Interlocked.Increment(ref s_next);
        public void Dispose() => Handle = IntPtr.Zero;
    }

    public interface IRunnable { void Run(); }

    public sealed class Runnable(Action handler) : Object, IRunnable
    {
        public void Run() => handler();
    }

    public interface ICharSequence { }

    public sealed class String(string value) : Object, ICharSequence
    {
        public override string ToString() => value;
    }
}

namespace Java.Nio
{
    public sealed class ByteBuffer : Java.Lang.Object
    {
        internal readonly byte[] Data;
        internal int Position;
        internal ByteBuffer(byte[] data) => Data = data;
        public static ByteBuffer Wrap(byte[] array) => new(array);
        public ByteBuffer Put(byte[] src)
        {
            src.CopyTo(Data, Position);
            Position += src.Length;
            return this;
        }
    }
}
