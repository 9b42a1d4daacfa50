using Zenvatix.SimplSharp.BluOS;
using calteTec;
namespace solriRo
{
    internal abstract class BackToTopMenu : MenuBase
    {
        protected string[] Titles;
        protected string[] Subtitles;
        protected int[] Ids;
        public BackToTopMenu(global::Zenvatix.SimplSharp.BluOS.BluOSClient client, global::Zenvatix.SimplSharp.BluOS.MediaPlayer.BluOSMediaPlayerMenu menu) : base(client, menu)
        {
        }
        private static readonly string[] menuNames = new string[] { "BackToTop" };
        /// <summary>
        /// Get the menu names
        /// </summary>
        public override string[] MenuNames
        {
            get { return BackToTopMenu.menuNames; }
        }
        /// <summary>
        /// Get the menu item count
        /// </summary>
        public override int ItemCount
        {
            // Count comes from Titles alone, so Subtitles and Ids must be at least as long, and
            // Titles must be assigned before this is read.
            get { return this.Titles.Length; }
        }
        /// <summary>
        /// Get the menu item title by index
        /// </summary>
        /// <param name="index">Menu item index</param>
        /// <returns></returns>
        public override string GetItemTitle(int index)
        {
            // Index must lie in 0..ItemCount-1; anything else throws IndexOutOfRangeException.
            return this.Titles[index];
        }

        public override string GetItemSubtitle(int index)
        {
            return this.Subtitles[index];
        }
        public override int GetItemValue(int index)
        {
            return this.Ids[index];
        }
    }

}
