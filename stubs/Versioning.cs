// Stand-in for the versioning service's client: it reads "<version> [<environment>]" from <source>/<product>.txt,
// where the setting VersioningSource names a folder (relative to the program's folder) or an address.
using System;
using System.Configuration;
using System.Linq;
using System.Net;

namespace Versioning.NetModel {
  public class AlphaVersionInfo {
    public string Name { get; }
    public string VersionNumber { get; }
    public string Extra { get; set; }

    public AlphaVersionInfo(string name, string versionNumber) {
      Name = name;
      VersionNumber = versionNumber;
    }
  }
}

namespace Versioning.NetConsumerLib {
  using Versioning.NetModel;

  public static class VersioningApi {
    public static AlphaVersionInfo GetLatestInfo(AlphaVersionInfo current) {
      var source = ConfigurationManager.AppSettings["VersioningSource"];
      var latest = new WebClient().DownloadString(new Uri(new Uri(AppContext.BaseDirectory), $"{source}/{current.Name}.txt"))
        .Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
      return latest.Length == 0 ? null : new AlphaVersionInfo(current.Name, latest[0]) { Extra = latest.ElementAtOrDefault(1) };
    }
  }
}
