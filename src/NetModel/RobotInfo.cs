/*
 * Holds the robot's config path, executable path and process name. The version is read once, at
 * construction, through VersionUtil.ExtractVersion with the pattern "[0-9.]+", so later changes to
 * the file are not seen.
 */
using Alpha.UtilidadesCalnonix.GeneralLIb.Util;

namespace MonitorTuSam.NetModel {
  public class RobotInfo {
    public string ConfigPath { get; }
    public string ExePath { get; }
    public string ProcessName { get; }
    public string Version { get; }

    public RobotInfo(string configPath, string exePath, string processName) {
      ConfigPath = configPath;
      ExePath = exePath;
      ProcessName = processName;
      Version = VersionUtil.ExtractVersion(exePath, "[0-9.]+");
    }
  }
}
