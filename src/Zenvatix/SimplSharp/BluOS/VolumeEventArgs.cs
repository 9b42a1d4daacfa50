/*
 * Event data carrying one ushort Volume, set by the constructor but still writable afterwards.
 */
using System;

namespace Zenvatix.SimplSharp.BluOS
{
    public class VolumeEventArgs : EventArgs
    {
        public ushort Volume;

        public VolumeEventArgs(ushort vol)
        {
            Volume = vol;
        }
    }
}
