/*
 * Mirrors one SimStatus row. The full constructor fills only what the monitor reports about
 * itself, leaving EnvironmentId at 0, LastPing null and IdPingType at 0. The two rule methods
 * judge a stale ping from IdPingType and LastPing.
 */
using System;

namespace MonitorTuSam.NetModel {
  /// <summary>
  /// Values start at 1 to match the stored ids, so default(PingType), which is 0, has no name.
  /// </summary>
  public enum PingType { Idle = 1, Working, Updating }

  public enum PluginsEnvironment { All }

  public class SimStatus {
    public long IdTerminal { get; set; }
    public int IdGrupo { get; set; }
    public string Ip { get; set; }
    public string Mac { get; set; }
    public string RobotVersion { get; set; }
    public string MonitorVersion { get; set; }
    public bool Development { get; set; }
    public int EnvironmentId { get; set; }
    public DateTime? LastPing { get; set; }
    public PingType IdPingType { get; set; }

    public SimStatus() {}
    public SimStatus(SimTerminal terminal, string ip, string mac, RobotInfo robot, string monitorVersion, bool development) {
      IdTerminal = terminal.TerminalId;
      IdGrupo = terminal.GroupId;
      Ip = ip;
      Mac = mac;
      // A null robot leaves RobotVersion null rather than throwing.
      RobotVersion = robot?.Version;
      MonitorVersion = monitorVersion;
      Development = development;
    }

    public bool ShouldBeWorkingButHasNoRecentPing(long tolerance) => IdPingType == PingType.Working && PingOlderThan(tolerance);
    public bool IsIdleButOutOfTolerance(long tolerance) => IdPingType == PingType.Idle && PingOlderThan(tolerance);
    /// <summary>
    /// A null LastPing makes the lifted comparison false, so a missing ping counts as older than
    /// any tolerance. Example: with tolerance 300 and a ping 400 s ago, LastPing is before now
    /// minus 300, the comparison is false, and the result is true. DateTime.Now is local time, so
    /// LastPing must be local too.
    /// </summary>
    bool PingOlderThan(long seconds) => !(LastPing >= DateTime.Now.AddSeconds(-seconds));

    public override string ToString() => $"IdTerminal: {IdTerminal}, IdGrupo: {IdGrupo}, IP: {Ip}, MAC: {Mac}, MrRobot: {RobotVersion}, monitor: {MonitorVersion}, entorno: {EnvironmentId}, último ping: {LastPing}, tipo: {IdPingType}";
  }
}
