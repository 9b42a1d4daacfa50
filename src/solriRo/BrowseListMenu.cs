/*
 * Shows one level of a browse tree as a menu page, backed by a BrowseSession that receives
 * OnLoaded and OnBusy as callbacks. The constructor shows a translated loading subtitle and starts
 * the session. OnBusy raises the panel's busy indicator. OnLoaded rebuilds the specials and find
 * settings from what the session reports, copies them and the item count to the shared menu,
 * clears busy, and shows any session error. Invoking or holding a row either pushes another
 * BrowseListMenu for a deeper key, plays a URL or runs an action, so one page type covers the
 * whole tree.
 */
namespace solriRo
{
    using System.Collections.Generic;

    using Zenvatix.SimplSharp.BluOS;
    using Zenvatix.SimplSharp.BluOS.MediaPlayer;

    internal class BrowseListMenu : MenuBase
    {
        /// <summary>
        /// Find modes advertised only when the session has a search key; OnLoaded picks substring
        /// as the desired one.
        /// </summary>
        private static readonly string[] findModes = { "start", "substring" };
        /// <summary>
        /// Holds only BackToTop until the first load, so the page offers it before the session
        /// replies; OnLoaded clears and rebuilds this list.
        /// </summary>
        private readonly List<string> specials = new List<string> { "BackToTop" };

        private string title;
        private string subtitle;
        private BrowseSession session;

        public BrowseListMenu(BluOSClient client, BluOSMediaPlayerMenu menu, string title, string browseKey, string query) : base(client, menu)
        {
            this.title = title;
            // Stays the loading text until OnLoaded replaces it with an empty subtitle.
            subtitle = Translations.Lookup(client.translationLanguage, PlayerMessage.Loading);
            session = new BrowseSession(client, browseKey, query, OnLoaded, null, OnBusy);
        }

        #region Virtuals

        public override string GetTitle()
        {
            return title;
        }

        public override string GetSubtitle()
        {
            return subtitle;
        }

        public override string[] GetListSpecials()
        {
            // ToArray hands out a fresh array, so callers cannot alter the list that OnLoaded
            // rebuilds.
            return specials.ToArray();
        }

        public override bool HasImages()
        {
            return session.GetImagesPresent();
        }

        public override int GetItemCount()
        {
            return session.GetItemCount();
        }
        #endregion

        private void OnBusy()
        {
            menu.RaiseBusyEvent(true, 10);
        }

        private void OnLoaded()
        {
            // Cleared before being copied to the menu, so the loading text disappears once items
            // arrive.
            subtitle = "";
            menu.Subtitle = GetSubtitle();
            menu.ItemCnt = GetItemCount();

            // Rebuilt in a fixed order: PlayAll, Find, QuickList, BackToTop. For example, a
            // session with a play URL and no search key yields PlayAll, QuickList, BackToTop.
            specials.Clear();
            if (session.HasPlayUrl())
            {
                specials.Add("PlayAll");
            }

            // Set on every load, including to false, so a page without a search key turns find
            // off.
            menu.FindAvailable = session.HasSearchKey();
            if (session.HasSearchKey())
            {
                specials.Add("Find");
                menu.FindDesired = "substring";
                menu.FindSupported = findModes;
            }

            specials.Add("QuickList");
            specials.Add("BackToTop");
            menu.ListSpecificFunctions = GetListSpecials();

            // The panel is told of the change only after every menu property has been set; busy is
            // cleared last.
            menu.MenuChanged();
            menu.RaiseStateChangedEvent();
            menu.RaiseBusyEvent(false, 0);

            // The error appears after busy is cleared. Its text joins the message and detail with
            // ": " and it offers a single button with the translated cancel label.
            if (session.IsInError())
            {
                menu.RaiseStatusMsgEvent(
                    BluOSMediaPlayerMenu.MessageType.Error,
                    string.Concat(session.GetErrorMessage(), ": ", session.GetErrorDetail()),
                    0,
                    "confirmation",
                    "",
                    true,
                    new[]
                    {
                      Translations.Lookup(client.translationLanguage, PlayerMessage.PlayClearCancel),
                    },
                    false);
            }
        }

        public override string GetItemTitle(int index)
        {
            return session.GetItemTitle(index);
        }

        public override string GetItemSubtitle(int index)
        {
            // The context-menu hint wins over the play-all hint; a row with neither has an empty
            // subtitle.
            if (session.HasItemContextMenu(index))
            {
                return Translations.Lookup(client.translationLanguage, PlayerMessage.HoldForMore);
            }

            return session.HasItemPlayUrl(index) ? Translations.Lookup(client.translationLanguage, PlayerMessage.HoldToPlayAll) : string.Empty;
        }

        public override string GetItemImage(int index)
        {
            // Rows have image URLs only when the session reports images present.
            return HasImages() ? session.GetItemImageUrl(index) : string.Empty;
        }

        public override void InvokeItem(int index)
        {
            // Precedence is browse key, then play URL, then action; a row with none of these is
            // only logged.
            if (session.HasItemBrowseKey(index))
            {
                menu.PushMenu(new BrowseListMenu(client, menu, session.GetItemTitle(index), session.GetItemBrowseKey(index), null));
            }
            else if (session.HasItemPlayUrl(index))
            {
                session.PlayItem(index);
            }
            else if (session.HasItemAction(index))
            {
                session.RunItemAction(index);
            }
            else
            {
                client.LogMessage(LogLevel.Warning, "Unable to invoke browse item '{0}'", session.GetItemTitle(index));
            }
        }

        public override void HoldItem(int index)
        {
            if (session.HasItemContextMenu(index))
            {
                // Holding opens the row's context menu as a nested page, passing an empty query
                // rather than the null used when browsing.
                menu.PushMenu(new BrowseListMenu(client, menu, session.GetItemTitle(index), session.GetItemContextMenuKey(index), string.Empty));
            }
            else if (session.HasItemPlayUrl(index))
            {
                session.PlayItem(index);
            }
        }

        public override void OnShown()
        {
            // Showing a page whose session has a play URL starts playing it straight away.
            if (session.HasPlayUrl())
            {
                session.PlayCurrent();
            }
        }

        #region Non-Virtuals

        public bool IsFindEnabled()
        {
            return session.HasSearchKey();
        }

        public void OpenFolder(string query)
        {
            // Searches within this level: the new page is titled with the query and browses the
            // session's search key using that query.
            menu.PushMenu(new BrowseListMenu(client, menu, query, session.GetSearchKey(), query));
        }
        #endregion
    }
}
