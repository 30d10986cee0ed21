// Stand-in for NativeWifi, the managed wrapper of the Windows WLAN service (a Windows host
// service). The setting NATIVEWIFI_INTERFACES (an environment variable) names the network
// interfaces that count as Wi-Fi, as "interface=profile" pairs separated by ';'. Each is
// Connected to that profile while the interface is up; an empty setting lists none.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace NativeWifi
{
    /// <summary>
    /// Interfaces are rebuilt from the setting on each read; a pair without '=' uses the interface
    /// name as its profile, a name matching no local network interface reads as Disconnected, and
    /// NotReady is never given.
    /// </summary>
    public static class Wlan
    {
        public enum WlanInterfaceState
        {
            NotReady,
            Connected,
            Disconnected,
        }

        public struct WlanConnectionAttributes
        {
            public string profileName;
        }

        public struct WlanNotificationData
        {
        }

        public struct WlanConnectionNotificationData
        {
        }
    }

    public class WlanClient
    {
        public const string InterfacesSetting = "NATIVEWIFI_INTERFACES";

        public class WlanInterface
        {
            private readonly string m_Profile;

            internal WlanInterface(string interfaceName, string profile)
            {
                m_Profile = profile;
                NetworkInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == interfaceName);
            }

            public NetworkInterface NetworkInterface { get; private set; }

            public Wlan.WlanInterfaceState InterfaceState
            {
                get
                {
                    return NetworkInterface != null && NetworkInterface.OperationalStatus != OperationalStatus.Down
                        ? Wlan.WlanInterfaceState.Connected : Wlan.WlanInterfaceState.Disconnected;
                }
            }

            public Wlan.WlanConnectionAttributes CurrentConnection
            {
                get
                {
                    if (InterfaceState != Wlan.WlanInterfaceState.Connected)
                        throw new InvalidOperationException("The interface is not connected.");
                    return new Wlan.WlanConnectionAttributes { profileName = m_Profile };
                }
            }
        }

        public WlanInterface[] Interfaces
        {
            get
            {
                List<WlanInterface> interfaces = new List<WlanInterface>();
                string setting = Environment.GetEnvironmentVariable(InterfacesSetting) ?? "";
                foreach (string pair in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = pair.Split(new[] { '=' }, 2);
                    interfaces.Add(new WlanInterface(parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : parts[0].Trim()));
                }
                return interfaces.ToArray();
            }
        }
    }
}
