/*
 * Extension methods that keep objects out of a Bundle or Intent. The object is handed to the
 * binder, which returns an int key, and only that int is written under the string key. Reading
 * maps the int back to the binder's object. A stored int of 0 counts as no value, because
 * Bundle.GetInt and GetIntExtra(key, 0) return 0 for an absent key.
 */
using Android.Content;
using Android.OS;
using System;

namespace BrilaNo.AndroidApp
{
    static class BundleStorageHelper
    {
        public static T TakeObject<T>(this Bundle bundle, string key, ISensorServiceBinder binder)
        {
            // The throw sits inside a lambda so that it runs only when TakeObjectOrElse reaches
            // its fallback branch.
            return bundle.TakeObjectOrElse<T>(key, binder, () => throw new DataStoreValueNotFoundException());            
        }

        /// <summary>
        /// Returns elseFunc's result when the key is absent or 0, or when the binder yields null.
        /// Otherwise it casts, so a stored object of another type throws InvalidCastException.
        /// </summary>
        public static T TakeObjectOrElse<T>(this Bundle bundle, string key, ISensorServiceBinder binder, Func<T> elseFunc)
        {
            var intKey = bundle.GetInt(key);
            if (intKey == 0)
                return elseFunc();

            var item = binder.TakeObject(intKey);
            if (item == null)
                return elseFunc();

            return (T)item;
        }
       
        public static void PutObject<T>(this Bundle bundle, string key, ISensorServiceBinder binder, IBundleStorageRegister register, T value)
        {
            var intKey = binder.PutObject(value);
            // register may be null, and then the id is only written to the bundle.
            register?.RegisterID(intKey);
            bundle.PutInt(key, intKey);
        }

        public static void PutObjectExtra<T>(this Intent intent, string key, ISensorServiceBinder binder, IBundleStorageRegister register, T value)
        {
            var intKey = binder.PutObject(value);
            register?.RegisterID(intKey);
            intent.PutExtra(key, intKey);
        }

        /// <summary>
        /// Uses the same rules as TakeObject, reading an intent extra with 0 as the default.
        /// </summary>
        public static T TakeObjectExtra<T>(this Intent intent, string key, ISensorServiceBinder binder)
        {
            var intKey = intent.GetIntExtra(key, 0);
            if (intKey == 0)
                throw new DataStoreValueNotFoundException();

            var item = binder.TakeObject(intKey);
            if (item == null)
                throw new DataStoreValueNotFoundException();

            return (T)item;
        }
    }
}
