using System;
using System.Collections.Generic;

using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronXmlLinq;

namespace solriRo
{
	/// <summary>
	/// Class which holds device state and provides accessors for the state.
	/// </summary>
	internal sealed partial class BluOsDeviceState
	{
		/// <summary>
		/// Address and port are used only to turn the relative artwork path from a status reply
		/// into a full URL.
		/// </summary>
		private IPAddress ipAddress_;
		private ushort port_;
		/// <summary>
		/// While true, every SetIfChanged call raises its change flag even when the value is
		/// unchanged, so the first status reply reports everything.
		/// </summary>
		private bool firstTimeGuard_ = true;
		
		/// <summary>
		/// Holds only the changes from the most recent ParseStatus or ParseVolumeStatus call,
		/// because both reset it to None before parsing.
		/// </summary>
		private ChangeFlags deviceBitState_;
		private PlayerState deviceState_;
		private ushort volume_;
		/// <summary>
		/// True when the last volume reading was negative, as on a fixed volume; the stored volume is
		/// then clamped to 0.
		/// </summary>
		private bool volumeFixed_;
		private int volumeDecibels_;
		private bool mute_;
		private RepeatMode repeat_;
		private bool shuffle_;
		private ushort timeSecsOffset_;
		private ushort timeSecsTotal_;
		private string title1_;
		private string title2_;
		private string title3_;
		private string artworkUrl_;
		private ActionFlags featureBitState_;
		private int playListId_;
		private int radioPresetId_;
		private int serviceId_;
		private string skipSongUrl_;
		private string backSongUrl_;
		private string loveSongUrl_;
		private string banSongUrl_;
		private ActionState conditionalActionState_;
		
		public BluOsDeviceState(IPAddress ipAddress, ushort port)
		{
			this.ipAddress_ = ipAddress;
			this.port_ = port;
			firstTimeGuard_ = true;
		}
		
		/// <summary>
		/// Gets the change flags.
		/// </summary>
		/// <returns>
		/// The change flags.
		/// </returns>
		public ChangeFlags GetChangeFlags()
		{
			return deviceBitState_;
		}
		
		/// <summary>
		/// Sets the change flags.
		/// </summary>
		/// <param name='arg'>
		/// The change flags.
		/// </param>
		public void SetChangeFlags(ChangeFlags arg)
		{
			deviceBitState_ = arg;
		}
		
		/// <summary>
		/// Gets the state of the player.
		/// </summary>
		/// <returns>
		/// The player state.
		/// </returns>
		public PlayerState GetPlayerState()
		{
			return deviceState_;
		}
		
		/// <summary>
		/// Sets the state of the player.
		/// </summary>
		/// <param name='arg'>
		/// The player state.
		/// </param>
		public void SetPlayerState(PlayerState arg)
		{
			deviceState_ = arg;
		}
		
		/// <summary>
		/// Gets the volume level.
		/// </summary>
		/// <returns>
		/// The volume level.
		/// </returns>
		public ushort GetVolume()
		{
			return volume_;
		}
		
		/// <summary>
		/// Sets the volume level.
		/// </summary>
		/// <param name='arg'>
		/// The volume level.
		/// </param>
		public void SetVolume(ushort arg)
		{
			volume_ = arg;
		}
		
		/// <summary>
		/// Gets whether the reported volume was negative.
		/// </summary>
		/// <returns>
		/// The fixed volume state.
		/// </returns>
		public bool IsVolumeFixed()
		{
			return volumeFixed_;
		}
		
		/// <summary>
		/// Sets the fixed volume state.
		/// </summary>
		/// <param name='arg'>
		/// The fixed volume state.
		/// </param>
		public void SetVolumeFixed(bool arg)
		{
			volumeFixed_ = arg;
		}
		
		/// <summary>
		/// Gets the volume decibels.
		/// </summary>
		/// <returns>
		/// The volume decibels.
		/// </returns>
		public int GetDbLevel()
		{
			return volumeDecibels_;
		}
		
		/// <summary>
		/// Sets the volume decibels.
		/// </summary>
		/// <param name='arg'>
		/// The volume decibels.
		/// </param>
		public void SetDbLevel(int arg)
		{
			volumeDecibels_ = arg;
		}
		
		/// <summary>
		/// Gets the mute state.
		/// </summary>
		/// <returns>
		/// The mute state.
		/// </returns>
		public bool IsMuted()
		{
			return mute_;
		}
		
		/// <summary>
		/// Sets the mute state.
		/// </summary>
		/// <param name='arg'>
		/// The mute state.
		/// </param>
		public void SetMuted(bool arg)
		{
			mute_ = arg;
		}
		
		/// <summary>
		/// Gets the repeat state.
		/// </summary>
		/// <returns>
		/// The repeat state.
		/// </returns>
		public RepeatMode GetRepeatMode()
		{
			return repeat_;
		}
		
		/// <summary>
		/// Sets the repeat state.
		/// </summary>
		/// <param name='arg'>
		/// The repeat state.
		/// </param>
		public void SetRepeatMode(RepeatMode arg)
		{
			repeat_ = arg;
		}
		
		/// <summary>
		/// Gets the shuffle state.
		/// </summary>
		/// <returns>
		/// The shuffle state.
		/// </returns>
		public bool IsShuffled()
		{
			return this.shuffle_;
		}
		
		/// <summary>
		/// Sets the shuffle state.
		/// </summary>
		/// <param name='arg'>
		/// The shuffle state.
		/// </param>
		public void SetShuffled(bool arg)
		{
			this.shuffle_ = arg;
		}
		
		/// <summary>
		/// Gets the time seconds offset.
		/// </summary>
		/// <returns>
		/// The time seconds offset.
		/// </returns>
		public ushort GetElapsedSeconds()
		{
			return this.timeSecsOffset_;
		}
		
		/// <summary>
		/// Sets the time seconds offset.
		/// </summary>
		/// <param name='arg'>
		/// The time seconds offset.
		/// </param>
		public void SetElapsedSeconds(ushort arg)
		{
			this.timeSecsOffset_ = arg;
		}
		
		/// <summary>
		/// Gets the time seconds total.
		/// </summary>
		/// <returns>
		/// The time seconds total.
		/// </returns>
		public ushort GetTotalSeconds()
		{
			return this.timeSecsTotal_;
		}
		
		/// <summary>
		/// Sets the time seconds total.
		/// </summary>
		/// <param name='arg'>
		/// The time seconds total.
		/// </param>
		public void SetTotalSeconds(ushort arg)
		{
			this.timeSecsTotal_ = arg;
		}
		
		/// <summary>
		/// Gets the title1.
		/// </summary>
		/// <returns>
		/// The title1.
		/// </returns>
		public string GetTitleLine1()
		{
			return this.title1_;
		}
		
		/// <summary>
		/// Sets the title1.
		/// </summary>
		/// <param name='arg'>
		/// The title1.
		/// </param>
		public void SetTitleLine1(string arg)
		{
			this.title1_ = arg;
		}
		
		/// <summary>
		/// Gets the title2.
		/// </summary>
		/// <returns>
		/// The title2.
		/// </returns>
		public string GetTitleLine2()
		{
			return this.title2_;
		}
		
		/// <summary>
		/// Sets the title2.
		/// </summary>
		/// <param name='arg'>
		/// The title2.
		/// </param>
		public void SetTitleLine2(string arg)
		{
			this.title2_ = arg;
		}
		
		/// <summary>
		/// Gets the title3.
		/// </summary>
		/// <returns>
		/// The title3.
		/// </returns>
		public string GetTitleLine3()
		{
			return this.title3_;
		}
		
		/// <summary>
		/// Sets the title3.
		/// </summary>
		/// <param name='arg'>
		/// The title3.
		/// </param>
		public void SetTitleLine3(string arg)
		{
			this.title3_ = arg;
		}
		
		/// <summary>
		/// Gets the artwork URL.
		/// </summary>
		/// <returns>
		/// The artwork URL.
		/// </returns>
		public string GetImageUrl()
		{
			return this.artworkUrl_;
		}
		
		/// <summary>
		/// Sets the artwork URL.
		/// </summary>
		/// <param name='arg'>
		/// The artwork URL.
		/// </param>
		public void SetImageUrl(string arg)
		{
			this.artworkUrl_ = arg;
		}
		
		/// <summary>
		/// Gets the action flags.
		/// </summary>
		/// <returns>
		/// The action flags.
		/// </returns>
		public ActionFlags GetActionFlags()
		{
			return featureBitState_;
		}
		
		/// <summary>
		/// Sets the action flags.
		/// </summary>
		/// <param name='arg'>
		/// The action flags.
		/// </param>
		public void SetActionFlags(ActionFlags arg)
		{
			featureBitState_ = arg;
		}
		
		/// <summary>
		/// Gets the play list id.
		/// </summary>
		/// <returns>
		/// The play list id.
		/// </returns>
		public int GetPlaybackId()
		{
			return playListId_;
		}
		
		/// <summary>
		/// Sets the play list id.
		/// </summary>
		/// <param name='arg'>
		/// The play list id.
		/// </param>
		public void SetPlaybackId(int arg)
		{
			playListId_ = arg;
		}
		
		/// <summary>
		/// Gets the radio preset id.
		/// </summary>
		/// <returns>
		/// The radio preset id.
		/// </returns>
		public int GetPresetId()
		{
			return radioPresetId_;
		}
		
		/// <summary>
		/// Sets the radio preset id.
		/// </summary>
		/// <param name='arg'>
		/// The radio preset id.
		/// </param>
		public void SetPresetId(int arg)
		{
			radioPresetId_ = arg;
		}
		
		/// <summary>
		/// Gets the service id.
		/// </summary>
		/// <returns>
		/// The service id.
		/// </returns>
		public int GetServiceId()
		{
			return serviceId_;
		}
		
		/// <summary>
		/// Sets the service id.
		/// </summary>
		/// <param name='arg'>
		/// The service id.
		/// </param>
		public void SetServiceId(int arg)
		{
			serviceId_ = arg;
		}
		
		/// <summary>
		/// Gets the skip song URL.
		/// </summary>
		/// <returns>
		/// The skip song URL.
		/// </returns>
		public string GetSkipUrl()
		{
			return skipSongUrl_;
		}
		
		/// <summary>
		/// Sets the skip song URL.
		/// </summary>
		/// <param name='arg'>
		/// The skip song URL
		/// </param>
		public void SetSkipUrl(string arg)
		{
			skipSongUrl_ = arg;
		}
		
		/// <summary>
		/// Gets the back song URL.
		/// </summary>
		/// <returns>
		/// The back song URL.
		/// </returns>
		public string GetBackUrl()
		{
			return backSongUrl_;
		}
		
		/// <summary>
		/// Sets the back song URL.
		/// </summary>
		/// <param name='arg'>
		/// The back song URL.
		/// </param>
		public void SetBackUrl(string arg)
		{
			backSongUrl_ = arg;
		}
		
		/// <summary>
		/// Gets the love song URL.
		/// </summary>
		/// <returns>
		/// The love song URL.
		/// </returns>
		public string GetLoveUrl()
		{
			return loveSongUrl_;
		}
		
		/// <summary>
		/// Sets the love song URL.
		/// </summary>
		/// <param name='arg'>
		/// The love song URL.
		/// </param>
		public void SetLoveUrl(string arg)
		{
			loveSongUrl_ = arg;
		}
		
		/// <summary>
		/// Gets the ban song URL.
		/// </summary>
		/// <returns>
		/// The ban song URL.
		/// </returns>
		public string GetBanUrl()
		{
			return banSongUrl_;
		}
		
		/// <summary>
		/// Sets the ban song URL.
		/// </summary>
		/// <param name='arg'>
		/// The ban song URL.
		/// </param>
		public void SetBanUrl(string arg)
		{
			banSongUrl_ = arg;
		}
		
		/// <summary>
		/// Gets the state of the conditional action.
		/// </summary>
		/// <returns>
		/// The conditional action state.
		/// </returns>
		public ActionState GetActionState()
		{
			return conditionalActionState_;
		}
		
		/// <summary>
		/// Sets the state of the conditional action.
		/// </summary>
		/// <param name='arg'>
		/// The conditional action state.
		/// </param>
		public void SetActionState(ActionState arg)
		{
			conditionalActionState_ = arg;
		}
		
		/// <summary>
		/// Forces every value to be flagged as changed on the next status message.
		/// </summary>
		public void ForceRefresh()
		{
			// The guard is cleared again only by a ParseStatus call that reaches the end of its
			// inner try block without an exception.
			firstTimeGuard_ = true;
		}
		
		/// <summary>
		/// Decode the status message.
		/// </summary>
		/// <param name='text'>
		/// The text to decode.
		/// </param>
		public void ParseStatus(string text)
		{
			// Clear out all the change flags.
			SetChangeFlags(ChangeFlags.None);
			
			// Stays null when the text is not valid XML or has no status root. The action and
			// stream checks below then see no elements.
			XElement xmlStatus = null;

			// Parse the XML.
			try {
				XDocument xDoc = XDocument.Parse(text);
				if (xDoc != null)
				{
					xmlStatus = xDoc.Element("status");
				}
			} 
			catch(Exception e) {
				ErrorLog.Error("BluOSDeviceState: Decoding Status XML failed: " + e.Message);
			}

			// Default the action flags so they are all off.
			ActionFlags featureState = ActionFlags.None;
			if (parseBoolElement(xmlStatus, "canSeek"))
			{
				featureState |= ActionFlags.CanSeek;
			}
			// The links are cleared on every reply, so an action missing from this reply leaves
			// its link empty rather than stale.
			SetBackUrl(string.Empty);
			SetSkipUrl(string.Empty);
			SetLoveUrl(string.Empty);
			SetBanUrl(string.Empty);
			XElement xmlActions = xmlStatus != null ? xmlStatus.Element("actions") : null;
			// Starts from the last stored state, so a reply without a love or ban state keeps the
			// previous value. When both carry a state, the later element wins.
			ActionState condState = conditionalActionState_;

			if(xmlActions!=null)
			{
				foreach (XElement xmlEntry in xmlActions.Elements("action"))
				{
					var xmlName = xmlEntry.Attribute("name");
					if (xmlName != null)
					{
						switch(xmlName.Value)
						{
							case "back":
								string backUrl = xmlEntry.Attribute("url") != null ? 
									xmlEntry.Attribute("url").Value : string.Empty;
								SetBackUrl(backUrl);
								// An action element with no url attribute, or an empty one, leaves
								// its feature flag off even though the action is listed.
								if (!string.IsNullOrEmpty(GetBackUrl()))
								{
									featureState |= ActionFlags.BackSong;
								}
							break;
							case "skip":
								string skipUrl =
									xmlEntry.Attribute("url") != null ? 
										xmlEntry.Attribute("url").Value : string.Empty;
								SetSkipUrl(skipUrl);
								if (!string.IsNullOrEmpty(GetSkipUrl()))
								{
									featureState |= ActionFlags.SkipSong;
								}
							break;
							case "love":
								string loveUrl = xmlEntry.Attribute("url") != null ? 
									xmlEntry.Attribute("url").Value : string.Empty;
								SetLoveUrl(loveUrl);
								if (!string.IsNullOrEmpty(GetLoveUrl()))
								{
									featureState |= ActionFlags.LoveSong;
								}
								string loveState = xmlEntry.Attribute("state") != null ? 
									xmlEntry.Attribute("state").Value : string.Empty;
								try
								{
									if (!string.IsNullOrEmpty(loveState))
									{
										// The number is cast straight to ActionState with no range
										// check.
										condState = (ActionState)int.Parse(loveState);
									}
								}
								catch(FormatException)
								{
									// Only a non-numeric state falls back to Hidden. An empty or
									// missing state keeps the previous value.
									condState = ActionState.Hidden;
								}
							break;
							case "ban":
								string banUrl =
									xmlEntry.Attribute("url") != null ? 
										xmlEntry.Attribute("url").Value : string.Empty;
								SetBanUrl(banUrl);
								if (!string.IsNullOrEmpty(GetBanUrl()))
								{
									featureState |= ActionFlags.BanSong;
								}
								string banState = xmlEntry.Attribute("state") != null ? 
									xmlEntry.Attribute("state").Value : string.Empty;
								try
								{
									if (!string.IsNullOrEmpty(banState))
									{
										condState = (ActionState)int.Parse(banState);
									}
								}
								catch(FormatException)
								{
									condState = ActionState.Hidden;
								}
							break;
						}
					}
				}
			}

			// When no stream URL is reported, the extra playback features are flagged as available.
			string streamUrl = parseElementWithBlankDefault(xmlStatus, "streamUrl");
			// This also holds when the XML failed to parse. A bad reply therefore reports back,
			// skip, repeat and shuffle as available.
			if (string.IsNullOrEmpty(streamUrl)) {
				featureState |= ActionFlags.BackSong |
				ActionFlags.SkipSong |
				ActionFlags.CanRepeat |
				ActionFlags.CanShuffle;
			}

			// Send the feature state back to the inputs.
			SetActionFlags((ActionFlags)SetIfChanged(ChangeFlags.Actions, 
				(int)GetActionFlags(), (int)featureState, false));

			// Send back the conditional action state.
			SetActionState((ActionState)SetIfChanged(ChangeFlags.Rating, 
				(int)GetActionState(), (int)condState, false));
			
			// Fields are updated one by one in this order. If one throws, for example on an
			// unknown state or repeat value, the fields already set keep their new values and the
			// rest keep their old ones.
			try {
				PlayerState deviceState =
					GetDeviceStateFromText(XmlHelper.ReadStringElement(text, "status/state"));
				SetPlayerState(
					(PlayerState)SetIfChanged(ChangeFlags.State, 
						(int)GetPlayerState(), (int)deviceState, false));
				
				ushort volume = GetVolumePercent(XmlHelper.ReadIntElement(text, "status/volume"));
				SetVolume(
					(ushort)SetIfChanged(ChangeFlags.Volume, 
						GetVolume(), volume, false));
				
				// The cast truncates toward zero, e.g. -12.7 dB is stored as -12. This field
				// raises no change flag.
				SetDbLevel((int)XmlHelper.ReadDoubleElement(text, "status/db"));
				
				bool mute = XmlHelper.ReadIntElement(text, "status/mute") > 0;
				SetMuted(
					SetIfChanged(ChangeFlags.Mute, 
						IsMuted(), mute, false));
				
				RepeatMode repeat =
					GetRepeatTypes(XmlHelper.ReadIntElement(text, "status/repeat"));
				SetRepeatMode(
					(RepeatMode)SetIfChanged(ChangeFlags.Repeat, 
						(int)GetRepeatMode(), (int)repeat, false));
				
				bool shuffle = XmlHelper.ReadIntElement(text, "status/shuffle") > 0;
				SetShuffled(SetIfChanged(ChangeFlags.Shuffle, IsShuffled(), shuffle, false));
				
				// The cast drops fractions, e.g. 93.8 seconds becomes 93.
				ushort timeSecs = (ushort)XmlHelper.ReadDoubleElement(text, "status/secs");
				SetElapsedSeconds((ushort)SetIfChanged(ChangeFlags.Position,
					GetElapsedSeconds(), timeSecs, false));
				
				timeSecs = (ushort)XmlHelper.ReadDoubleElement(text, "status/totlen");
				SetTotalSeconds((ushort)SetIfChanged(ChangeFlags.Length,
					GetTotalSeconds(), timeSecs, false));
				
				string title1 = XmlHelper.ReadStringElement(text, "status/title1");
				string title2 = XmlHelper.ReadStringElement(text, "status/title2");
				string title3 = XmlHelper.ReadStringElement(text, "status/title3");
				string twoline_title1 = XmlHelper.ReadStringElement(text, "status/twoline_title1");
				string twoline_title2 = XmlHelper.ReadStringElement(text, "status/twoline_title2");
				
				// Prefer the two-line titles and fall back to the standard titles when they are empty.
				title1 = string.IsNullOrEmpty(twoline_title1) ? title1 : twoline_title1;
				title2 = string.IsNullOrEmpty(twoline_title2) ? title2 : twoline_title2;

				// The three titles are packed with empty ones skipped, so no blank line is left
				// between them. For example, title1 "", title2 "A" and title3 "B" give lines "A",
				// "B", "".
				List<string> titles = new List<string>();

				if (!string.IsNullOrEmpty(title1))
				{
					titles.Add(title1);
				}
				if (!string.IsNullOrEmpty(title2))
				{
					titles.Add(title2);
				}
				if (!string.IsNullOrEmpty(title3))
				{
					titles.Add(title3);
				}

				SetTitleLine1(SetIfChanged(ChangeFlags.Line1, GetTitleLine1(), 
					titles.Count > 0 ? titles[0] : string.Empty, false));
				SetTitleLine2(SetIfChanged(ChangeFlags.Line2, GetTitleLine2(), 
					titles.Count > 1 ? titles[1] : string.Empty, false));
				SetTitleLine3(SetIfChanged(ChangeFlags.Line3, GetTitleLine3(), 
					titles.Count > 2 ? titles[2] : string.Empty, false));

				// The device reports the artwork as a path, which is combined with this player's
				// address and port.
				string image = BluOsPlayer.BuildUrl(ipAddress_.ToString(), 
					port_, XmlHelper.ReadStringElement(text, "status/image"));
				SetImageUrl(
					SetIfChanged(ChangeFlags.ImageUrl, 
						GetImageUrl(), image, false));
				
				int playListId = XmlHelper.ReadIntElement(text, "status/pid");
				SetPlaybackId(
					SetIfChanged(ChangeFlags.PlayQueue, 
						GetPlaybackId(), playListId, false));
				int radioPresetId = XmlHelper.ReadIntElement(text, "status/prid");
				SetPresetId(
					SetIfChanged(ChangeFlags.Presets, 
						GetPresetId(), radioPresetId, false));
				int serviceId = XmlHelper.ReadIntElement(text, "status/sid");
				SetServiceId(
					SetIfChanged(ChangeFlags.Services, 
						GetServiceId(), serviceId, false));
				
				// Flag first time as false.
				firstTimeGuard_ = false;
			} 
			catch(Exception e) {
				ErrorLog.Error("BluOSDeviceState: Decoding Status message failed: " + e.Message);
			}
		}

		/// <summary>
		/// Reads a child element. A value of "1", or any value starting with "t" or "T" such as "true",
		/// counts as true. Anything else, or a missing element, is false.
		/// </summary>
		private bool parseBoolElement(XElement xmlContainer, string elementName)
		{
			if (xmlContainer != null)
			{
				XElement xmlElement = xmlContainer.Element(elementName);
				if (xmlElement != null)
				{
					string elementValue = xmlElement.Value;
					if (!string.IsNullOrEmpty(elementValue))
					{
						if (elementValue == "1" ||
							elementValue.ToLower().StartsWith("t"))
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the child element's text, or an empty string when the container or the element
		/// is missing.
		/// </summary>
		private string parseElementWithBlankDefault(XElement xmlContainer, string elementName)
		{
			if (xmlContainer != null)
			{
				XElement xmlElement = xmlContainer.Element(elementName);
				if (xmlElement != null)
				{
					return xmlElement.Value;
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Decodes the volume control message.
		/// </summary>
		/// <param name='text'>
		/// The text to decode.
		/// </param>
		public void ParseVolumeStatus(string text)
		{
			// Clear out all the change flags.
			SetChangeFlags(ChangeFlags.None);
			
			ushort volume = GetVolumePercent(XmlHelper.ReadIntElement(text, "volume"));
			SetVolume(
				(ushort)SetIfChanged(ChangeFlags.Volume, 
					GetVolume(), volume, false));
			
			// In this reply dB and mute are attributes of the volume element, while in the status
			// reply they are separate elements.
			SetDbLevel((int)XmlHelper.ReadDoubleAttribute(text, "volume", "db"));
			
			bool mute = XmlHelper.ReadIntAttribute(text, "volume", "mute") > 0;
			SetMuted(
				SetIfChanged(ChangeFlags.Mute, 
					IsMuted(), mute, false));
		}
		
		/// <summary>
		/// Sets if changed on a string variable.
		/// </summary>
		/// <returns>
		/// The arg if it differs from the compare value, the compare value otherwise.
		/// </returns>
		/// <param name='changeBit'>
		/// The change flag to raise.
		/// </param>
		/// <param name='compareValue'>
		/// The value for comparison to the arg.
		/// </param>
		/// <param name='arg'>
		/// The argument to compare.
		/// </param>
		/// <param name='sendEvenWhenFirstTimeGuardIsOn'>
		/// Whether to always raise the change flag.
		/// </param>
		private string SetIfChanged(ChangeFlags changeBit, string compareValue, string arg, 
			bool sendEvenWhenFirstTimeGuardIsOn)
		{
			// When true, the flag is raised even when the value is unchanged. Every caller in this
			// class passes false.
			if (sendEvenWhenFirstTimeGuardIsOn)
			{
				SetChangeFlags(GetChangeFlags() | changeBit);
			}

			// Null and empty are treated as the same value, so a field that turns from null to
			// empty does not count as a change, apart from the null comparison below.
			if (string.IsNullOrEmpty(arg))
			{
				arg = string.Empty;
			}
			
			// A null stored value always counts as a change. This covers the first assignment of
			// every string field.
			if ((compareValue == null) || (!compareValue.Equals(arg)) || (firstTimeGuard_))
			{
				// Returned arg
				SetChangeFlags(GetChangeFlags() | changeBit);
				return arg;
			}
			return compareValue;
		}
		
		private int SetIfChanged(ChangeFlags changeBit, int compareValue, int arg, 
			bool sendEvenWhenFirstTimeGuardIsOn)
		{
			if (sendEvenWhenFirstTimeGuardIsOn)
			{
				SetChangeFlags(GetChangeFlags() | changeBit);
			}
			
			// Returns the new value when it differs, so the caller can store the result directly
			// while the flag is raised as a side effect.
			if ((compareValue != arg) || (firstTimeGuard_))
			{
				// Returned argument.
				SetChangeFlags(GetChangeFlags() | changeBit);
				return arg;
			}
			return compareValue;
		}
		
		private bool SetIfChanged(ChangeFlags changeBit, bool compareValue, bool arg, 
			bool sendEvenWhenFirstTimeGuardIsOn)
		{
			if (sendEvenWhenFirstTimeGuardIsOn)
			{
				SetChangeFlags(GetChangeFlags() | changeBit);
			}
			
			if (compareValue != arg || firstTimeGuard_)
			{
				// Returned argument.
				SetChangeFlags(GetChangeFlags() | changeBit);
				return arg;
			}
			return compareValue;
		}
		
		/// <summary>
		/// Any text not listed, including a missing state element, throws. ParseStatus catches it
		/// and skips every field after the state.
		/// </summary>
		private PlayerState GetDeviceStateFromText(string text)
		{
			switch(text)
			{
				case "play":
					return PlayerState.Play;
				case "pause":
					return PlayerState.Pause;
				case "stop":
					return PlayerState.Stop;
				case "stream":
					return PlayerState.Stream;
				case "connecting":
					return PlayerState.Connect;
				default:
					throw new Exception("Unknown BluOS device state: " + text);
			}
		}
		
		/// <summary>
		/// The device numbers repeat modes as 0 for track, 1 for playlist and 2 for off.
		/// </summary>
		private RepeatMode GetRepeatTypes(int repeatValue)
		{
			switch(repeatValue)
			{
				case 0:
					return RepeatMode.RepeatTrack;
				case 1:
					return RepeatMode.RepeatPlayList;
				case 2:
					return RepeatMode.RepeatOff;
				default:
					throw new Exception("Unknown BluOS repeat state: " + repeatValue);
			}
		}

		/// <summary>
		/// Scales a 0-100 percent to the full ushort range, e.g. 50 gives 50*65535/100 = 32767 and
		/// 100 gives 65535. Negative input, a fixed volume, gives 0 and sets the fixed flag.
		/// </summary>
		private ushort GetVolumePercent(int volumePercent)
		{
			SetVolumeFixed(volumePercent < 0);
			return (ushort)Math.Max(0, volumePercent * ushort.MaxValue / 100);
		}
	}
}
