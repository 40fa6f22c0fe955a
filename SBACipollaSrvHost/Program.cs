using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using CipollaServiceLibrary;
using EPNetUtils.Helper.Log;

namespace SBACipollaSrvHost
{
    /// <summary>
    /// Hosts CipollaRoot for front ends and Cipolla for blades at the addresses their clients use,
    /// until the process is stopped.
    /// </summary>
    public static class Program
    {
        public static ServiceHost[] Open()
        {
            ServiceHost root = new ServiceHost(typeof(CipollaRoot));
            root.AddServiceEndpoint(typeof(ICipollaRoot), Binding(), CipollaDefs.Address("CipollaRoot"));
            root.Open();
            ServiceHost blades = new ServiceHost(typeof(Cipolla));
            blades.AddServiceEndpoint(typeof(ICipolla), Binding(), CipollaDefs.Address("Cipolla"));
            blades.Open();
            return new ServiceHost[] { root, blades };
        }

        /// <summary>
        /// The clients' binding; under Mono with the element that lets two-way callbacks get their
        /// replies.
        /// </summary>
        private static Binding Binding()
        {
            if (CipollaDefs.NamedPipes)
            {
                return CipollaDefs.CreateBinding();
            }
            CustomBinding binding = new CustomBinding(CipollaDefs.CreateBinding()) { ReceiveTimeout = TimeSpan.MaxValue };
            binding.Elements.Insert(0, new CallbackReplyBindingElement());
            return binding;
        }

        static void Main()
        {
            Loghelper.CreateInstance(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SBACipollaSrvHost.log.xml"));
            Open();
            Console.WriteLine("Cipolla broker listening at {0} and {1}", CipollaDefs.Address("CipollaRoot"), CipollaDefs.Address("Cipolla"));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
