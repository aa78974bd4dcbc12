/*
 * Device repository base that gathers devices from its adapters and forwards their discovery/loss
 * events as repository changes. The license is verified in the constructor, and any result other
 * than NONE adds the built-in simulation adapter. Bluetooth LE scan starts and auto-connection
 * first stop any running scan and wait for the scanning-change event reporting that it stopped.
 */
using PriviTo.Abstractions.Adapters;
using PriviTo.Abstractions.Adapters.Common;
using PriviTo.Abstractions.JALRAVODevice;
using PriviTo.Abstractions.Enumerations;

namespace PriviTo.Abstractions.JALRAVODeviceRepository.Common
{
	internal abstract class AbstractJalravoDeviceRepository : IJalravoDeviceRepository
	{
		protected abstract LicenseAccessFlags VerifyLicense(string license);

		protected List<IAdapter> Adapters { get; } = new();
		private readonly ISimulationAdapter _simulationAdapter = new SimulationAdapter();

		protected AbstractJalravoDeviceRepository()
		{
			// VerifyLicense runs from the base constructor, before derived constructor bodies, so
			// overrides cannot rely on fields those bodies set.
			initialize("Some License For Unit Tests");
		}

		protected AbstractJalravoDeviceRepository(string license)
		{
			initialize(license);
		}

        private void initialize(string license)
		{
			CurrentLicense = VerifyLicense(license);

			if (CurrentLicense == LicenseAccessFlags.NONE)
				return;

			Adapters.Add(_simulationAdapter);
		}

		/// <summary>
		/// Derived classes call this after filling Adapters. Adapters added later are not
		/// subscribed, and a second call subscribes each adapter twice.
		/// </summary>
		protected void SubscribeToAdapters()
		{
			foreach (var adapter in Adapters)
			{
				adapter.AdapterRepositoryDiscoveryAndLosses += Adapter_AdapterRepositoryDiscoveryAndLosses;
			}
		}

		private void Adapter_AdapterRepositoryDiscoveryAndLosses(object? sender, AdapterDeviceDiscoveryAndLosses e)
		{
			DeviceRepositoryChange?.Invoke(this, new DeviceRepositoryChangeArgs(e.DiscoveredDevices, e.LostDevices));
		}

		/// <summary>
		/// Static, so every repository instance shares the license of whichever instance was
		/// constructed last.
		/// </summary>
		public static LicenseAccessFlags CurrentLicense { get; private set; }
		/// <summary>
		/// Builds a fresh array from every adapter on each read.
		/// </summary>
		public IReadOnlyCollection<IJalravoGenericDevice> JalravoDevices => Adapters.SelectMany(x => x.Devices).ToArray();
		public event EventHandler<DeviceRepositoryChangeArgs>? DeviceRepositoryChange;
		public abstract void StopBluetoothLeScan();
		/// <summary>
		/// Function intended to be used in StartBluetoothLeScan
		/// </summary>
		protected abstract void InitiateBluetoothLeScan();

		public async Task StartBluetoothLeScan()
		{
			if (IsBluetoothLeScanning)
			{
				StopBluetoothLeScan();
				await WaitForScanToStop(this);
			}

			

			InitiateBluetoothLeScan();
		}

		public async Task StartBluetoothLeScanWithTimeout(double duration)
		{
			if (IsBluetoothLeScanning)
			{
				StopBluetoothLeScan();
				await WaitForScanToStop(this);
			}

			try
			{
				await StartBluetoothLeScan();
				// Ends after duration seconds or as soon as the scan stops by itself. If
				// IsBluetoothLeScanning is still false at this point, the stop wait is already
				// finished and this returns at once.
				await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(duration)), WaitForScanToStop(this));
			}
			finally
			{
				// Stops the scan on timeout and also when the start or the wait throws.
				if (IsBluetoothLeScanning)
				{
					StopBluetoothLeScan();
					await WaitForScanToStop(this);
				}
				
			}
		}
		/// <summary>
		/// Function intended to be used in StartBluetoothLeAutoConnection
		/// </summary>
		protected abstract Task<IJalravoGenericDevice?> InitiateBluetoothLeAutoConnection(IEnumerable<string> jalravoDeviceIds);

		public async Task<IJalravoGenericDevice?> StartBluetoothLeAutoConnection(IEnumerable<string> jalravoDeviceIds)
        {
			// Materializes the ids once, so the emptiness check and the initiation see the same
			// sequence.
			string[] deviceIds = jalravoDeviceIds as string[] ?? jalravoDeviceIds.ToArray();
			if (!deviceIds.Any()) throw new ArgumentOutOfRangeException(nameof(jalravoDeviceIds), "Can't Autoscan for 0 devices");
			if (IsBluetoothLeScanning)
			{
				StopBluetoothLeScan();
				await WaitForScanToStop(this);
			}

			return await InitiateBluetoothLeAutoConnection(deviceIds);
		}

		public abstract bool IsBluetoothLeScanning { get; }

		public event EventHandler<ScanningBluetoothLEEventeArgs>? BluetoothLeScanningChange;

		protected void InvokeBluetoothLeScanningChange()
		{
			BluetoothLeScanningChange?.Invoke(this, new ScanningBluetoothLEEventeArgs(IsBluetoothLeScanning));
		}

        /// <summary>
        /// Simulations go to this adapter even with a NONE license, but it is listed in Adapters
        /// only otherwise, so only then do they appear in JalravoDevices.
        /// </summary>
        public int AddSimulation(IJalravoSimulationDevice simulation)
        {
            return _simulationAdapter.AddSimulation(simulation);
        }

		public void RemoveSimulation(int id)
		{
			 _simulationAdapter.RemoveSimulationDevice(id);
		}

		/// <summary>
		/// Completes at once when no scan is running. Otherwise a one-shot handler completes the
		/// task on the first event reporting IsScanning false, then unsubscribes itself; the task
		/// never completes if no such event arrives.
		/// </summary>
		public static Task WaitForScanToStop(IJalravoDeviceRepository repository)
		{
			if (!repository.IsBluetoothLeScanning)
			{
				return Task.FromResult<object>(null);
			}

			var tcs = new TaskCompletionSource<object>();

			EventHandler<ScanningBluetoothLEEventeArgs>? handler = null;
			handler = (sender, args) =>
			{
				if (args.IsScanning) return;
				repository.BluetoothLeScanningChange -= handler;

				tcs.SetResult(null);
			};

			repository.BluetoothLeScanningChange += handler;

			return tcs.Task;
		}
	}
}
