// A plain stand-in for the Android platform: the Java.* types the app uses.
using System;
using System.Runtime.InteropServices;

namespace Java.Lang
{
	/// <summary>Base of the platform's objects; also wraps a plain value (Bundle.Get, task results).</summary>
	public class Object : IDisposable
	{
		internal readonly object Value;
		public Object() { }
		internal Object(object value) { Value = value; }
		internal static Object Wrap(object value) => value == null ? null : value as Object ?? new Object(value);
		public override string ToString() => Value != null ? Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture) : base.ToString();
		public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
		protected virtual void Dispose(bool disposing) { }
	}

	public sealed class String : Object
	{
		public static string ValueOf(Object obj) => obj == null ? "null" : obj.ToString();
	}

	/// <summary>One instance per OS thread, so identity comparisons hold.</summary>
	public class Thread : Object
	{
		[ThreadStatic] static Thread current;
		public static Thread CurrentThread() => current ??= new Thread();
	}

	public static class JavaSystem
	{
		/// <summary>Set by the host to end its loop instead of the process.</summary>
		public static Action<int> ExitHandler;
		public static void Exit(int status)
		{
			if (ExitHandler != null) ExitHandler(status);
			else System.Environment.Exit(status);
		}
	}
}

namespace Java.IO
{
	/// <summary>A path on the real file system.</summary>
	public class File : Java.Lang.Object
	{
		public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }
		public File(File parent, string child) : this(System.IO.Path.Combine(parent.AbsolutePath, child)) { }
		public string AbsolutePath { get; }
		public bool Mkdirs()
		{
			if (System.IO.Directory.Exists(AbsolutePath)) return false;
			System.IO.Directory.CreateDirectory(AbsolutePath);
			return true;
		}
		public override string ToString() => AbsolutePath;
	}
}

namespace Java.Nio
{
	public abstract class Buffer : Java.Lang.Object
	{
		protected int position, limit, capacity;
		public int Position() => position;
		public Buffer Position(int newPosition) { position = newPosition; return this; }
		public int Limit() => limit;
		public Buffer Limit(int newLimit) { limit = newLimit; if (position > limit) position = limit; return this; }
		public int Capacity() => capacity;
		public Buffer Clear() { position = 0; limit = capacity; return this; }
	}

	/// <summary>A byte buffer over pinned managed memory, so its direct address stays valid.</summary>
	public class ByteBuffer : Buffer
	{
		readonly byte[] array;
		GCHandle handle;
		ByteBuffer(byte[] array) { this.array = array; capacity = limit = array.Length; handle = GCHandle.Alloc(array, GCHandleType.Pinned); }
		public static ByteBuffer Wrap(byte[] array) => new ByteBuffer(array);
		public ByteBuffer Get(byte[] dst)
		{
			if (dst.Length > limit - position) throw new InvalidOperationException("BufferUnderflowException");
			Array.Copy(array, position, dst, 0, dst.Length);
			position += dst.Length;
			return this;
		}
		public IntPtr GetDirectBufferAddress() => handle.AddrOfPinnedObject();
		protected override void Dispose(bool disposing) { if (handle.IsAllocated) handle.Free(); }
	}
}

namespace Java.Util { internal static class NamespaceMarker { } }
namespace Java.Interop { internal static class NamespaceMarker { } }
