// Compile-only stand-in of the Android platform (Android, Android.Runtime, Android.OS,
// Android.Util and Android.Content namespaces of the Android bindings).
// It holds only the types and members the Android app and libraries call, with trivial bodies,
// so that they compile on machines without the Android SDK. The app itself runs only on Android.
using System;
using System.Collections.Generic;

namespace Android
{
    // The framework's own resource ids (android.R).
    public sealed class Resource
    {
        public sealed class Id
        {
            public const int Home = 16908332;
            public const int List = 16908298;
            public const int Text1 = 16908308;
            public const int Text2 = 16908309;
        }

        public sealed class Layout
        {
            public const int SimpleListItem1 = 17367043;
            public const int SimpleListItem2 = 17367044;
        }

        public sealed class String
        {
            public const int Cancel = 17039360;
            public const int Ok = 17039370;
        }

        public sealed class Style
        {
            public const int TextAppearanceLarge = 16973890;
        }
    }

}

namespace Android
{
    public sealed class Manifest
    {
        public sealed class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

namespace Android.Runtime
{
    public interface IJavaObject
    {
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public static class Extensions
    {
        public static T JavaCast<T>(this IJavaObject instance) where T : class => (T)(object)instance;
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        JellyBeanMr2 = 18,
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always reports API level 23 in this stub, unlike Android, where it is the level of
            /// the running platform.
            /// </summary>
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)23;
        }
    }

    public interface IBinder : Android.Runtime.IJavaObject
    {
    }

    public interface IParcelable : Android.Runtime.IJavaObject
    {
    }

    public class Binder : Java.Lang.Object, IBinder
    {
    }

    public static class Environment
    {
        public static Java.IO.File ExternalStorageDirectory { get; } = new Java.IO.File("/sdcard");
    }

    public sealed class Message : Java.Lang.Object
    {
    }

    public sealed class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        public int GetInt(string key) => this.ints.TryGetValue(key, out var value) ? value : 0;
        public void PutInt(string key, int value) => this.ints[key] = value;
    }

    public class Handler : Java.Lang.Object
    {
        /// <summary>
        /// The action is never run here and true is returned, unlike Android, which queues the
        /// action on the handler's looper.
        /// </summary>
        public bool Post(Action action) => true;
    }
}

namespace Android.Util
{
    public interface IAttributeSet
    {
    }

    public enum ComplexUnitType
    {
        Dip = 1,
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; } = 1;
    }

    public class TypedValue : Java.Lang.Object
    {
        public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics)
            => unit == ComplexUnitType.Dip ? value * metrics.Density : value;
    }

    public static class Log
    {
        /// <summary>
        /// These log calls write nothing and return 0 in this stub, unlike Android, which writes to
        /// the system log.
        /// </summary>
        public static int Debug(string tag, string msg) => 0;
        public static int Warn(string tag, string msg) => 0;
        public static int Error(string tag, string msg) => 0;
    }

    public class SparseBooleanArray : Java.Lang.Object
    {
        public bool Get(int key) => false;
    }
}

namespace Android.Content
{
    using Android.OS;

    public enum Bind
    {
        AutoCreate = 1,
    }

    public enum DialogButtonType
    {
        Positive = -1,
    }

    public class Context : Java.Lang.Object
    {
        public const string UsbService = "usb";
        public virtual Java.IO.File FilesDir => null;
        public virtual ContentResolver ContentResolver { get; } = new ContentResolver();
        public virtual Android.Content.Res.Resources Resources { get; } = new Android.Content.Res.Resources();
        /// <summary>
        /// Always Denied in this stub, unlike Android, which reports whether the permission was
        /// granted.
        /// </summary>
        public virtual Android.Content.PM.Permission CheckSelfPermission(string permission) => Android.Content.PM.Permission.Denied;
        /// <summary>
        /// Always null here, unlike Android, which returns the named system service.
        /// </summary>
        public virtual object GetSystemService(string name) => null;
        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => null;
        public virtual void UnregisterReceiver(BroadcastReceiver receiver) { }
        public virtual bool BindService(Intent service, IServiceConnection conn, Bind flags) => false;
        public virtual void UnbindService(IServiceConnection conn) { }
    }

    public sealed class ComponentName : Java.Lang.Object
    {
    }

    public class Intent : Java.Lang.Object
    {
        private readonly Dictionary<string, object> extras = new Dictionary<string, object>();
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionSend = "android.intent.action.SEND";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraText = "android.intent.extra.TEXT";
        public Intent(string action) { this.Action = action; }
        public Intent(Context packageContext, Type type) { }
        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        /// <summary>
        /// Returns the target itself in this stub, unlike Android, which wraps it in a new chooser
        /// intent.
        /// </summary>
        public static Intent CreateChooser(Intent target, string title) => target;
        public Intent SetType(string type) => this;
        public Intent AddCategory(string category) => this;
        public Intent PutExtra(string name, string value) { this.extras[name] = value; return this; }
        public IParcelable GetParcelableExtra(string name) => this.extras.TryGetValue(name, out var value) ? value as IParcelable : null;
        /// <summary>
        /// An extra stored as a string makes the cast throw here, unlike Android, which returns the
        /// default on a type mismatch.
        /// </summary>
        public int GetIntExtra(string name, int defaultValue) => this.extras.TryGetValue(name, out var value) ? (int)value : defaultValue;
        public Intent PutExtra(string name, int value) { this.extras[name] = value; return this; }
    }

    public class ContentResolver : Java.Lang.Object
    {
        public System.IO.Stream OpenInputStream(Android.Net.Uri uri) => System.IO.Stream.Null;
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action) { }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public interface IServiceConnection : Android.Runtime.IJavaObject
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    public interface IDialogInterface : Android.Runtime.IJavaObject
    {
    }

    public interface IDialogInterfaceOnClickListener : Android.Runtime.IJavaObject
    {
        void OnClick(IDialogInterface dialog, int which);
    }

    public class DialogClickEventArgs : EventArgs
    {
        public int Which { get; }
    }

    public class DialogMultiChoiceClickEventArgs : EventArgs
    {
        public int Which { get; }
        public bool IsChecked { get; }
    }
}

namespace Android.Net
{
    public abstract class Uri : Java.Lang.Object
    {
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    public enum LaunchMode
    {
        SingleTask = 2,
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
    }

    public class ColorStateList : Java.Lang.Object
    {
        public int DefaultColor { get; }
    }
}
