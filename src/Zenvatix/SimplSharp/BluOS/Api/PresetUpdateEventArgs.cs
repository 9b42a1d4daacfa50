/*
 * Event data holding one integer, NewCount, which senders assign directly since no constructor
 * sets it.
 */
using System;

namespace Zenvatix.SimplSharp.BluOS.Api
{
    public class PresetUpdateEventArgs : EventArgs
    {
        public int NewCount;
    }
}
