// Stand-in for MvvmCross's IoC (MvvmCross.Platform.Mvx and MvxSimpleIoCContainer): types, singletons
// and lazily built singletons by interface; construction resolves the widest constructor's parameters.
using System;
using System.Collections.Generic;
using System.Linq;
using MvvmCross.Platform.IoC;

namespace MvvmCross.Platform.IoC
{
    public class MvxIoCResolveException : Exception
    {
        public MvxIoCResolveException(string message) : base(message)
        {
        }
    }

    public class MvxSimpleIoCContainer
    {
        private readonly Dictionary<Type, Func<object>> iResolvers = new Dictionary<Type, Func<object>>();

        public static MvxSimpleIoCContainer Instance { get; private set; } = new MvxSimpleIoCContainer();

        /// <summary>
        /// Starts again with an empty container.
        /// </summary>
        public static MvxSimpleIoCContainer Initialize()
        {
            // Each call builds a new container and drops every registration, unlike MvvmCross,
            // whose Initialize returns the container already set up when there is one. Here
            // Instance also exists before Initialize is ever called.
            Instance = new MvxSimpleIoCContainer();
            return Instance;
        }

        public void RegisterType(Type aInterface, Type aType)
        {
            Set(aInterface, () => IoCConstruct(aType));
        }

        public void RegisterSingleton(Type aInterface, object aInstance)
        {
            Set(aInterface, () => aInstance);
        }

        public void RegisterSingleton(Type aInterface, Func<object> aFactory)
        {
            var instance = new Lazy<object>(aFactory);
            Set(aInterface, () => instance.Value);
        }

        public bool CanResolve(Type aType)
        {
            lock (iResolvers)
            {
                return iResolvers.ContainsKey(aType);
            }
        }

        public bool TryResolve(Type aType, out object aResolved)
        {
            Func<object> resolver;
            lock (iResolvers)
            {
                iResolvers.TryGetValue(aType, out resolver);
            }
            aResolved = resolver?.Invoke();
            return resolver != null;
        }

        public object Resolve(Type aType)
        {
            if (!TryResolve(aType, out object resolved))
            {
                throw new MvxIoCResolveException("Failed to resolve type " + aType.FullName);
            }
            return resolved;
        }

        public object IoCConstruct(Type aType)
        {
            var constructor = aType.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
            if (constructor == null)
            {
                throw new MvxIoCResolveException("No public constructor for " + aType.FullName);
            }
            return constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
        }

        private void Set(Type aInterface, Func<object> aResolver)
        {
            lock (iResolvers)
            {
                iResolvers[aInterface] = aResolver;
            }
        }
    }
}

namespace MvvmCross.Platform
{
    public static class Mvx
    {
        public static void RegisterType<TInterface, TType>() where TInterface : class where TType : class, TInterface
        {
            MvxSimpleIoCContainer.Instance.RegisterType(typeof(TInterface), typeof(TType));
        }

        public static void RegisterSingleton<TInterface>(TInterface aInstance) where TInterface : class
        {
            MvxSimpleIoCContainer.Instance.RegisterSingleton(typeof(TInterface), aInstance);
        }

        /// <summary>
        /// The factory runs once, on the first resolve.
        /// </summary>
        public static void RegisterSingleton<TInterface>(Func<TInterface> aFactory) where TInterface : class
        {
            MvxSimpleIoCContainer.Instance.RegisterSingleton(typeof(TInterface), () => aFactory());
        }

        public static T Resolve<T>() where T : class
        {
            return (T)MvxSimpleIoCContainer.Instance.Resolve(typeof(T));
        }

        public static bool TryResolve<T>(out T aResolved) where T : class
        {
            var found = MvxSimpleIoCContainer.Instance.TryResolve(typeof(T), out object resolved);
            aResolved = resolved as T;
            return found;
        }

        public static bool CanResolve<T>() where T : class
        {
            return MvxSimpleIoCContainer.Instance.CanResolve(typeof(T));
        }
    }
}
