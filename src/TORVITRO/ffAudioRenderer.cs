/*
 * Plays 16-bit mono audio through one OpenAL source made with the DD wrappers. UnqueueProcessed
 * frees the buffers the source has finished, CanQueue tells whether fewer than QUEUE_LENGTH are
 * still held, and Queue adds one frame. The dictionary maps each OpenAL handle back to its buffer,
 * so an unqueued id can be disposed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DD;
using OpenTK.Audio.OpenAL;

namespace TORVITRO
{
    /// <summary>
    /// Plays the decoded mono samples through one OpenAL source, a few frames ahead.
    /// </summary>
    public class ffAudioRenderer : IDisposable
    {
        const int QUEUE_LENGTH = 4;

        readonly int frequency;
        readonly DDSoundSource source;
        readonly Dictionary<int, DDSoundBuffer> buffers = new Dictionary<int, DDSoundBuffer>();

        public ffAudioRenderer(int frequency)
        {
            this.frequency = frequency;
            DDSoundContext.MakeCurrent();
            source = new DDSoundSource();
        }

        /// <summary>
        /// This counts buffers not yet unqueued, so it stays false after four Queue calls until
        /// UnqueueProcessed runs; Queue itself does not check it.
        /// </summary>
        public bool CanQueue { get { return buffers.Count < QUEUE_LENGTH; } }

        public void UnqueueProcessed()
        {
            for (int i = source.BuffersProcessed; i > 0; i--)
            {
                var handle = source.UnqueueBufferId();
                buffers[handle].Dispose();
                buffers.Remove(handle);
            }
        }

        public void Queue(IntPtr bytes, int length, ffFrame.Types type)
        {
            if (type != ffFrame.Types.AudioSigned16) throw new NotSupportedException("Not supported audio type: " + type);
            var data = new byte[length];
            // Marshal.Copy copies the native samples into a managed array before the buffer is
            // built.
            Marshal.Copy(bytes, data, 0, length);
            // Mono16 uses two bytes per sample, so at 44100 Hz, 4410 bytes hold 2205 samples, or
            // 50 ms.
            var buffer = new DDSoundBuffer(data, frequency, ALFormat.Mono16);
            buffers.Add(buffer.handle, buffer);
            source.QueueBuffer(buffer);
        }

        /// <summary>
        /// The source lets its queue go before the buffers are deleted.
        /// </summary>
        public void Dispose()
        {
            source.Dispose();
            foreach (var buffer in buffers.Values) buffer.Dispose();
            buffers.Clear();
        }
    }
}
