/*
 * Manages one group of networked players, led by a master found by name or IP address and port,
 * and controls it through URL calls on that master. The constructor subscribes to registry events:
 * a players-changed event looks up the master, and a group-changed event from that master copies
 * its group name, members and member indexes into fields and fires the S+ callback. Callers build
 * a wanted slave list with AddPlayer and RemovePlayer, and ConfigureGroup compares it with the
 * current members and sends remove requests, then add requests. One critical section guards the
 * shared group state.
 */
using Crestron.SimplSharp;
using solriRo;
using System;
using System.Collections.Generic;
using System.Text;

namespace Zenvatix.SimplSharp.BluOS
{
    public class BluOSGroup
    {
        /// <summary>
        /// Callback with no arguments, raised after the master or the group details change so the
        /// S+ side can read the properties again.
        /// </summary>
        public delegate void SPlusDelegate();
        SPlusDelegate updateGroupInformation;
        /// <summary>
        /// Guards the group fields written in OnGroupChanged and the pending slave list edited by
        /// AddPlayer, RemovePlayer and ConfigureGroup.
        /// </summary>
        CCriticalSection csect = new CCriticalSection();
        private string grpNameOrIp;
        private ushort grpPort;
        private bool findByAddress;
        private string _groupName;
        private bool _grpActive;
        private int _grpSize;
        private List<int> _memberIndexes;
        private BluOSClient Master;
        private List<BluOSClient> currentSlaves;
        /// <summary>
        /// Wanted slave set; it starts empty and is not filled from currentSlaves, so
        /// ConfigureGroup removes any current member not added here.
        /// </summary>
        private List<BluOSClient> pendingSlaves;

        // Constructor
        public BluOSGroup()
        {
            PlayerRegistry.AddGroupChanged(new EventHandler<PlayerRegistry.GroupChangedArgs>(OnGroupChanged));
            PlayerRegistry.AddPlayersChanged(new EventHandler(OnGroupRefresh));
            pendingSlaves = new List<BluOSClient>();
        }

        public SPlusDelegate UpdateGroupInformation
        {
            get
            {
                return updateGroupInformation;
            }
            set
            {
                updateGroupInformation = value;
            }
        }

        public SimplSharpString GroupMaster
        {
            get
            {
                // Gives "Unknown" until the master is found, and "Waiting..." while the master is
                // known but has no name yet.
                return new SimplSharpString(Master != null ? Master.PlayerName != null ? Master.PlayerName : "Waiting..." : "Unknown");
            }
        }

        public SimplSharpString GroupName
        {
            get
            {
                return new SimplSharpString(_groupName != null ? _groupName : string.Empty);
            }
            
        }

        public ushort GroupIsActive
        {
            get
            {
                // S+ has no boolean type, so the flag is returned as 1 or 0.
                return (ushort)(_grpActive ? 1 : 0);
            }
            
        }

        public ushort GroupSize
        {
            get
            {
                return (ushort)_grpSize;
            }
            
        }

        public ushort IsPlayerInGroup(ushort i)
        {
            // Stays null until the master sends its first group-changed event, so every index
            // reports 0 until then.
            if (_memberIndexes == null) { return 0; }
            return (ushort)(_memberIndexes.Contains(i) ? 1 : 0);
        }

        public void Initialise(SimplSharpString nameOrIp, ushort portOffset)
        {
            grpNameOrIp = nameOrIp.ToString();
            // The port is the default plus the offset, cast to ushort; an offset of 1 selects the
            // port one above the default.
            grpPort = (ushort)(BluOsPlayer.DefaultPort + portOffset);
            try
            {
                // Parse throws on text that is not an IP address, so a host name reaches the catch
                // and the lookup goes by name.
                IPAddress.Parse(grpNameOrIp);
                findByAddress = true;
            }
            catch
            {
                findByAddress = false;
            }
        }

        void OnGroupChanged(object sender, PlayerRegistry.GroupChangedArgs e)
        {
            BluOSClient c = sender as BluOSClient;
            if (c != null)
            {
                // Events from other players are ignored; only the resolved Master instance updates
                // this group.
                if (Master == c)
                {
                    try
                    {
                        csect.Enter();
                        _groupName = e.GetGroupName();
                        // A null member list means no group. Size counts the master plus its
                        // slaves, so three members give a size of 4.
                        _grpActive = e.GetMembers() != null;
                        _grpSize = e.GetMembers() != null ? e.GetMembers().Count + 1 : 0;
                        _memberIndexes = e.GetMemberIndexes();
                        currentSlaves = e.GetMembers();
                    }
                    finally
                    {
                        csect.Leave();
                    }

                    // The delegate is copied so a concurrent reset cannot null it between the
                    // check and the call, and it runs after the lock is released.
                    SPlusDelegate d = UpdateGroupInformation;
                    if (d != null)
                    {
                        d();
                    }
                }
            }
        }

        void OnGroupRefresh(object sender, EventArgs e)
        {
            // The master is looked up only while unresolved; if FindPlayer returns null, the next
            // players-changed event tries again, and once it is found later changes do not replace
            // it.
            if (Master == null)
            {
                Master = PlayerRegistry.FindPlayer(findByAddress, grpNameOrIp, this.grpPort);
                SPlusDelegate d = UpdateGroupInformation;
                if (d != null)
                {
                    d();
                }
            }
        }

        public void DissolveGroup()
        {
            string ipfrag, portfrag;
            // Needs an active group with known slaves; outputURLfragments returns false for an
            // empty list, so no request is sent then.
            if (_grpActive && Master != null && currentSlaves != null && outputURLfragments(currentSlaves, out ipfrag, out portfrag))
            {
                // A single slave uses the slave and port parameters, and several use slaves and
                // ports with comma-separated lists.
                if (currentSlaves.Count == 1)
                {
                    Master.CallUrl("/RemoveSlave?slave=" + ipfrag + "&port=" + portfrag);
                }
                else
                {
                    Master.CallUrl("/RemoveSlave?slaves=" + ipfrag + "&ports=" + portfrag);
                }
            }
        }
        
        public void AddPlayer(ushort playerIdx)
        {
            BluOSClient p = PlayerRegistry.GetPlayer(playerIdx);
            // Unknown indexes, the master itself, and calls made before the master is found are
            // ignored.
            if (p != null && Master != null && p != Master)
            {
                try
                {
                    csect.Enter();

                    // Prevents duplicates, so adding the same player twice leaves one entry.
                    if (!pendingSlaves.Contains(p))
                    {
                        pendingSlaves.Add(p);
                    }

                }
                finally
                {
                    csect.Leave();                    
                }
            }
        }

        public void RemovePlayer(ushort playerIdx)
        {
            BluOSClient p = PlayerRegistry.GetPlayer(playerIdx);
            if (p != null && Master != null && p != Master)
            {
                try
                {
                    csect.Enter();

                    if (pendingSlaves.Contains(p))
                    {
                        pendingSlaves.Remove(p);
                    }

                }
                finally
                {
                    csect.Leave();
                }
            }
        }

        /// <summary>
        /// Works out removals and additions from currentSlaves and pendingSlaves, then sends them;
        /// the lock is held during the URL calls.
        /// </summary>
        public void ConfigureGroup()
        {
            if (Master != null)
            {
                try
                {
                    csect.Enter();

                    // For example, current {A, B} and pending {B, C} give removeSlaves {A} and
                    // addSlaves {C}.
                    List<BluOSClient> removeSlaves = new List<BluOSClient>();

                    if (currentSlaves != null)
                    {
                        foreach (BluOSClient bc in currentSlaves)
	                    {
                            if (!pendingSlaves.Contains(bc))
                            {
                                removeSlaves.Add(bc);
                            }
	                    }
                    }

                    List<BluOSClient> addSlaves = new List<BluOSClient>();

                    foreach (BluOSClient bc in pendingSlaves)
                    {
                        // With no current member list, every pending player is added.
                        if (currentSlaves == null || !currentSlaves.Contains(bc))
                        {
                            addSlaves.Add(bc);
                        }
                    }

                    // Action pending slaves.
                    string ipfrag, portfrag;

                    // Removals are sent before additions.
                    if (outputURLfragments(removeSlaves, out ipfrag, out portfrag))
                    {
                        if (removeSlaves.Count == 1)
                        {
                            Master.CallUrl("/RemoveSlave?slave=" + ipfrag + "&port=" + portfrag);
                        }
                        else
                        {
                            Master.CallUrl("/RemoveSlave?slaves=" + ipfrag + "&ports=" + portfrag);
                        }
                    }

                    if (outputURLfragments(addSlaves, out ipfrag, out portfrag))
                    {
                        if (addSlaves.Count == 1)
                        {
                            Master.CallUrl("/AddSlave?slave=" + ipfrag + "&port=" + portfrag);
                        }
                        else
                        {
                            Master.CallUrl("/AddSlave?slaves=" + ipfrag + "&ports=" + portfrag);
                        }
                    }


                }
                finally
                {
                    csect.Leave();
                }
            }
        }

        /// <summary>
        /// Builds two comma-separated lists in the same order, such as "ip1,ip2" and "port1,port2".
        /// It returns false when no IP text was written, which is the case for an empty list. The
        /// list must not be null.
        /// </summary>
        private bool outputURLfragments(List<BluOSClient> clients, out string ip, out string port)
        {
            StringBuilder sbIp = new StringBuilder();
            StringBuilder sbPort = new StringBuilder();
            bool first = true;

            const String comma = ",";

            foreach (var v in clients)
            {
                if (first)
                {
                    sbIp.Append(v.HostIpAddress.ToString());
                    sbPort.Append(v.HostPort);
                    first = false;
                }
                else
                {
                    sbIp.Append(comma + v.HostIpAddress.ToString());
                    sbPort.Append(comma + v.HostPort);
                }
            }

            ip = sbIp.ToString();
            port = sbPort.ToString();

            return !string.IsNullOrEmpty(ip);
        }

        /// <summary>
        /// Transport commands go only to the master and do nothing until the master is found.
        /// </summary>
        public void Play()
        {
            if (Master != null)
            {
                Master.DirectPlay();
            }
        }

        public void Pause()
        {
            if (Master != null)
            {
                Master.DirectPause();
            }
        }

        public void SkipFwd()
        {
            if (Master != null)
            {
                Master.DirectSkipFwd();
            }
        }

        public void SkipBack()
        {
            if (Master != null)
            {
                Master.DirectSkipBack();
            }
        }

        public void VolUp()
        {
            if (Master != null)
            {
                // Asks the master for a +2 dB step with tell_slaves=1; VolDown sends -2.
                Master.CallUrl("/Volume?tell_slaves=1&db=2");
            }
        }

        public void VolDown()
        {
            if (Master != null)
            {
                Master.CallUrl("/Volume?tell_slaves=1&db=-2");
            }
        }

        public void Mute(ushort on)
        {
            if (Master != null)
            {
                // The ushort is appended as decimal text, so 1 gives mute=1 and 0 gives mute=0.
                Master.CallUrl("/Volume?tell_slaves=1&mute=" + on);
            }
        }
    }
}
