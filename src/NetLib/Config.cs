/*
 * Reads the robot's settings from appSettings and turns the two path settings into paths under the
 * program's own folder. Path.Combine keeps a rooted setting unchanged and throws on a missing key.
 */
using System;
using System.Configuration;
using System.IO;

namespace MonitorTuSam.NetLib {
  public static class Config {
    public static string RobotConfigPath() => FullPath("RobotConfigPath");
    public static string RobotExePath() => FullPath("RobotExePath");
    public static string RobotProcessName() => ConfigurationManager.AppSettings["RobotProcessName"];

    static string FullPath(string key) => Path.Combine(AppContext.BaseDirectory, ConfigurationManager.AppSettings[key]);
  }
}
