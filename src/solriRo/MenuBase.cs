/*
 * Base for every menu page. It holds the client and the shared BluOSMediaPlayerMenu, which pages
 * push further pages onto and raise events through. Subclasses must supply title, subtitle,
 * specials, row count, row titles and invoke handling. Images, row subtitles, row values, hold and
 * show behaviour default to none, empty, zero or doing nothing. Row indices are zero-based
 * positions in the page's list.
 */
namespace solriRo
{
    using Crestron.SimplSharp;
    using Crestron.SimplSharp.CrestronXmlLinq;
    using Crestron.SimplSharp.Net.Http;

    using Zenvatix.SimplSharp.BluOS;
    using Zenvatix.SimplSharp.BluOS.MediaPlayer;

    internal abstract class MenuBase
    {
        protected BluOSMediaPlayerMenu menu;
        protected BluOSClient client;

        public MenuBase(BluOSClient client, BluOSMediaPlayerMenu menu)
        {
            this.client = client;
            this.menu = menu;
        }

        public virtual bool HasImages()
        {
            return false;
        }

        public virtual string GetItemSubtitle(int index)
        {
            return string.Empty;
        }

        public virtual string GetItemImage(int index)
        {
            return string.Empty;
        }

        /// <summary>
        /// Zero unless overridden; PlayFunctionsMenu switches on this value to choose its action.
        /// </summary>
        public virtual int GetItemValue(int index)
        {
            return 0;
        }

        public virtual void HoldItem(int index)
        {
        }

        public virtual void OnShown()
        {

        }

        public abstract string GetTitle();

        public abstract string GetSubtitle();

        public abstract string[] GetListSpecials();

        public abstract int GetItemCount();

        public abstract string GetItemTitle(int index);
        public abstract void InvokeItem(int index);
    }
}
