/*
 * Builds and owns the desktop sensor stack: a stream factory for each transport, the sensor
 * factories, a network device scanner, the sensor manager and the context model exposed to the UI.
 * The constructor wires these together and initializes them, and Dispose tears them down. The
 * MainThreadRunner captures the current synchronization context, so this factory must be
 * constructed on the UI thread.
 */
using System;
using System.Collections.Generic;
using Calrira.SensorLibrary.Network;
using Calrira.SensorLibrary.Network.Sockets;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Sensors;
using Calrira.SensorLibrary.Desktop;
using Calrira.SensorLibrary.Desktop.Windows;
using BrilaNo.UIModel;
using Calrira.Utilities;

namespace BrilaNo.Desktop
{
	public class UIModelFactory : IDisposable
	{
		public UIModelFactory()
		{
			var system = new SystemDataDesktop();

			// These two instances are shared: the scanner below receives the same objects that sit
			// in the stream factory list.
			var bpmeSocketSensorStreamFactory = new BPMESocketStreamFactory();
			var httpSensorStreamFactory = new HTTPSensorStreamFactory();
			var mainThreadRunner = new MainThreadRunner();
			sensorStreamFactories = new ISensorStreamFactory[]
			{
				new HIDSensorStreamFactory(mainThreadRunner),
				new SerialSensorStreamFactory(mainThreadRunner),
				new VisaSensorStreamFactory(mainThreadRunner),
				bpmeSocketSensorStreamFactory,
				httpSensorStreamFactory
			}.AsReadOnly();

			sensorFactories = new ISensorFactory[]
			{
				new Sensor5010Factory(),
				new Sensor5012Factory(),
				new SensorPnPFactory(),
				new SensorBPMEFactory(),
				new Sensor4020Factory(),
				new SensorCPMFactory(),
				new SensorCalriraNetworkDeviceFactory(),
				new SensorGATTFactory(),
			}.AsReadOnly();

			scanners = new IDeviceScanner[]
			{
				new XPortDeviceScanner(system.LogHandler, httpSensorStreamFactory, bpmeSocketSensorStreamFactory),
			}.AsReadOnly();

			sensorManager = new SensorManager(system.LogHandler, sensorStreamFactories, sensorFactories);
			contextModel = new DesktopContextModel(sensorManager, system, scanners);

			// The manager is initialized before the stream factories and the scanner start.
			sensorManager.Initialize();

			foreach (var factory in sensorStreamFactories)
				factory?.Initialize();

			foreach (var scanner in scanners)
				scanner?.Initialize();
		}

		public IContextModel<IDesktopSensorModel> ContextModel => contextModel;

		/// <summary>
		/// Teardown runs from the UI-facing context model down to the manager, then the factories
		/// and scanners it used.
		/// </summary>
		public void Dispose()
		{
			contextModel.Dispose();

			sensorManager.Dispose();

			foreach (var factory in sensorStreamFactories)
				factory.Dispose();

			foreach (var scanner in scanners)
				scanner.Dispose();
		}

		private readonly IReadOnlyList<ISensorStreamFactory> sensorStreamFactories;
		private readonly IReadOnlyList<ISensorFactory> sensorFactories;
		private readonly IReadOnlyList<IDeviceScanner> scanners;
		private readonly ISensorManager sensorManager;
		private readonly DesktopContextModel contextModel;
	}
}
