/*
 * Holds one named device setting and reads or writes it through a config-app proxy, keeping both a
 * cached copy and a watchable copy of the value. Subclasses supply parsing, validation, comparison
 * and a hook for proxy changes. CommitChange compares and validates before sending the value as
 * text, and RefreshCurrentValue parses the text the proxy returns. Each proxy change cancels the
 * token source shared by pending continuations, replaces it and starts a fresh read. Watchable
 * updates are posted to the watchable thread, while the cached copy is written directly from the
 * continuation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ohLog;
using CyreTro.Os.App;

namespace teldaBex.DeviceConfiguration.ConfigurationValues
{
    internal abstract class ConfigurationValueBase<T> : IConfigurationValueInternal<T>
    {
        protected readonly ILog log;
        protected readonly IWatchableThread thread;
        protected readonly DisposeHandler disposeHandler;

        private readonly Watchable<bool> watchableRequiresReboot;
        private bool disposed;
        /// <summary>
        /// Cached value used by CommitChange for the unchanged check; it changes immediately, ahead
        /// of the watchable.
        /// </summary>
        private T currentValue;
        private IProxyConfigApp proxyConfigApp;
        private Watchable<T> watchableCurrentValue;
        /// <summary>
        /// Replaced on every proxy change, so continuations started against the previous proxy are
        /// cancelled.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        protected abstract void OnProxyUpdated(IProxyConfigApp newProxy);
        protected abstract T ParseValue(string value);
        protected abstract bool Validate(T newValue);
        protected abstract bool DiffValues(T currentValue, T newValue);

        public ConfigurationValueBase(string keyId, IWatchableThread thread, ILog log, T initialValue)
        {
            this.log = log;
            this.thread = thread;

            SettingKey = keyId;
            
            disposeHandler = new DisposeHandler();
            cancellationTokenSource = new CancellationTokenSource();

            watchableRequiresReboot = new Watchable<bool>(this.thread, nameof(RequiresReboot), false);
            
            currentValue = initialValue;
            watchableCurrentValue = new Watchable<T>(this.thread, nameof(CurrentValue), initialValue);
        }

        public string SettingKey { get; private set; }

        public IWatchable<T> CurrentValue => watchableCurrentValue;

        public IWatchable<bool> RequiresReboot => watchableRequiresReboot;

        /// <summary>
        /// Failed preconditions come back as faulted tasks rather than thrown exceptions. A
        /// successful read is parsed, stored and yields true. A faulted read is logged and yields
        /// false.
        /// </summary>
        public Task<bool> RefreshCurrentValue()
        {
            if (disposed)
            {
                return Task.FromException<bool>(new ObjectDisposedException("Attempting to refresh value for '" + SettingKey + "' after this has been disposed."));
            }
            
            if (proxyConfigApp == null)
            {
                return Task.FromException<bool>(new ProxyNotPresentException("Attempting to refresh value for '" + SettingKey + "' without a proxy"));
            }
            
            return proxyConfigApp.GetValue(SettingKey).ContinueWith(t =>
            {
                // Stays false unless disposeHandler lets the body run and the read succeeded.
                var wasSuccess = false;
                disposeHandler.WhenNotDisposed(() =>
                {
                    if (t.IsFaulted)
                    {
                        var ex = t.Exception.GetBaseException();
                        log.With(nameof(ConfigurationValueBase<T>), "RefreshCurrentValue~" + SettingKey).Write("Failed to get value from service.", ex);
                        return;
                    }

                    var newValue = ParseValue(t.Result);
                    SetCurrentValue(newValue);
                    wasSuccess = true;
                });

                return wasSuccess;
            }, cancellationTokenSource.Token, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
        }
        
        /// <summary>
        /// Checks run in order: disposed, no proxy, unchanged, invalid, each producing a faulted
        /// task with its own exception type. For example, committing the cached value fails with
        /// ValueUnchangedException without contacting the proxy.
        /// </summary>
        public Task<bool> CommitChange(T newValue)
        {
            if (disposed)
            {
                return Task.FromException<bool>(new ObjectDisposedException("Attempting to commit value for '" + SettingKey + "' after this has been disposed."));
            }
            
            if (proxyConfigApp == null)
            {
                return Task.FromException<bool>(new ProxyNotPresentException("Attempting to commit value for '" + SettingKey + "' without a proxy"));
            }

            // DiffValues returns true when the values differ, so false means there is nothing to
            // send.
            if (!DiffValues(currentValue, newValue))
            {
                return Task.FromException<bool>(new ValueUnchangedException("New value for '" + SettingKey + "' matches current value"));
            }
                        
            if (!Validate(newValue))
            {
                return Task.FromException<bool>(new InvalidValueException($"New value ('{newValue}') for '{SettingKey}' is invalid"));
            }

            // The value travels as its ToString text, and a later refresh reads it back through
            // ParseValue.
            return proxyConfigApp.SetValue(SettingKey, newValue.ToString())
                                 .ContinueWith(t =>
            {
                // A cancelled or failed write returns false and leaves the cached value unchanged;
                // only success stores newValue.
                if (t.IsCanceled)
                {
                    return false;
                }

                if (t.IsFaulted)
                {
                    var ex = t.Exception.GetBaseException();
                    log.With(nameof(ConfigurationValueBase<T>), "RefreshCurrentValue~" + SettingKey)
                       .Write("Failed to set new value.", ex);
                    return false;
                }

                SetCurrentValue(newValue);
                return true;

            }, cancellationTokenSource.Token);
        }

        /// <summary>
        /// Passing the same proxy again does nothing. On a change, pending work is cancelled before
        /// the subclass hook runs. A non-null proxy triggers a refresh whose task is not awaited,
        /// while null only cancels.
        /// </summary>
        public void UpdateProxy(IProxyConfigApp newProxy)
        {
            if (proxyConfigApp != newProxy)
            {
                proxyConfigApp = newProxy;
                if (cancellationTokenSource != null)
                {
                    cancellationTokenSource.Cancel();
                    cancellationTokenSource.Dispose();
                }

                cancellationTokenSource = new CancellationTokenSource();

                OnProxyUpdated(proxyConfigApp);

                if (proxyConfigApp != null)
                {
                    RefreshCurrentValue();
                }
            }
        }
        
        /// <summary>
        /// Falls back to a never-cancelled token when no source exists.
        /// </summary>
        protected CancellationToken CancellationToken => cancellationTokenSource == null ? new CancellationToken(false) : cancellationTokenSource.Token;

        /// <summary>
        /// Unlike the value methods, a failed key fetch is logged and rethrown, so the returned
        /// task faults.
        /// </summary>
        protected Task<IEnumerable<IConfigurationKeyValue>> GetKeys()
        {
            if (disposed)
            {
                return Task.FromException<IEnumerable<IConfigurationKeyValue>>(new ObjectDisposedException("Attempting to fetch keys after this has been disposed."));
            }
            
            if (proxyConfigApp == null)
            {
                return Task.FromException<IEnumerable<IConfigurationKeyValue>>(new ProxyNotPresentException("Attempting to fetch keys without a proxy"));
            }

            return proxyConfigApp.GetKeys().ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    var ex = t.Exception.GetBaseException();
                    log.With(nameof(ConfigurationValueBase<T>), "GetKeys~" + SettingKey)
                       .Write("Failed to fetch configuration keys.", ex);
                    
                    throw ex;
                }
                
                return t.Result;
            }, cancellationTokenSource.Token, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
        }

        /// <summary>
        /// Posted to the watchable thread and dropped once disposeHandler is disposed.
        /// </summary>
        protected void UpdateRequiresReboot(bool requiresReboot)
        {
            thread.ScheduleWhenNotDisposed(disposeHandler, () =>
            {
                watchableRequiresReboot.Update(requiresReboot);
            });
        }

        private void SetCurrentValue(T value)
        {
            currentValue = value;
            
            thread.ScheduleWhenNotDisposed(disposeHandler, () =>
            {
                watchableCurrentValue.Update(value);
            });
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag is set first so later public calls fail with ObjectDisposedException. Clearing
        /// the proxy and cancelling the token stop any refresh or commit still pending.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !disposed)
            {
                disposed = true;
                
                disposeHandler.Dispose();

                proxyConfigApp = null;

                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();

                watchableCurrentValue.Dispose();
                watchableRequiresReboot.Dispose();
            }
        }
    }
}
