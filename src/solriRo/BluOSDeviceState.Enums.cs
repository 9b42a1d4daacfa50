using System;

namespace solriRo
{
	internal sealed partial class BluOsDeviceState
	{
		/// <summary>
		/// One bit per value that a status or volume reply can change.
		/// </summary>
		[Flags]
		public enum ChangeFlags
		{
			None = 0,
			State = 1 << 0,
			Volume = 1 << 1,
			Mute = 1 << 2,
			Repeat = 1 << 3,
			Shuffle = 1 << 4,
			Position = 1 << 5,
			Length = 1 << 6,
			Line1 = 1 << 7,
			Line2 = 1 << 8,
			Line3 = 1 << 9,
			ImageUrl = 1 << 10,
			Actions = 1 << 11,
			Rating = 1 << 12,
			PlayQueue = 1 << 13,
			Presets = 1 << 14,
			Services = 1 << 15
		}

		/// <summary>
		/// Track actions the player offers.
		/// </summary>
		[Flags]
		public enum ActionFlags
		{
			None = 0,
			CanSeek = 1 << 0,
			BackSong = 1 << 1,
			SkipSong = 1 << 2,
			LoveSong = 1 << 3,
			BanSong = 1 << 4,
			CanRepeat = 1 << 5,
			CanShuffle = 1 << 6
		}

		/// <summary>
		/// Numbered as the device numbers its repeat modes.
		/// </summary>
		public enum RepeatMode
		{
			RepeatTrack = 0,
			RepeatPlayList = 1,
			RepeatOff = 2
		}

		public enum PlayerState
		{
			Play,
			Pause,
			Stop,
			Stream,
			Connect
		}

		/// <summary>
		/// State of the love or ban action; other values are the device's own numbers.
		/// </summary>
		public enum ActionState
		{
			Hidden = 0
		}
	}
}
