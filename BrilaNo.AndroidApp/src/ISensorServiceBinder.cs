/*
 * Gives access to the shared context model, an int-keyed object store (PutObject returns the id
 * later used by TakeObject and DiscardObject) and USB device connection.
 */
using System.Runtime.CompilerServices;
using Android.Hardware.Usb;
using BrilaNo.AndroidApp;
using BrilaNo.UIModel;
using Calrira.SensorLibrary;

namespace BrilaNo.AndroidApp {
	public interface ISensorServiceBinder {
		IContextModel<IAndroidSensorModel> ContextModel { get; }
		object TakeObject(int id);
		int PutObject(object obj);
		void DiscardObject(int id);
		void ConnectUsbDevice(UsbDevice device);
	}
}
