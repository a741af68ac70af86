namespace BrilaNo.AndroidApp
{
    /// <summary>
    /// A screen bound to the sensor service; SensorServiceConnection passes the binding on to it.
    /// </summary>
    public interface ISensorServiceConnectable
    {
        void OnServiceConnected(ISensorServiceBinder binder);

        void OnServiceDisconnected();
    }
}
