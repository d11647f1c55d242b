// Stand-in for WPF's PresentationFramework (System.Windows.Application), which Mono does not have: without it the
// add-in's start fails with FileNotFoundException at Startup.PrepExceptionHandlers. Only Application.Current and its
// DispatcherUnhandledException event, which hands on to the current thread's Dispatcher from Mono's WindowsBase.
using System.Reflection;
using System.Windows.Threading;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows
{
    public class Application
    {
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

        /// <summary>The host program's application object, made on the first thread that asks (the host's UI thread).</summary>
        public static Application Current { get; } = new Application();

        public event DispatcherUnhandledExceptionEventHandler DispatcherUnhandledException
        {
            add => _dispatcher.UnhandledException += value;
            remove => _dispatcher.UnhandledException -= value;
        }
    }
}
