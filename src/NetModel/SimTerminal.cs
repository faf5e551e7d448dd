/*
 * Immutable identity of one terminal: the terminal id and group id that key its SimStatus row,
 * plus a robot version that is used here only in ToString.
 */
namespace MonitorTuSam.NetModel {
  public class SimTerminal {
    public long TerminalId { get; }
    public int GroupId { get; }
    public string RobotVersion { get; }

    public SimTerminal(long terminalId, int groupId, string robotVersion) {
      TerminalId = terminalId;
      GroupId = groupId;
      RobotVersion = robotVersion;
    }

    public override string ToString() => $"MrRobot {RobotVersion} (IdTerminal: {TerminalId}, IdGrupo: {GroupId})";
  }
}
