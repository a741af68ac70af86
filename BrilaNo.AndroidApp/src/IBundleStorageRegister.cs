namespace BrilaNo.AndroidApp
{
    /// <summary>
    /// Told the ids of objects put into the sensor service's store, so it can discard them later.
    /// </summary>
    public interface IBundleStorageRegister
    {
        void RegisterID(int id);
    }
}
