/*
 * Thrown by BundleStorageHelper when a stored id is missing or resolves to nothing.
 */
using System;

namespace BrilaNo.AndroidApp
{
    class DataStoreValueNotFoundException : Exception
    {
        public DataStoreValueNotFoundException() : base()
        {
        }
    }
}
