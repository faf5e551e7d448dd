// Stand-in for the maker's library Alpha.UtilidadesCalnonix.GeneralLIb: versions and network helpers.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Alpha.UtilidadesCalnonix.GeneralLIb.Util {
  public static class VersionUtil {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string CurrentAssemblyVersion() => Assembly.GetCallingAssembly().GetName().Version.ToString();

    public static string ExtractVersion(string path, string pattern) {
      var dll = Path.ChangeExtension(path, ".dll");
      return Regex.Match(FileVersionInfo.GetVersionInfo(File.Exists(dll) ? dll : path).FileVersion ?? "", pattern).Value;
    }

    public static Version AsVersion(string version) => Version.Parse(version);
  }

  public static class NetUtil {
    static NetworkInterface Nic() => NetworkInterface.GetAllNetworkInterfaces()
      .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);

    public static string GetLocalIp() => (Nic()?.GetIPProperties().UnicastAddresses
      .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address ?? IPAddress.Loopback).ToString();

    public static string GetMacAddress() => Nic()?.GetPhysicalAddress().ToString() ?? "";
  }
}
