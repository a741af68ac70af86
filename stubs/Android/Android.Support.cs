// Compile-only stand-in of the Android platform (Android.Support.* namespaces of the Android
// Support library bindings).
// It holds only the types and members the Android app calls, with trivial bodies, so that it
// compiles on machines without the Android SDK. The app itself runs only on Android.
using Android.Content.PM;
using Android.Widget;

namespace Android.Support.V4.App
{
    public static class ActivityCompat
    {
        public interface IOnRequestPermissionsResultCallback : Android.Runtime.IJavaObject
        {
            void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults);
        }
    }

    public class FragmentManager : Java.Lang.Object
    {
    }
}

namespace Android.Support.V4.Content
{
    internal static class NamespaceAnchor { }
}

namespace Android.Support.V4.Widget
{
    public class DrawerLayout : Android.Views.ViewGroup
    {
        public DrawerLayout(Android.Content.Context context) : base(context) { }
        public bool IsDrawerOpen(int gravity) => false;
        public void OpenDrawer(int gravity) { }
        public void CloseDrawers() { }
    }

    public static class TextViewCompat
    {
        public static void SetTextAppearance(TextView textView, int resId) { }
    }
}

namespace Android.Support.V7.App
{
    internal static class NamespaceAnchor { }
}

namespace Android.Support.V7.Widget
{
    internal static class NamespaceAnchor { }
}
