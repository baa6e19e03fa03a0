// Stand-in for Caliburn.Micro 3.x's BootstrapperBase: written from the app's Bootstrapper.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;

namespace Caliburn.Micro
{
    /// <summary>
    /// Starts the framework: Initialize points IoC at GetInstance, GetAllInstances and BuildUp,
    /// then runs Configure. Built with true, it follows the Application's Startup and
    /// Exit events (OnStartup, OnExit).
    /// </summary>
    public abstract class BootstrapperBase
    {
        private readonly bool _useApplication;
        private bool _isInitialized;

        protected BootstrapperBase(bool useApplication = true)
        {
            _useApplication = useApplication;
        }

        public void Initialize()
        {
            if (_isInitialized)
            {
                return;
            }

            _isInitialized = true;
            ViewLocator.Assemblies.AddRange(SelectAssemblies());
            if (_useApplication && Application.Current != null)
            {
                Application.Current.Startup += OnStartup;
                Application.Current.Exit += OnExit;
            }

            IoC.GetInstance = GetInstance;
            IoC.GetAllInstances = GetAllInstances;
            IoC.BuildUp = BuildUp;
            Configure();
        }

        /// <summary>Where subclasses fill their container; nothing to do here.</summary>
        protected virtual void Configure()
        {
        }

        /// <summary>The assemblies views are looked for in: the app's own.</summary>
        protected virtual IEnumerable<Assembly> SelectAssemblies()
        {
            return new[] { GetType().Assembly };
        }

        /// <summary>Without a container, a service is a new instance of its type.</summary>
        protected virtual object GetInstance(Type service, string key)
        {
            return Activator.CreateInstance(service);
        }

        protected virtual IEnumerable<object> GetAllInstances(Type service)
        {
            return new[] { Activator.CreateInstance(service) };
        }

        /// <summary>Where a container injects into an existing instance; none here.</summary>
        protected virtual void BuildUp(object instance)
        {
        }

        protected virtual void OnStartup(object sender, StartupEventArgs e)
        {
        }

        protected virtual void OnExit(object sender, EventArgs e)
        {
        }

        /// <summary>Shows the view model's view as the application's window.</summary>
        protected void DisplayRootViewFor<TViewModel>(IDictionary<string, object> settings = null)
        {
            IoC.Get<IWindowManager>().ShowWindow(IoC.GetInstance(typeof(TViewModel), null), null, settings);
        }
    }
}
