using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Microsoft.Shell
{
    /// <summary>
    /// Window message ids for NativeMethods.MessageHandler. The application hooks no window
    /// messages, so only the type is needed.
    /// </summary>
    public enum WM
    {
        NULL = 0x0000,
    }

    /// <summary>
    /// Keeps one instance of the application per user. The first instance owns the mutex
    /// Global\{uniqueName}{UserName} (the updater service waits on it) and listens on an IPC
    /// channel; a later instance hands its command line to the first one and is told to exit.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private const string ChannelNameSuffix = ":SingleInstanceIPCChannel";
        private const string RemoteServiceName = "SingleInstanceApplicationService";

        private static Mutex singleInstanceMutex;
        private static bool ownsMutex;
        private static IpcServerChannel channel;

        /// <summary>
        /// True for the first instance. Otherwise the command line has been handed to the first
        /// instance and the caller should exit.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            string applicationIdentifier = uniqueName + Environment.UserName;
            string channelName = applicationIdentifier + ChannelNameSuffix;

            singleInstanceMutex = new Mutex(true, @"Global\" + applicationIdentifier, out ownsMutex);
            if (ownsMutex)
            {
                CreateRemoteService(channelName);
            }
            else
            {
                SignalFirstInstance(channelName, new List<string>(Environment.GetCommandLineArgs()));
            }
            return ownsMutex;
        }

        /// <summary>
        /// Releases the mutex and the IPC channel. Must run on the thread that called
        /// InitializeAsFirstInstance (the UI thread), which owns the mutex.
        /// </summary>
        public static void Cleanup()
        {
            if (singleInstanceMutex != null)
            {
                if (ownsMutex)
                {
                    singleInstanceMutex.ReleaseMutex();
                    ownsMutex = false;
                }
                singleInstanceMutex.Close();
                singleInstanceMutex = null;
            }
            if (channel != null)
            {
                ChannelServices.UnregisterChannel(channel);
                channel = null;
            }
        }

        private static void CreateRemoteService(string channelName)
        {
            var serverProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
            IDictionary props = new Dictionary<string, string>
            {
                ["name"] = channelName,
                ["portName"] = channelName,
                ["exclusiveAddressUse"] = "false",
            };
            channel = new IpcServerChannel(props, serverProvider);
            ChannelServices.RegisterChannel(channel, true);
            RemotingServices.Marshal(new IPCRemoteService(), RemoteServiceName);
        }

        private static void SignalFirstInstance(string channelName, IList<string> args)
        {
            var secondInstanceChannel = new IpcClientChannel();
            ChannelServices.RegisterChannel(secondInstanceChannel, true);
            var firstInstance = (IPCRemoteService)RemotingServices.Connect(typeof(IPCRemoteService), "ipc://" + channelName + "/" + RemoteServiceName);
            firstInstance.InvokeFirstInstance(args);
        }

        private class IPCRemoteService : MarshalByRefObject
        {
            /// <summary>
            /// Runs in the first instance on a remoting thread; the arguments are passed on to the
            /// application on its UI thread.
            /// </summary>
            public void InvokeFirstInstance(IList<string> args)
            {
                Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    (Application.Current as TApplication)?.SignalExternalCommandLineArgs(args);
                }));
            }

            /// <summary>
            /// The service lives as long as the application; no lease expires it.
            /// </summary>
            public override object InitializeLifetimeService()
            {
                return null;
            }
        }
    }
}
