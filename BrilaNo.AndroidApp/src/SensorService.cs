extern alias AndroidSensorLibrary;

using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Hardware.Usb;
using Android.OS;
using BrilaNo.AndroidApp.UIModel;
using BrilaNo.UIModel;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Android;
using Calrira.SensorLibrary.Network;
using Calrira.SensorLibrary.Network.Sockets;
using Calrira.SensorLibrary.Sensors;

namespace BrilaNo.AndroidApp {
	/// <summary>
	/// Owns the whole sensor stack while any screen is bound to it: the USB, BLE and network
	/// stream factories, the scanners, the sensor manager and the context model. It is built on
	/// the main thread, which the UI model needs.
	/// </summary>
	[Service(Exported = false)]
	public class SensorService : Service {
		private SystemDataAndroid system;
		private IReadOnlyList<IAndroidSensorStreamFactory> usbStreamFactories;
		private IReadOnlyList<ISensorStreamFactory> sensorStreamFactories;
		private IReadOnlyList<IDeviceScanner> scanners;
		private SensorManager sensorManager;
		private AndroidContextModel contextModel;
		private SensorServiceBinder binder;

		public override void OnCreate() {
			base.OnCreate();
			system = new SystemDataAndroid(this);
			var bpmeSocketSensorStreamFactory = new BPMESocketStreamFactory();
			var httpSensorStreamFactory = new HTTPSensorStreamFactory();
			// Null when the device has no Bluetooth LE.
			var bleSensorStreamFactory = BLESensorStreamFactory.Create(this);
			usbStreamFactories = new IAndroidSensorStreamFactory[] {
				new CDCSensorStreamFactory(this, system.LogHandler),
				new HIDSensorStreamFactory(this, system.LogHandler),
				new TMCSensorStreamFactory(this, system.LogHandler),
			};
			sensorStreamFactories = usbStreamFactories
				.Concat(new ISensorStreamFactory[] { bpmeSocketSensorStreamFactory, httpSensorStreamFactory, bleSensorStreamFactory })
				.Where(factory => factory != null).ToList();
			var sensorFactories = new ISensorFactory[] {
				new Sensor5010Factory(),
				new Sensor5012Factory(),
				new SensorPnPFactory(),
				new SensorBPMEFactory(),
				new Sensor4020Factory(),
				new SensorCPMFactory(),
				new SensorCalriraNetworkDeviceFactory(),
				new SensorGATTFactory(),
			};
			scanners = new IDeviceScanner[] {
				new AndroidSensorLibrary::Calrira.SensorLibrary.Network.Sockets.XPortDeviceScanner(system.LogHandler, httpSensorStreamFactory, bpmeSocketSensorStreamFactory),
				bleSensorStreamFactory?.DeviceScanner,
			}.Where(scanner => scanner != null).ToList();
			sensorManager = new SensorManager(system.LogHandler, sensorStreamFactories, sensorFactories);
			contextModel = new AndroidContextModel(sensorManager, system, scanners);
			binder = new SensorServiceBinder(this);
			// As on the desktop, the manager and the context exist before any factory or scanner
			// starts, so they see the first device events.
			sensorManager.Initialize();
			foreach (var factory in sensorStreamFactories) {
				factory.Initialize();
			}
			foreach (var scanner in scanners) {
				scanner.Initialize();
			}
		}

		public override IBinder OnBind(Intent intent) => binder;

		public override void OnDestroy() {
			contextModel.Dispose();
			sensorManager.Dispose();
			foreach (var factory in sensorStreamFactories) {
				factory.Dispose();
			}
			foreach (var scanner in scanners) {
				scanner.Dispose();
			}
			base.OnDestroy();
		}

		/// <summary>
		/// Offers the device to each USB factory in turn until one opens it.
		/// </summary>
		private async void ConnectUsbDevice(UsbDevice device) {
			try {
				foreach (var factory in usbStreamFactories) {
					if (await factory.ConnectUSBDevice(device)) {
						return;
					}
				}
			}
			catch (Exception ex) {
				system.LogHandler.LogException(ex);
			}
		}

		/// <summary>
		/// The binder works only inside the app's process: screens cast it to ISensorServiceBinder.
		/// It also keeps objects handed between screens, under ids from 1 up (0 means absent).
		/// </summary>
		private sealed class SensorServiceBinder : Binder, ISensorServiceBinder {
			private readonly SensorService service;
			private readonly Dictionary<int, object> objects = new Dictionary<int, object>();
			private int lastId;

			public SensorServiceBinder(SensorService service) {
				this.service = service;
			}

			public IContextModel<IAndroidSensorModel> ContextModel => service.contextModel;

			public int PutObject(object obj) {
				objects[++lastId] = obj;
				return lastId;
			}

			public object TakeObject(int id) {
				if (!objects.TryGetValue(id, out var obj)) {
					return null;
				}
				objects.Remove(id);
				return obj;
			}

			public void DiscardObject(int id) => objects.Remove(id);

			public void ConnectUsbDevice(UsbDevice device) => service.ConnectUsbDevice(device);
		}
	}
}
