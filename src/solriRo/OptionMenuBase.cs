using Zenvatix.SimplSharp.BluOS;
using Zenvatix.SimplSharp.BluOS.MediaPlayer;
namespace solriRo
{
    internal abstract class OptionMenuBase : MenuBase
    {
        protected string[] label;
        protected string[] status;
        protected int[] indices;
        public OptionMenuBase(BluOSClient client, BluOSMediaPlayerMenu menu) : base(client, menu)
        {
        }
        private static readonly string[] menuNames = new string[] { "BackToTop" };
        /// <summary>
        /// Get the menu names
        /// </summary>
        public override string[] GetListSpecials()
        {
            return OptionMenuBase.menuNames;
        }
        /// <summary>
        /// Get the menu item count
        /// </summary>
        public override int GetItemCount()
        {
            // Count comes from label alone, so status and indices must be at least as long, and
            // label must be assigned before this is read.
            return this.label.Length;
        }
        /// <summary>
        /// Get the menu item title by index
        /// </summary>
        /// <param name="index">Menu item index</param>
        /// <returns></returns>
        public override string GetItemTitle(int index)
        {
            // Index must lie in 0..GetItemCount()-1; anything else throws IndexOutOfRangeException.
            return this.label[index];
        }

        public override string GetItemSubtitle(int index)
        {
            return this.status[index];
        }
        public override int GetItemValue(int index)
        {
            return this.indices[index];
        }
    }

}
