// Stand-in for the Mono.Nat UPnP library and the router it talks to. The served Mono.Nat has
// only asynchronous calls and a read-only Description, and these machines have no UPnP router.
// Discovery finds one router that keeps its port mappings in memory and sends nothing on the
// network. Only the members that AirComixServerTool calls are here.
using System;
using System.Collections.Generic;

namespace Mono.Nat
{
    public enum Protocol
    {
        Tcp
    }

    public class Mapping
    {
        public Mapping(Protocol protocol, int privatePort, int publicPort)
        {
            this.protocol = protocol;
            this.privatePort = privatePort;
            PublicPort = publicPort;
        }

        internal readonly Protocol protocol;
        internal readonly int privatePort;
        public int PublicPort { get; private set; }
        public string Description { get; set; }
    }

    public interface INatDevice
    {
        Mapping GetSpecificMapping(Protocol protocol, int publicPort);
        void DeletePortMap(Mapping mapping);
        void CreatePortMap(Mapping mapping);
    }

    public class DeviceEventArgs : EventArgs
    {
        public DeviceEventArgs(INatDevice device)
        {
            Device = device;
        }

        public INatDevice Device { get; private set; }
    }

    public static class NatUtility
    {
        static readonly INatDevice router = new MemoryRouter();

        public static event EventHandler<DeviceEventArgs> DeviceFound;

        public static void StartDiscovery()
        {
            var handler = DeviceFound;
            if (handler != null)
                handler(null, new DeviceEventArgs(router));
        }
    }

    class MemoryRouter : INatDevice
    {
        readonly Dictionary<string, Mapping> mappings = new Dictionary<string, Mapping>();

        static string Key(Protocol protocol, int publicPort)
        {
            return protocol + ":" + publicPort;
        }

        public Mapping GetSpecificMapping(Protocol protocol, int publicPort)
        {
            lock (mappings)
            {
                Mapping mapping;
                if (mappings.TryGetValue(Key(protocol, publicPort), out mapping))
                    return mapping;
                return new Mapping(protocol, -1, -1);
            }
        }

        public void DeletePortMap(Mapping mapping)
        {
            lock (mappings)
            {
                if (mappings.Remove(Key(mapping.protocol, mapping.PublicPort)))
                    Console.WriteLine("UPnP: deleted {0} port {1}", mapping.protocol, mapping.PublicPort);
            }
        }

        public void CreatePortMap(Mapping mapping)
        {
            lock (mappings)
            {
                mappings[Key(mapping.protocol, mapping.PublicPort)] = mapping;
                Console.WriteLine("UPnP: mapped {0} port {1} to {2} ({3})", mapping.protocol, mapping.PublicPort, mapping.privatePort, mapping.Description);
            }
        }
    }
}
