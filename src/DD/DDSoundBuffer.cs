/*
 * Uploads PCM bytes into an OpenAL buffer and computes their playing time; LoadFromResource walks
 * a WAV file's chunks for the format and the samples.
 */
using System;
using System.IO;

using OpenTK.Audio.OpenAL;

namespace DD
{
	internal class DDSoundBuffer : IDisposable
	{
		public int handle { get; private set; }

		/// <summary>
		/// Seconds
		/// </summary>
		public float Duration { get; private set; }

		internal DDSoundBuffer(byte[] data, int sampleRate, ALFormat format)
		{
			DDSoundContext.ThrowIfEmpty();
			handle = AL.GenBuffer();
			DDSoundContext.ThrowIfAlError();
			AL.BufferData(handle, format, data, data.Length, sampleRate);
			DDSoundContext.ThrowIfAlError();
			// Bytes per frame: Mono8 1, Stereo16 4, the others 2; 176400 Stereo16 bytes at 44100
			// Hz give 1 second.
			int bytesPerFrame = format == ALFormat.Mono8 ? 1 : format == ALFormat.Stereo16 ? 4 : 2;
			Duration = (float)data.Length / bytesPerFrame / sampleRate;
		}

		/// <summary>
		/// A PCM WAV file embedded in the assembly under this name.
		/// </summary>
		internal static DDSoundBuffer LoadFromResource(string name)
		{
			using (var reader = new BinaryReader(typeof(DDSoundBuffer).Assembly.GetManifestResourceStream(name)))
			{
				reader.ReadBytes(12); // "RIFF", size, "WAVE"
				int channels = 0, sampleRate = 0, bits = 0;
				while (true)
				{
					var id = new string(reader.ReadChars(4));
					var size = reader.ReadInt32();
					if (id == "data")
					{
						// Channels other than 1 mean stereo; bits other than 8 mean 16-bit.
						var format = channels == 1 ? (bits == 8 ? ALFormat.Mono8 : ALFormat.Mono16) : (bits == 8 ? ALFormat.Stereo8 : ALFormat.Stereo16);
						return new DDSoundBuffer(reader.ReadBytes(size), sampleRate, format);
					}
					if (id == "fmt ")
					{
						reader.ReadInt16(); // PCM
						channels = reader.ReadInt16();
						sampleRate = reader.ReadInt32();
						reader.ReadBytes(6); // byte rate, block align
						bits = reader.ReadInt16();
						// Taking off the 16 bytes just read leaves only the extra format bytes for
						// the skip below.
						size -= 16;
					}
					// Chunks are padded to an even length, so an odd size skips one byte more.
					reader.ReadBytes(size + size % 2);
				}
			}
		}

		public void Dispose()
		{
			if (handle != 0)
				AL.DeleteBuffer(handle);
			handle = 0;
		}
	}
}
