// Stand-in for Managed DirectX 9's DirectSound (Microsoft.DirectX.DirectSound). There is no sound
// device here: a Buffer reads its WAV file's format and keeps its volume, frequency and whether it
// is playing, but nothing is heard.
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Microsoft.DirectX.DirectSound
{
	public enum CooperativeLevel { Priority = 2 }
	[Flags] public enum BufferPlayFlags { Looping = 1 }

	public struct WaveFormat
	{
		public int SamplesPerSecond;
	}

	public struct BufferStatus
	{
		public bool Playing, Looping;
	}

	public class Device
	{
		public void SetCooperativeLevel(Control owner, CooperativeLevel level)
		{
		}
	}

	public class Buffer
	{
		public readonly WaveFormat Format;
		public BufferStatus Status;
		public int Volume;
		int frequency;

		// Software buffers play at 100 to 200000 Hz; DirectSound refuses any other rate.
		public int Frequency
		{
			get { return frequency; }
			set
			{
				if (value < 100 || value > 200000)
					throw new ArgumentException("Frequency is out of range");
				frequency = value;
			}
		}

		public Buffer(string fileName, Device parent)
		{
			Format = DirectXException.Load(fileName, path => ReadFormat(File.ReadAllBytes(path)));
			Frequency = Format.SamplesPerSecond;
		}

		// Walks the RIFF chunks of a WAVE file to its "fmt " chunk.
		static WaveFormat ReadFormat(byte[] wav)
		{
			if (Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
				throw new InvalidDataException("not a WAVE file");
			int at = 12;
			while (Encoding.ASCII.GetString(wav, at, 4) != "fmt ")
				at += 8 + BitConverter.ToInt32(wav, at + 4);
			return new WaveFormat { SamplesPerSecond = BitConverter.ToInt32(wav, at + 12) };
		}

		public void Play(int priority, BufferPlayFlags flags)
		{
			Status = new BufferStatus { Playing = true, Looping = (flags & BufferPlayFlags.Looping) != 0 };
		}
	}
}
