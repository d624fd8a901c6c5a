/*
 * Holds the shared state of one product whose underlying device can appear, change or vanish.
 * UpdateUnderlyingDevice takes each new device, sets the identity once, and publishes availability
 * and merged product information through watchables. It then passes the device to the derived
 * class through OnDeviceUpdated. Derived classes share LockObject, DisposeHandler and
 * CancellationToken.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ohLog;
using CyreTro.Os;
using CyreTro.Os.App;

namespace teldaBex.Common
{
	internal abstract class ProductBase : IProduct
	{
		/// <summary>
		/// Already-cancelled token returned once the source is cancelled, because reading Token on
		/// a disposed CancellationTokenSource throws ObjectDisposedException.
		/// </summary>
		private static readonly CancellationToken kCancelledToken = new CancellationToken(canceled: true); 

		private readonly Watchable<bool> watchableIsDeviceAvailable;
		private readonly CancellationTokenSource cancellationTokenSource;
		private readonly Watchable<IProductInformation> watchableProductInformation;

		/// <summary>
		/// Starts as NullVolkanoDevice rather than null, so a first call passing null still counts
		/// as a change and publishes unavailability.
		/// </summary>
		private IVolkanoDevice device;
		private IProductInformation productInformation;

		/// <summary>
		/// Runs inside the lock after the base state is updated; newDevice is null when the device
		/// has gone.
		/// </summary>
		protected abstract void OnDeviceUpdated(IVolkanoDevice newDevice);

		protected object LockObject { get; } = new object();
		protected DisposeHandler DisposeHandler { get; } = new DisposeHandler();

		protected ProductBase(ILog log, IWatchableThread thread)
		{
			this.Log = log;
			this.Thread = thread;
			device = new NullVolkanoDevice();
			productInformation = teldaBex.ProductInformation.Empty;

			cancellationTokenSource = new CancellationTokenSource();

			watchableIsDeviceAvailable = new Watchable<bool>(Thread, "IsDeviceAvailable", false);
			watchableProductInformation =
				new Watchable<IProductInformation>(Thread, "ProductInformation", teldaBex.ProductInformation.Empty);
		}

		public string MacAddress { get; private set; }

		public string ProductId { get; private set; }

		public IWatchable<bool> IsDeviceAvailable { get { return watchableIsDeviceAvailable; } }

		public IWatchable<IProductInformation> ProductInformation { get { return watchableProductInformation; } }

		/// <summary>
		/// Compares by reference, so passing the same device again does nothing. device is assigned
		/// first because UpdateProductInformation reads the field, and OnDeviceUpdated runs last so
		/// derived classes see the updated state.
		/// </summary>
		public void UpdateUnderlyingDevice(IVolkanoDevice newDevice)
		{
			Thread.Assert();

			lock(LockObject)
			{
				if(device != newDevice)
				{
					device = newDevice;
					UpdateMacAddress(device);
					UpdateProductId(device);

					UpdateAvailability(device);

					UpdateProductInformation(device);

					OnDeviceUpdated(device);
				}
			}
		}

		protected ILog Log { get; }

		protected IWatchableThread Thread { get; }

		protected bool DevicePresent { get; private set; }
		protected bool Disposed { get; private set; }

		protected CancellationToken CancellationToken
		{
			get
			{
				return cancellationTokenSource.IsCancellationRequested
					? kCancelledToken
					: cancellationTokenSource.Token;
			}
		}

		/// <summary>
		/// Fills MacAddress only while it is blank. A device reporting a blank address leaves it
		/// open for the next device, and once it is set, later devices or null never change it.
		/// </summary>
		private void UpdateMacAddress(IVolkanoDevice device)
		{
			if(string.IsNullOrWhiteSpace(MacAddress)
				&& device != null)
			{
				MacAddress = device.MacAddress;
			}
		}

		private void UpdateProductId(IVolkanoDevice device)
		{
			if(string.IsNullOrWhiteSpace(ProductId)
			    && device != null)
			{
				ProductId = device.ProductId;
			}
		}

		private void UpdateAvailability(IVolkanoDevice newDevice)
		{
			bool isDeviceAvailable = newDevice != null;

			DevicePresent = isDeviceAvailable;
			watchableIsDeviceAvailable.Update(isDeviceAvailable);
		}

		private void UpdateProductInformation(IVolkanoDevice newDevice)
		{
			// On null nothing is published, so watchers keep the last information while
			// IsDeviceAvailable turns false.
			if(newDevice == null)
			{
				return;
			}

			// Reads the field device, already set to newDevice; FromDevice runs only when the kept
			// value is null.
			productInformation = productInformation != null
				? teldaBex.ProductInformation.MergeExistingWithDevice(productInformation, device)
				: teldaBex.ProductInformation.FromDevice(device);

			watchableProductInformation.Update(productInformation);
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposed is set first so repeat calls do nothing. The source is cancelled before it is
		/// disposed, since cancelling a disposed source throws ObjectDisposedException. With
		/// disposing false nothing is released.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if(disposing
			    && !Disposed)
			{
				Disposed = true;

				DisposeHandler.Dispose();

				cancellationTokenSource.Cancel();
				cancellationTokenSource.Dispose();

				watchableIsDeviceAvailable.Dispose();
				watchableProductInformation.Dispose();
			}
		}

		/// <summary>
		/// Initial placeholder for device. Every member except Dispose throws
		/// NotImplementedException. It is never read, because UpdateUnderlyingDevice replaces it
		/// before any Update method reads the device.
		/// </summary>
		private class NullVolkanoDevice : IVolkanoDevice
		{
			public void Dispose()
			{
				Dispose(disposing: true);
				GC.SuppressFinalize(this);
			}

			protected virtual void Dispose(bool disposing)
			{
			}

			public string Udn { get { throw new NotImplementedException(); } }

			public string MacAddress { get { throw new NotImplementedException(); } }

			public string ProductId { get { throw new NotImplementedException(); } }

			public IEnumerable<string> Attributes { get { throw new NotImplementedException(); } }

			public bool IsMain { get { throw new NotImplementedException(); } }

			public bool IsFallback { get { throw new NotImplementedException(); } }

			public bool SupportsUpdate { get { throw new NotImplementedException(); } }

			public bool SupportsConfiguration { get { throw new NotImplementedException(); } }

			public bool SupportsZones { get { throw new NotImplementedException(); } }

			public ohOs.Topology.Updates.IProxyUpdate ProxyUpdate { get { throw new NotImplementedException(); } }

			public IProxyPrivacy ProxyPrivacy { get { throw new NotImplementedException(); } }

			public IProxyVolkano ProxyVolkano { get { throw new NotImplementedException(); } }

			public IProxyProduct ProxyProduct { get { throw new NotImplementedException(); } }

			public IProxyConfigApp ProxyConfigApp { get { throw new NotImplementedException(); } }

			public IProxyZones ProxyZones { get { throw new NotImplementedException(); } }

			public Task SubscriptionTask { get { throw new NotImplementedException(); } }
		}
	}
}
