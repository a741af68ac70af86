/*
 * Launcher activity that takes USB-attached intents and passes each device to the sensor service
 * through the binder. Devices that arrive before the service is bound are queued in
 * pendingUsbDevices and handed over in OnServiceConnected. Its content is a DeviceListFragment
 * over the binder's device list.
 */
using Android.App;
using Android.Content;
using Android.Hardware.Usb;
using Android.OS;
using System.Collections.Generic;

namespace BrilaNo.AndroidApp
{
    [Activity(Label = "Calrira RF Meter", MainLauncher = true, LaunchMode = Android.Content.PM.LaunchMode.SingleTask)]
    [IntentFilter(new string[] { UsbManager.ActionUsbDeviceAttached })]
    [MetaData(UsbManager.ActionUsbDeviceAttached, Resource = "@xml/usb_filter")]
    public class DeviceListActivity : ContentActivity
    {
        List<UsbDevice> pendingUsbDevices = new List<UsbDevice>();

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Runs only on a fresh start. After recreation the same launch intent is returned, and
            // handling it again would hand the same device to the service a second time.
            if (savedInstanceState == null)
            {
                HandleIntent(Intent);
            }
        }       

        public override void OnServiceConnected(ISensorServiceBinder binder)
        {
            base.OnServiceConnected(binder);

            // Runs after the base call, so the content fragment is already scheduled before queued
            // devices connect.
            foreach (var device in pendingUsbDevices)
            {
                binder.ConnectUsbDevice(device);
            }
            // Cleared so that a later reconnection does not pass the same devices again.
            pendingUsbDevices.Clear();            
        }

        // With SingleTask launch mode, later attach intents reach the running instance here
        // instead of creating a new activity.
        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            HandleIntent(intent);
        }

        private void HandleIntent(Intent intent)
        {
            if (intent != null)
            {
                if (intent.Action == UsbManager.ActionUsbDeviceAttached)
                {
                    var device = intent.GetParcelableExtra(UsbManager.ExtraDevice) as UsbDevice;
                    if (device != null)
                    {
                        // While unbound, the device waits in the queue until OnServiceConnected
                        // flushes it.
                        if (ServiceConnection.IsBound)                        
                            ServiceConnection.Binder.ConnectUsbDevice(device);                        
                        else
                            pendingUsbDevices.Add(device);
                    }
                }                
            }
        }

        protected override Fragment CreateFragment(ISensorServiceBinder binder)
        {
            return new DeviceListFragment(binder.ContextModel.DeviceList);
        }
    }
}
