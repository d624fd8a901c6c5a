/*
 * Tracks one device that may be seen both as a local product and as a cloud-associated device, and
 * publishes its cloud association state and connection status as watchables. Setting Product
 * subscribes, for products with the Cloud attribute, to a cloud proxy whose association and
 * connection watchers feed the state. Setting AssociatedDevice records the cloud-side record. Each
 * change, together with the shared authentication status, recomputes the state through UpdateState
 * and GetCurrentState. Associate and Disassociate work through the proxy, or, when there is none,
 * through the cloud record. They return tasks that complete after the local state has been updated
 * on the thread.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Os.JalleNex.Authentication;
using CyreTro.Os.App;

namespace CyreTro.Os.JalleNex.DeviceAssociation
{
    internal class AssociatedLocalDevice : IAssociatedLocalDevice
    {
        /// <summary>
        /// Milliseconds that a successful Associate keeps reporting ToCurrentUser while the cloud
        /// record has not yet arrived.
        /// </summary>
        private static int kDefaultPendingDelay = 5000;

        private readonly IWatchableThread thread;
        private readonly ohLog.ILog log;

        private IProxyProduct product;
        private IAssociatedDevice associatedDevice;
        private IAuthenticationStatus authStatus;

        /// <summary>
        /// Last association status parsed from the proxy; Unknown is set when a proxy is created
        /// and maps to NotReady.
        /// </summary>
        private EAssociationState cloudProxyAssociationState;

        private bool disposed;
        /// <summary>
        /// Set after a successful Associate and cleared by either setter or by the delay expiring;
        /// it stands in for the cloud record in GetCurrentState.
        /// </summary>
        private bool pendingAssociatedDevice;
                
        private readonly IDisposable authenticationStatusWatcher;
        private IDisposable associationStatusWatcher;
        private IDisposable connectionStatusWatcher;
        private IProxyCloud proxyCloud;
        private CancellationTokenSource cancelSubscribe;

        private string productId;
        private string modelName;
        private string manufacturerName;
        private string productImageUri;
        private readonly Watchable<ECloudAssociationState> watchableState;
        private readonly Watchable<bool> watchableIsConnected;
        private readonly int pendingDelay;

        public AssociatedLocalDevice(IWatchableThread thread, IWatchable<IAuthenticationStatus> authenticationStatus, ohLog.ILog log)
            : this(thread, authenticationStatus, log, kDefaultPendingDelay)
        {
        }
        
        /// <summary>
        /// The pendingDelay parameter lets callers in the same assembly use a different delay from
        /// the default.
        /// </summary>
        internal AssociatedLocalDevice(IWatchableThread thread, IWatchable<IAuthenticationStatus> authenticationStatus, ohLog.ILog log, int pendingDelay)
        {
            this.pendingDelay = pendingDelay;
            this.thread = thread;
            this.log = log;
            this.watchableState = new Watchable<ECloudAssociationState>(thread, "AssociationState", ECloudAssociationState.NotReady);
            this.watchableIsConnected  = new Watchable<bool>(thread, "IsConnected", false);
            // Used as the status until the authentication watcher delivers one.
            authStatus = new AuthenticationStatus();

            // Each authentication change can add or drop ToCurrentUser, so the state is
            // recomputed.
            authenticationStatusWatcher = authenticationStatus.CreateWatcher(status =>
            {
                authStatus = status;

                UpdateState();
            }, SourceLocation.New());
        }


        public IProxyProduct Product
        {
            get
            {
                return product;
            }
            set
            {
                SetProduct(value);
            }
        }

        /// <summary>
        /// Any pending association is cleared and the old product's subscription is released before
        /// the new one is made. ProductId is taken from the new product. The other names keep their
        /// previous values when the product leaves them null, and all of them are kept when Product
        /// is set to null.
        /// </summary>
        private void SetProduct(IProxyProduct value)
        {
            thread.Assert();

            pendingAssociatedDevice = false;

            if (product != null)
            {
                Unsubscribe(product);
            }

            product = value;

            if (product != null)
            {
                Subscribe(product);

                productId = product.ProductId;
                modelName = product.ModelName ?? modelName;
                manufacturerName = product.ManufacturerName ?? manufacturerName;
                productImageUri = product.ProductImageUri ?? productImageUri;
            }

            UpdateState();
        }

        /// <summary>
        /// Expects the previous subscription to be fully released. The CancellationTokenSource is
        /// created even without cloud support because Unsubscribe always cancels and disposes it.
        /// </summary>
        private void Subscribe(IProxyProduct product)
        {
            Do.Assert(cancelSubscribe == null);
            Do.Assert(proxyCloud == null);
            Do.Assert(associationStatusWatcher == null);
            Do.Assert(connectionStatusWatcher == null);

            cancelSubscribe = new CancellationTokenSource();

            if (SupportsCloud)
            {
                // The proxy arrives later through the callback on the thread. The cancellation
                // token lets Unsubscribe signal that the pending creation is no longer wanted.
                product.Device.Create<IProxyCloud>((proxy) =>
                {
                    thread.Assert();

                    proxyCloud = proxy;
                    cloudProxyAssociationState = EAssociationState.Unknown;
                    associationStatusWatcher = proxyCloud.AssociationStatus.CreateWatcher(status =>
                    {
                        
                        // Only strings that parse to an EAssociationState republish the state;
                        // other strings are logged.
                        if (Enum.TryParse(status, out cloudProxyAssociationState))
                        {
                            UpdateState();
                        }
                        else
                        {
                            log.With("AssociatedLocalDevice", "Subscribe").Write("Unrecognised association state: " + status);
                        }
                        
                    }, SourceLocation.New());

                    connectionStatusWatcher = proxyCloud.Connected.CreateWatcher(connected =>
                    {
                        // The connection flag is forwarded directly, and the state is recomputed
                        // since a proxy is now present.
                        watchableIsConnected.Update(connected);

                        UpdateState();
                    }, SourceLocation.New());

                    UpdateState();

                }, cancelSubscribe.Token);

            }
        }

        /// <summary>
        /// Releases everything Subscribe set up, in the reverse of creation order. IsConnected is
        /// forced to false, since there is no longer a proxy to report it.
        /// </summary>
        private void Unsubscribe(IProxyProduct product)
        {
            cancelSubscribe.Cancel();
            cancelSubscribe.Dispose();
            cancelSubscribe = null;

            if (associationStatusWatcher != null)
            {
                associationStatusWatcher.Dispose();
                associationStatusWatcher = null;
            }

            if (connectionStatusWatcher != null)
            {
                connectionStatusWatcher.Dispose();
                connectionStatusWatcher = null;
            }

            if (proxyCloud != null)
            {
                proxyCloud.Dispose();
                proxyCloud = null;
            }

            watchableIsConnected.Update(false);
        }

        public IAssociatedDevice AssociatedDevice
        {
            get
            {
                return associatedDevice;
            }
            set
            {
                SetAssociatedDevice(value);
            }
        }

        /// <summary>
        /// Clears any pending association, because a real record (or its removal) supersedes it.
        /// The product's metadata takes priority: the cloud record only fills in fields while no
        /// product has ever set a ProductId.
        /// </summary>
        private void SetAssociatedDevice(IAssociatedDevice value)
        {
            thread.Assert();

            pendingAssociatedDevice = false;
            associatedDevice = value;

            if (value != null && productId == null)
            {
                // athough laughable this occurs if we are unable to connect to the proxy device.
                productId = associatedDevice.SerialNumber;
                modelName = associatedDevice.ModelName ?? modelName;
                manufacturerName = associatedDevice.ManufacturerName ?? manufacturerName;
                productImageUri = associatedDevice.ProductImageUri ?? productImageUri;
            }

            UpdateState();
        }

        private void UpdateState()
        {
            thread.Assert();

            watchableState.Update(GetCurrentState());
        }

        /// <summary>
        /// With no product the result is always NotPresent, and without the Cloud attribute it is
        /// NotSupported. Without a proxy, or before a status is parsed, it is NotReady. Otherwise
        /// the parsed status maps to its matching flag.
        /// </summary>
        private ECloudAssociationState GetCurrentState()
        {
            if (product != null)
            {
                var supportsCloud = SupportsCloud;

                if (!supportsCloud)
                {
                    return ECloudAssociationState.NotSupported;
                }
                else if (proxyCloud == null)
                {
                    return ECloudAssociationState.NotReady;
                }
                else
                {
                    switch (cloudProxyAssociationState)
                    {
                        case EAssociationState.Unknown:
                            {
                                return ECloudAssociationState.NotReady;
                            }
                        case EAssociationState.Associated:
                            {
                                var result = ECloudAssociationState.Associated;
                                
                                // Example: when the status is Associated, the user is logged in
                                // and the cloud record exists, the result is Associated |
                                // ToCurrentUser; when the user is logged out, it is Associated
                                // alone.
                                if (authStatus.IsLoggedIn)
                                {
                                    if (associatedDevice != null || pendingAssociatedDevice)
                                    {
                                        result |= ECloudAssociationState.ToCurrentUser;
                                    }
                                }

                                return result;
                            }
                        case EAssociationState.NotAssociated:
                            {
                                return ECloudAssociationState.NotAssociated;
                            }
                        case EAssociationState.Unclaimed:
                            {
                                return ECloudAssociationState.Unclaimed;
                            }
                        default:
                            {
                                // this shouldn't happen.
                                throw new InvalidOperationException();
                            }
                    }
                }
            }
            else
            {
                return ECloudAssociationState.NotPresent;
            }
        }

        /// <summary>
        /// False when there is no product or its Attributes is null.
        /// </summary>
        private bool SupportsCloud
        {
            get
            {
                var attributes = product?.Attributes;
                return attributes?.Contains("Cloud") == true;
            }
        }

        public string ModelName
        {
            get { return modelName; }
        }

        public string ManufacturerName
        {
            get { return manufacturerName; }
        }

        public string ProductId
        {
            get { return productId; }
        }

        public string ProductImageUri
        {
            get { return productImageUri; }
        }

        public IWatchable<ECloudAssociationState> AssociationState
        {
            get { return watchableState; }
        }

        public IWatchable<bool> IsConnected
        {
            get { return watchableIsConnected; }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Clearing Product and AssociatedDevice through their setters releases the proxy
        /// subscription and publishes NotPresent. The watchables are disposed last because those
        /// setters still update them; a second Dispose trips the assert.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                thread.Execute(() =>
                {
                    Do.Assert(!disposed);

                    disposed = true;

                    Product = null;
                    AssociatedDevice = null;
                    authenticationStatusWatcher.Dispose();
                    watchableIsConnected.Dispose();
                    watchableState.Dispose();
                });
            }
        }

        public Task Associate()
        {
            return SetAssociated(true);
        }

        public Task Disassociate()
        {
            return SetAssociated(false);
        }

        /// <summary>
        /// Completes the returned task through tcs, and every outcome is resolved on the thread. A
        /// disposed device gives a cancelled task.
        /// </summary>
        private Task SetAssociated(bool associated)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            thread.Schedule(() =>
            {
                if (disposed)
                {
                    tcs.SetCanceled();
                    return;
                }

                if (proxyCloud != null)
                {
                    // invalid token will fail (even if empty)
                    if (string.IsNullOrEmpty(this.authStatus.BearerToken))
                    {
                        tcs.SetException(new InvalidTokenException());
                        return;
                    }
                    
                    // The continuation only resolves failure directly, and any state change is
                    // scheduled back onto the thread before it touches fields.
                    proxyCloud.SetAssociated(authStatus.BearerToken, associated).ContinueWith(t =>
                    {
                        if (t.IsCanceled)
                        {
                            tcs.SetCanceled();
                        }
                        else if (t.IsFaulted)
                        {
                            // Unwraps the AggregateException so callers see the proxy's own
                            // exception.
                            tcs.SetException(t.Exception.InnerException);
                        }
                        else
                        {
                            thread.Schedule(() =>
                            {
                                if (disposed)
                                {
                                    tcs.SetCanceled();
                                    return;
                                }

                                // A successful Associate reports ToCurrentUser before the cloud
                                // record arrives. With the default delay, after 5000 ms the
                                // pending flag is cleared unless the device was disposed
                                // meanwhile. If AssociatedDevice is set before then, the setter
                                // clears the flag and the real record takes over.
                                if (associated)
                                {
                                    // only need to reassociate to current user if we're registering.
                                    pendingAssociatedDevice = true;

                                    // make the UI update.
                                    UpdateState();

                                    // after the delay cancel the pending associated device.
                                    Task.Delay(this.pendingDelay).ContinueWith((task) =>
                                    {
                                        thread.Schedule(() =>
                                        {
                                            if (!disposed)
                                            {
                                                pendingAssociatedDevice = false;
                                                UpdateState();
                                            }
                                        });
                                    });
                                }
                                else
                                {
                                    // A successful Disassociate sets NotAssociated locally and
                                    // clears the cloud record, without waiting for the proxy to
                                    // report the change.
                                    cloudProxyAssociationState = EAssociationState.NotAssociated;
                                    AssociatedDevice = null;

                                    UpdateState();
                                }

                                tcs.SetResult(true);
                            });
                        }
                    });
                }
                else if (associatedDevice != null)
                {
                    // if the device drops off the network, we're unable to subscribe, hence have no proxy. disassociate this old device.
                    // this does mean that if we reset our token during this operation, that it will eventually get disassociated again. ho-hum.
                    associatedDevice.Disassociate().ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            // Here the whole AggregateException is passed on, unlike the proxy
                            // path, which unwraps it.
                            tcs.SetException(t.Exception);
                        }
                        else
                        {
                            thread.Schedule(() =>
                            {
                                if (disposed)
                                {
                                    tcs.SetCanceled();
                                    return;
                                }

                                cloudProxyAssociationState = EAssociationState.NotAssociated;
                                AssociatedDevice = null;

                                UpdateState();

                                tcs.SetResult(true);
                            });
                        }
                    });
                }
                else
                {
                    // this shouldn't happen.
                    tcs.SetException(new InvalidOperationException("SetAssociated cannot be called when device has no subscription to cloud service"));
                }
            });

            // The task completes only when the scheduled work or one of its continuations sets
            // tcs.
            return tcs.Task;
        }
    }
}
