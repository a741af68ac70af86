using Android.Views;
using BrilaNo.UIModel;

namespace BrilaNo.AndroidApp
{
    /// <summary>
    /// Runs a model action on the sensor view when its menu item is clicked.
    /// </summary>
    class ActionMenuItemClickListener : Java.Lang.Object, IMenuItemOnMenuItemClickListener
    {
        private readonly ActionQueueFragment view;
        private readonly IUIAction<ISensorView> action;

        public ActionMenuItemClickListener(ActionQueueFragment view, IUIAction<ISensorView> action)
        {
            this.view = view;
            this.action = action;
        }

        public bool OnMenuItemClick(IMenuItem item)
        {
            RunAsyncContainer.RunAsync(() => this.action.Run(this.view));
            return true;
        }
    }
}
