/*
 * Service location for the app through a static registry keyed by service type. Each register call
 * appends a Registration to that type's list. Resolve takes the last registration, while
 * ResolveAll builds every one in order. A singleton registration caches its object on the
 * Registration itself after the first Build. Construct picks a constructor by reflection and
 * resolves its parameters through Resolve. RegisterContainer has to run before anything resolves
 * the interfaces it registers, because an interface with no registration throws on Resolve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TalveTro.Core.Factory;
using TalveTro.Core.Interfaces;
using TalveTro.Descifrar;
using TalveTro.Service;
using TalveTro.Infrastructure.Services;
using TalveTro.Service.Contracts;
using TalveTro.Service.Services;

namespace TalveTro.Infrastructure
{
    /// <summary>
    /// The app's dependency container. A service resolves to its latest registration: a given
    /// instance, a singleton built on first use, or a new object each time. A concrete type that
    /// was never registered is built each time through its constructor with the most parameters
    /// that can all be resolved.
    /// </summary>
    public static class ComponentRegister
    {
        /// <summary>
        /// A registration is transient when IsSingleton is false. A singleton's Instance is either
        /// given up front or filled by the first Build, and is then shared by every later resolve.
        /// </summary>
        private sealed class Registration
        {
            public Type Implementation;
            public bool IsSingleton;
            public object Instance;
        }

        private static readonly object Sync = new object();
        /// <summary>
        /// Each service keeps all of its registrations in order rather than replacing the old one,
        /// which is what lets ResolveAll return them all. Sync guards both the dictionary and the
        /// lists.
        /// </summary>
        private static readonly Dictionary<Type, List<Registration>> Registrations = new Dictionary<Type, List<Registration>>();

        /// <summary>Registers the layers' own services; the app adds its view models after this.</summary>
        public static void RegisterContainer()
        {
            // The logger is registered first and created right here, so Serilog is set up before
            // any later service is built.
            RegisterInstance<ILogger>(new Logger());
            RegisterTypeSingleton<IOAuth2BaseURLProvider, OAuth2BaseURLProvider>();
            RegisterTypeSingleton<ICachingService, CachingService>();
            // A concrete type registered to itself becomes a singleton; if it were left
            // unregistered, it would be built anew on each resolve.
            RegisterTypeSingleton<SettingsProvider, SettingsProvider>();
            RegisterTypeSingleton<AunthenticationManagerFactory, AunthenticationManagerFactory>();
            RegisterTypeSingleton<IDialerToServerService, DialerToServerService>();
            RegisterTypeSingleton<IDashboardNotificationsService, DashboardNotificationsService>();
            RegisterTypeSingleton<IAtomService, AtomService>();
        }

        public static void RegisterInstance<T>(T instance)
        {
            // With a null instance, Implementation falls back to T and Instance stays empty. The
            // first Build then tries to construct T itself, which fails when T is an interface.
            Add(typeof(T), new Registration { Implementation = instance?.GetType() ?? typeof(T), IsSingleton = true, Instance = instance });
        }

        public static void RegisterType<TFrom, TTo>() where TTo : TFrom
        {
            Add(typeof(TFrom), new Registration { Implementation = typeof(TTo) });
        }

        public static void RegisterTypeSingleton<TFrom, TTo>() where TTo : TFrom
        {
            Add(typeof(TFrom), new Registration { Implementation = typeof(TTo), IsSingleton = true });
        }

        public static T Resolve<T>()
        {
            return (T)Resolve(typeof(T), null);
        }

        public static object Resolve(Type service, string key)
        {
            Registration registration;
            lock (Sync)
            {
                // The last registration wins. Registering ILogger twice makes Resolve return the
                // second one, while ResolveAll still yields both.
                registration = Registrations.TryGetValue(service, out var list) ? list.Last() : null;
            }
            // Building happens after Sync is released, so a constructor that resolves its own
            // dependencies does not hold the registry lock while it runs.
            if (registration != null)
            {
                return Build(registration);
            }
            // Only concrete types are built without a registration, and such a type gets a new
            // object on every call, never a shared one.
            if (service.IsAbstract || service.IsInterface)
            {
                throw new InvalidOperationException($"No implementation of {service.FullName} is registered.");
            }
            return Construct(service);
        }

        /// <summary>Every registration of the service, in registration order.</summary>
        public static IEnumerable<object> ResolveAll(Type service)
        {
            List<Registration> list;
            lock (Sync)
            {
                // The list is copied under the lock and built after it, so a registration added
                // meanwhile cannot disturb the enumeration.
                list = Registrations.TryGetValue(service, out var found) ? found.ToList() : new List<Registration>();
            }
            return list.Select(Build).ToList();
        }

        /// <summary>Fills the instance's public settable properties of registered service types that are still null.</summary>
        public static void BuildUp(object instance)
        {
            if (instance == null)
            {
                return;
            }
            foreach (PropertyInfo property in instance.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // A property qualifies only when it is public, is not an indexer and has a public
                // setter. Its exact type must also have a registration, so a concrete type that
                // Resolve could build unregistered is skipped. A property that already holds a
                // value is kept.
                if (property.CanRead && property.CanWrite && property.GetSetMethod() != null && property.GetIndexParameters().Length == 0
                    && IsRegistered(property.PropertyType) && property.GetValue(instance) == null)
                {
                    property.SetValue(instance, Resolve(property.PropertyType, null));
                }
            }
        }

        private static bool IsRegistered(Type type)
        {
            lock (Sync)
            {
                return Registrations.ContainsKey(type);
            }
        }

        private static void Add(Type service, Registration registration)
        {
            lock (Sync)
            {
                if (!Registrations.TryGetValue(service, out var list))
                {
                    // The first registration of a service creates its list; later ones append to
                    // it.
                    Registrations[service] = list = new List<Registration>();
                }
                list.Add(registration);
            }
        }

        private static object Build(Registration registration)
        {
            if (!registration.IsSingleton)
            {
                return Construct(registration.Implementation);
            }
            // Locking the registration itself means two threads racing on a fresh singleton build
            // it once; the second thread finds the stored Instance.
            lock (registration)
            {
                return registration.Instance ??= Construct(registration.Implementation);
            }
        }

        private static object Construct(Type type)
        {
            // Public constructors are tried from the most parameters to the fewest. For example,
            // given constructors (ILogger, string) and (ILogger), the first is skipped because
            // string is not resolvable, and the second is used.
            foreach (ConstructorInfo constructor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                ParameterInfo[] parameters = constructor.GetParameters();
                // CanResolve checks each parameter type only one level deep. A concrete parameter
                // whose own constructors cannot be satisfied therefore makes the nested Construct
                // throw, instead of moving on to the next candidate.
                if (parameters.All(p => CanResolve(p.ParameterType)))
                {
                    return constructor.Invoke(parameters.Select(p => Resolve(p.ParameterType, null)).ToArray());
                }
            }
            throw new InvalidOperationException($"{type.FullName} has no constructor whose parameters can all be resolved.");
        }

        private static bool CanResolve(Type type)
        {
            // A type counts as resolvable when it is registered, or when it is a non-abstract
            // class other than string. Interfaces, structs, enums and primitives all need a
            // registration.
            return IsRegistered(type) || (type.IsClass && !type.IsAbstract && !type.IsPrimitive && type != typeof(string));
        }
    }
}
