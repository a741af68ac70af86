// Compile-only stand-in of the Android platform (Android.App namespace of the Android bindings).
// It holds only the types and members the Android app and libraries call, with trivial bodies,
// so that they compile on machines without the Android SDK. The app itself runs only on Android.
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { this.Actions = actions; }
        public string[] Actions { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name) { this.Name = name; }
        public string Name { get; }
        public string Resource { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
    }

    public enum Result
    {
        Canceled = 0,
        Ok = -1,
    }

    public abstract class Service : Context
    {
        public virtual void OnCreate() { }
        public abstract IBinder OnBind(Intent intent);
        public virtual void OnDestroy() { }
    }

    public class ActionBar : Java.Lang.Object
    {
        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) { }
    }

    public class Activity : Context
    {
        public Intent Intent { get; set; }
        public FragmentManager FragmentManager { get; } = new FragmentManager();
        public LayoutInflater LayoutInflater { get; } = new LayoutInflater();
        public ActionBar ActionBar { get; } = new ActionBar();
        public string Title { get; set; }
        public Java.Lang.ICharSequence TitleFormatted { get; set; }
        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnSaveInstanceState(Bundle outState) { }
        protected virtual void OnRestoreInstanceState(Bundle savedInstanceState) { }
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e) => false;
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
        public virtual void SetContentView(int layoutResID) { }
        public virtual void SetContentView(View view) { }
        public void RequestPermissions(string[] permissions, int requestCode) { }
        public void StartActivity(Intent intent) { }
        /// <summary>
        /// Always null here, while Android returns the view with that ID from the content view, so
        /// the generic FindViewById below also yields null in this stub.
        /// </summary>
        public virtual View FindViewById(int id) => null;
        public T FindViewById<T>(int id) where T : View => (T)this.FindViewById(id);
        public virtual void Finish() { }
        public virtual void InvalidateOptionsMenu() { }
    }

    public class Fragment : Java.Lang.Object
    {
        public Activity Activity { get; }
        public FragmentManager FragmentManager { get; }
        public View View { get; }
        public Android.Content.Res.Resources Resources { get; } = new Android.Content.Res.Resources();
        public bool RetainInstance { get; set; }
        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnStart() { }
        public virtual void OnStop() { }
        public virtual void OnDestroyView() { }
        public virtual void OnDestroy() { }
        public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater) { }
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public void SetHasOptionsMenu(bool hasMenu) { }
        public void StartActivity(Intent intent) { }
        public void StartActivityForResult(Intent intent, int requestCode) { }
        public virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
    }

    public class DialogFragment : Fragment
    {
        public Dialog Dialog { get; }
        public bool Cancelable { get; set; }
        public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => null;
        public virtual void OnCancel(IDialogInterface dialog) { }
        public virtual void Dismiss() { }
        public virtual void Show(FragmentManager manager, string tag) { }
    }

    public class FragmentManager : Java.Lang.Object
    {
        /// <summary>
        /// Always null in this stub; Android returns the fragment added under that tag, if any.
        /// </summary>
        public Fragment FindFragmentByTag(string tag) => null;
        public FragmentTransaction BeginTransaction() => new FragmentTransaction();
        /// <summary>
        /// Always false here; Android returns true when pending transactions were run.
        /// </summary>
        public bool ExecutePendingTransactions() => false;
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) => this;
        public FragmentTransaction Add(int containerViewId, Fragment fragment) => this;
        public FragmentTransaction Replace(int containerViewId, Fragment fragment) => this;
        public FragmentTransaction Remove(Fragment fragment) => this;
        /// <summary>
        /// Returns 0 here; Android returns the back stack entry ID, or a negative number when the
        /// transaction was not added to the back stack.
        /// </summary>
        public int Commit() => 0;
    }

    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        public Window Window { get; } = new Window();
        public void SetDismissMessage(Message msg) { }
        public bool RequestWindowFeature(int featureId) => true;
    }

    public class AlertDialog : Dialog
    {
        public Button GetButton(int whichButton) => null;

        public class Builder : Java.Lang.Object
        {
            public Builder(Context context) { }
            public Builder SetTitle(string title) => this;
            public Builder SetMessage(string message) => this;
            public Builder SetView(View view) => this;
            public Builder SetItems(string[] items, IDialogInterfaceOnClickListener listener) => this;
            public Builder SetSingleChoiceItems(string[] items, int checkedItem, IDialogInterfaceOnClickListener listener) => this;
            public Builder SetMultiChoiceItems(string[] items, bool[] checkedItems, EventHandler<DialogMultiChoiceClickEventArgs> handler) => this;
            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => this;
            public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) => this;
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => this;
            /// <summary>
            /// Ignores everything set on the builder and returns a bare dialog, whereas Android
            /// builds the dialog from those settings.
            /// </summary>
            public AlertDialog Create() => new AlertDialog();
        }
    }

    public class ProgressDialog : AlertDialog
    {
        public ProgressDialog(Context context) { }
        public bool Indeterminate { get; set; }
        public void SetMessage(string message) { }
    }
}
