// Stand-in for CyreTro.Net.ControlPoint, the control-point side of a device's services: the proxy
// base that generated proxies extend, asynchronous actions completed through a handle, the
// synchronous wrapper, and the error an action reports. A CpDevice here hands each action to an
// in-process DeviceService, which plays the service of a player on the network.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace CyreTro.Net.ControlPoint
{
    public delegate void CallbackAsyncComplete(IntPtr aAsyncHandle);

    /// <summary>
    /// An action failed on the device; Code is the service's error code.
    /// </summary>
    public class ProxyError : Exception
    {
        public ProxyError(uint aCode, string aDescription)
            : base(string.Format("{0}: {1}", aCode, aDescription))
        {
            Code = aCode;
            Description = aDescription;
        }

        public uint Code { get; private set; }

        public string Description { get; private set; }
    }

    /// <summary>
    /// Runs an asynchronous action to its end for a caller that blocks: pass AsyncComplete() to the
    /// Begin call, then Wait() and ReportError().
    /// </summary>
    public abstract class SyncProxyAction
    {
        private readonly ManualResetEventSlim iDone = new ManualResetEventSlim(false);
        private ProxyError iError;

        public CallbackAsyncComplete AsyncComplete()
        {
            return Complete;
        }

        public void Wait()
        {
            iDone.Wait();
        }

        public void ReportError()
        {
            if (iError != null)
            {
                throw iError;
            }
        }

        protected abstract void CompleteRequest(IntPtr aAsyncHandle);

        private void Complete(IntPtr aAsyncHandle)
        {
            try
            {
                CompleteRequest(aAsyncHandle);
            }
            catch (ProxyError e)
            {
                iError = e;
            }
            iDone.Set();
        }
    }

    /// <summary>
    /// One call of an action: the service sets its outputs or reports an error.
    /// </summary>
    public class Invocation
    {
        private readonly Dictionary<string, string> iOutputs = new Dictionary<string, string>();
        private ProxyError iError;

        internal Invocation(string aAction)
        {
            Action = aAction;
        }

        public string Action { get; private set; }

        public void SetOutput(string aName, string aValue)
        {
            iOutputs[aName] = aValue;
        }

        public void ReportError(uint aCode, string aDescription)
        {
            iError = new ProxyError(aCode, aDescription);
        }

        public string OutputString(string aName)
        {
            string value;
            if (!iOutputs.TryGetValue(aName, out value))
            {
                throw new ProxyError(501, "Action Failed: no output " + aName);
            }
            return value;
        }

        internal void ThrowIfError()
        {
            if (iError != null)
            {
                throw iError;
            }
        }
    }

    /// <summary>
    /// The device's side of one service, in this process: each enabled action is answered by its handler.
    /// </summary>
    public abstract class DeviceService
    {
        private readonly Dictionary<string, Action<Invocation>> iActions = new Dictionary<string, Action<Invocation>>();

        protected DeviceService(string aDomain, string aType, uint aVersion)
        {
            Domain = aDomain;
            Type = aType;
            Version = aVersion;
        }

        public string Domain { get; private set; }

        public string Type { get; private set; }

        public uint Version { get; private set; }

        protected void EnableAction(string aName, Action<Invocation> aHandler)
        {
            iActions[aName] = aHandler;
        }

        internal void Invoke(Invocation aInvocation)
        {
            Action<Invocation> handler;
            if (!iActions.TryGetValue(aInvocation.Action, out handler))
            {
                aInvocation.ReportError(401, "Invalid Action");
                return;
            }
            try
            {
                handler(aInvocation);
            }
            catch (Exception e)
            {
                aInvocation.ReportError(501, "Action Failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// A device as the control point sees it, with the services it offers.
    /// </summary>
    public class CpDevice
    {
        private readonly List<DeviceService> iServices;

        public CpDevice(params DeviceService[] aServices)
        {
            iServices = aServices.ToList();
        }

        // A service of a version serves proxies of that version and older ones.
        internal DeviceService Service(string aDomain, string aType, uint aVersion)
        {
            return iServices.FirstOrDefault(s => s.Domain == aDomain && s.Type == aType && s.Version >= aVersion);
        }
    }

    /// <summary>
    /// Base of the generated proxies: invokes an action on the device's service off the caller's
    /// thread and hands the result to the callback as a handle, valid only during the callback.
    /// </summary>
    public class CpProxy : IDisposable
    {
        private readonly DeviceService iService;
        private bool iDisposed;

        protected CpProxy(string aDomain, string aType, uint aVersion, CpDevice aDevice)
        {
            iService = aDevice.Service(aDomain, aType, aVersion);
        }

        protected void InvokeAction(string aAction, CallbackAsyncComplete aCallback)
        {
            if (iDisposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
            var invocation = new Invocation(aAction);
            Task.Run(() =>
            {
                if (iService == null)
                {
                    invocation.ReportError(404, "Service not found");
                }
                else
                {
                    iService.Invoke(invocation);
                }
                var handle = GCHandle.Alloc(invocation);
                try
                {
                    aCallback(GCHandle.ToIntPtr(handle));
                }
                finally
                {
                    handle.Free();
                }
            });
        }

        // Throws the action's ProxyError, if any.
        protected static Invocation EndInvocation(IntPtr aAsyncHandle)
        {
            var invocation = (Invocation)GCHandle.FromIntPtr(aAsyncHandle).Target;
            invocation.ThrowIfError();
            return invocation;
        }

        public virtual void Dispose()
        {
            iDisposed = true;
        }
    }
}
