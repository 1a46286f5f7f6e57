using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TravelGallery {

// Adresy IPv4 tego komputera w sieci lokalnej (adres -> opis karty).
public static class NetSetup {

    // Najpierw karty z brama (prawdziwa siec domowa), potem reszta (np. wirtualne). Nigdy null.
    public static List<KeyValuePair<string, string>> Addresses() {
        var first = new List<KeyValuePair<string, string>>();
        var rest = new List<KeyValuePair<string, string>>();
        try {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()) {
                try {
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var ip = ni.GetIPProperties();
                    bool gw = false;
                    foreach (var g in ip.GatewayAddresses)
                        if (g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)) gw = true;
                    string desc = string.IsNullOrEmpty(ni.Description) ? ni.Name : ni.Description;
                    foreach (var u in ip.UnicastAddresses) {
                        var a = u.Address;
                        if (a.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(a)) continue;
                        byte[] b = a.GetAddressBytes();
                        if (b[0] == 169 && b[1] == 254) continue;   // APIPA - brak DHCP, nieosiagalny
                        (gw ? first : rest).Add(new KeyValuePair<string, string>(a.ToString(), desc));
                    }
                } catch { }
            }
        } catch { }
        // Within each group the addresses stay in the order in which adapters and addresses were
        // enumerated.
        first.AddRange(rest);
        return first;
    }
}
}
