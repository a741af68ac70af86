// Compile-only stand-in of the Android platform (Android.Graphics, Android.Text and
// Android.Webkit namespaces of the Android bindings).
// It holds only the types and members the Android app and libraries call, with trivial bodies,
// so that they compile on machines without the Android SDK. The app itself runs only on Android.
using System;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;

namespace Android.Graphics
{
    public struct Color
    {
        private readonly uint argb;
        public Color(uint argb) { this.argb = argb; }
        public static Color Red => new Color(0xFFFF0000);
        public static Color Yellow => new Color(0xFFFFFF00);
        public static Color LightGray => new Color(0xFFCCCCCC);
        public static Color Argb(int alpha, int red, int green, int blue) => new Color((uint)(alpha << 24 | red << 16 | green << 8 | blue));
    }

    public class Typeface : Java.Lang.Object
    {
        public static Typeface Default { get; } = new Typeface();
        public static Typeface DefaultBold { get; } = new Typeface();
    }

    public class Paint : Java.Lang.Object
    {
        public Color Color { get; set; }
    }

    public sealed class Bitmap : Java.Lang.Object
    {
        public int Width { get; private set; }
        public int Height { get; private set; }
        public static Bitmap CreateBitmap(int width, int height, Config config) => new Bitmap { Width = width, Height = height };
        /// <summary>
        /// Returns a zero pointer in this stub, unlike Android, which locks the bitmap and returns
        /// its pixel address.
        /// </summary>
        public IntPtr LockPixels() => IntPtr.Zero;
        public void UnlockPixels() { }

        public sealed class Config : Java.Lang.Object
        {
            public static Config Argb8888 { get; } = new Config();
        }
    }

    public class Canvas : Java.Lang.Object
    {
        public int Width { get; }
        public int Height { get; }
        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint) { }
        public void DrawRect(float left, float top, float right, float bottom, Paint paint) { }
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object
    {
        public abstract void SetAlpha(int alpha);
    }
}

namespace Android.Text
{
    public enum SpanTypes
    {
        InclusiveExclusive = 17,
    }

    public interface IEditable : Java.Lang.ICharSequence
    {
    }

    public interface ITextWatcher : Android.Runtime.IJavaObject
    {
        void AfterTextChanged(IEditable s);
        void BeforeTextChanged(Java.Lang.ICharSequence s, int start, int count, int after);
        void OnTextChanged(Java.Lang.ICharSequence s, int start, int before, int count);
    }

    public class TextChangedEventArgs : EventArgs
    {
    }

    public class SpannableString : Java.Lang.Object, Java.Lang.ICharSequence
    {
        private readonly string text;
        public SpannableString(string source) { this.text = source; }
        /// <summary>
        /// The span is discarded here, so the text never gets the styling that Android would apply.
        /// </summary>
        public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags) { }
        public override string ToString() => this.text;
    }
}

namespace Android.Text.Style
{
    public class ForegroundColorSpan : Java.Lang.Object
    {
        public ForegroundColorSpan(Android.Graphics.Color color) { }
    }
}

namespace Android.Webkit
{
    public class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }
        public bool JavaScriptCanOpenWindowsAutomatically { get; set; }
        public bool SaveFormData { get; set; }
        public bool SavePassword { get; set; }
        public bool DomStorageEnabled { get; set; }
    }

    public class WebChromeClient : Java.Lang.Object
    {
    }

    public class WebViewClient : Java.Lang.Object
    {
    }

    public class WebView : ViewGroup
    {
        public WebView(Context context) : base(context) { }
        public WebSettings Settings { get; } = new WebSettings();
        public void SetWebChromeClient(WebChromeClient client) { }
        public void SetWebViewClient(WebViewClient client) { }
        public void LoadUrl(string url) { }
        /// <summary>
        /// Always false in this stub, unlike Android, which reports whether the web view has back
        /// history.
        /// </summary>
        public bool CanGoBack() => false;
        public void GoBack() { }
        public void SaveState(Bundle outState) { }
        public void RestoreState(Bundle inState) { }
    }
}
