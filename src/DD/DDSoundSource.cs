/*
 * Wraps one OpenAL source, either bound to a single buffer when built or fed queued buffers for
 * streaming. Pitch, Gain and Looping are written to OpenAL and cached only after ThrowIfAlError
 * returns, so their getters give the last accepted value without querying the source. After
 * Dispose, the playback and queue methods return early.
 */
using TORVITRO;

using System;
using System.Diagnostics;

using OpenTK.Audio.OpenAL;

namespace DD
{
	internal class DDSoundSource : IDisposable
	{
		private readonly int handle;
		private bool disposed = false;

		public bool IsPlaying {
			get {
				DDSoundContext.ThrowIfEmpty();
				var result = AL.GetSourceState(handle) == ALSourceState.Playing;
				DDSoundContext.ThrowIfAlError();
				return result;
			}
		}

		private float pitch = 1;
		public float Pitch {
			get => pitch;
			set {
				AL.Source(handle, ALSourcef.Pitch, value);
				DDSoundContext.ThrowIfAlError();
				pitch = value;
			}
		}

		private float gain = 1;
		public float Gain {
			get => gain;
			set {
				AL.Source(handle, ALSourcef.Gain, value);
				DDSoundContext.ThrowIfAlError();
				gain = value;
			}
		}

		private bool looping = false;
		public bool Looping {
			get => looping;
			set {
				AL.Source(handle, ALSourceb.Looping, value);
				DDSoundContext.ThrowIfAlError();
				looping = value;
			}
		}

		internal DDSoundSource(DDSoundBuffer buffer)
		{
			DDSoundContext.ThrowIfEmpty();
			handle = AL.GenSource();
			DDSoundContext.ThrowIfAlError();
			AL.Source(handle, ALSourcei.Buffer, buffer.handle);
			DDSoundContext.ThrowIfAlError();
		}

		internal DDSoundSource()
		{
			DDSoundContext.ThrowIfEmpty();
			handle = AL.GenSource();
			DDSoundContext.ThrowIfAlError();
		}

		public void Dispose()
		{
			if(disposed)
				return;
			// Stops playback, then binds buffer 0 to detach the buffer before deleting the source;
			// disposed is set first so later calls return early.
			if(IsPlaying)
				Stop();

			disposed = true;

			AL.Source(handle, ALSourcei.Buffer, 0);
			AL.DeleteSource(handle);
		}

		internal void Play()
		{
			if(disposed)
				return;
			// Stop does nothing unless the source is playing, so an idle source simply starts.
			Stop();
			AL.SourcePlay(handle);
			DDSoundContext.ThrowIfAlError();
		}

		internal void Stop()
		{
			if(disposed)
				return;
			if(IsPlaying) {
				AL.SourceStop(handle);
				DDSoundContext.ThrowIfAlError();
			}
		}

		public int BuffersProcessed {
			get {
				int result;
				AL.GetSource(handle, ALGetSourcei.BuffersProcessed, out result);
				DDSoundContext.ThrowIfAlError();
				return result;
			}
		}

		public int BuffersQueued {
			get {
				int result;
				AL.GetSource(handle, ALGetSourcei.BuffersQueued, out result);
				DDSoundContext.ThrowIfAlError();
				return result;
			}
		}

		internal void QueueBuffer(DDSoundBuffer buffer)
		{
			if(disposed)
				return;
			AL.SourceQueueBuffer(handle, buffer.handle);
			DDSoundContext.ThrowIfAlError();
			// Starts playback when the source is idle, such as after the first queued buffer or
			// once the queue ran dry and the source stopped.
			if(!IsPlaying) {
				AL.SourcePlay(handle);
				DDSoundContext.ThrowIfAlError();
			}
		}

		internal int UnqueueBufferId() // bufferを返す
		{
			// Returns -1 instead of a buffer id once disposed.
			if(disposed)
				return -1;

			var result = AL.SourceUnqueueBuffer(handle);
			DDSoundContext.ThrowIfAlError();
			return result;
		}

		internal void Wait(TimeSpan delay)
		{
			if(disposed)
				return;

			GGDebug.Trace("BuffersProcessed:" + BuffersProcessed + ", BuffersQueued:" + BuffersQueued);

			var sw = new Stopwatch();
			sw.Start();

			// Polls without sleeping; with a 500 ms delay and the queue empty at 200 ms, it stops
			// the source and returns then, otherwise it returns at 500 ms still playing.
			while(sw.ElapsedMilliseconds < delay.TotalMilliseconds) {
				if(BuffersQueued == 0) {
					Stop();
					GGDebug.Trace("Stop() - BuffersQueued:" + BuffersQueued);
					break;
				}
			}
			sw.Stop();
		}
	}
}
