// Stand-in for Managed DirectX 9's DirectInput keyboard (Microsoft.DirectX.DirectInput): the
// keys held down are taken from the KeyDown and KeyUp events of the window given to
// SetCooperativeLevel.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Microsoft.DirectX.DirectInput
{
	[Flags] public enum CooperativeLevelFlags { NonExclusive = 2, Background = 8 }

	public enum Key
	{
		Escape = Keys.Escape,
		LeftArrow = Keys.Left,
		UpArrow = Keys.Up,
		RightArrow = Keys.Right,
		DownArrow = Keys.Down
	}

	public class SystemGuid
	{
		public static readonly Guid Keyboard = Guid.NewGuid();
	}

	public class KeyboardState
	{
		readonly HashSet<Key> held;

		internal KeyboardState(HashSet<Key> held)
		{
			this.held = held;
		}

		public bool this[Key key]
		{
			get { return held.Contains(key); }
		}
	}

	public class Device : IDisposable
	{
		readonly HashSet<Key> held = new HashSet<Key>();

		public Device(Guid deviceGuid)
		{
		}

		public void SetCooperativeLevel(Control control, CooperativeLevelFlags flags)
		{
			control.KeyDown += (sender, e) => held.Add((Key) e.KeyCode);
			control.KeyUp += (sender, e) => held.Remove((Key) e.KeyCode);
		}

		public void Acquire()
		{
		}

		public KeyboardState GetCurrentKeyboardState()
		{
			return new KeyboardState(new HashSet<Key>(held));
		}

		public void Dispose()
		{
		}
	}
}
