using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using MonitorTuSam.NetConsoleApp;
using MonitorTuSam.NetLib;
using MonitorTuSam.NetModel;
using MySqlConnector;
using Xunit;

public class MonitorTests : IDisposable {
  /// <summary>
  /// Static, so one temp folder serves the whole run as VersioningSource. Publish overwrites its
  /// files.
  /// </summary>
  static readonly string Versions = Directory.CreateTempSubdirectory().FullName;
  /// <summary>
  /// The monitor assembly's folder, which appears in the expected Versioning.NetConsoleApp command
  /// line.
  /// </summary>
  static readonly string MonitorFolder = Path.GetDirectoryName(typeof(TuSamMonitor).Assembly.Location);

  public MonitorTests() {
    Set("CheckLicense", "0");
    Set("RobotConfigPath", "MrRobot.ini");
    Set("VersioningSource", Versions);
    Publish("MrRobot", "1.0.0.0");
    Publish("TuSamPlugins", "1.0.0.0");
    // Clearing Terminal makes the environment lookup return null unless a test inserts a row.
    Sql("DELETE FROM SimStatus; DELETE FROM Terminal");
  }

  public void Dispose() {
    // Kills bots started by the test or by the monitor, so the next test begins with none running.
    foreach (var bot in Process.GetProcessesByName("MrRobot")) bot.Kill();
  }

  static void Set(string key, string value) => ConfigurationManager.AppSettings.Set(key, value);
  static void Publish(string product, string latest) => File.WriteAllText(Path.Combine(Versions, product + ".txt"), latest);
  static Process StartBot() => Process.Start(Config.RobotExePath());
  static void Row(PingType type, int secondsAgo = 0)
    => Sql("INSERT INTO SimStatus (IdTerminal, IdGrupo, IdPingType, LastPing) VALUES (1, 100, @p0, NOW() - INTERVAL @p1 SECOND)", (int)type, secondsAgo);

  /// <summary>
  /// Copies the current INI to a temp file with one literal text replaced and points
  /// RobotConfigPath at it. The search text must appear exactly as written, including the "\n"
  /// between lines.
  /// </summary>
  static void UseIni(string from, string to) {
    var ini = Path.GetTempFileName();
    File.WriteAllText(ini, File.ReadAllText(Config.RobotConfigPath()).Replace(from, to));
    Set("RobotConfigPath", ini);
  }

  /// <summary>
  /// Uses the same INI the monitor reads, so the queries reach the same database. COUNT(*) comes
  /// back as long, hence the 1L in the asserts, and a NULL column comes back as DBNull.Value.
  /// </summary>
  static object Sql(string sql, params object[] values) {
    using var connection = new MySqlConnection(new IniHandler(Config.RobotConfigPath()).ConnectionString);
    connection.Open();
    var command = new MySqlCommand(sql, connection);
    for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
    return command.ExecuteScalar();
  }

  /// <summary>
  /// The log is deleted first so the returned text holds only this run. The entry point runs
  /// synchronously in this process, so the settings set above apply to it.
  /// </summary>
  static string Run() {
    var log = Path.Combine(AppContext.BaseDirectory, "MonitorTuSam.ConsoleApp.log");
    File.Delete(log);
    typeof(TuSamMonitor).Assembly.EntryPoint.Invoke(null, null);
    return File.ReadAllText(log);
  }

  [Fact]
  public void NewTerminalGetsItsRow() {
    Assert.Contains("Se creó un registro", Run());
    Assert.Equal(1L, Sql("SELECT COUNT(*) FROM SimStatus WHERE IdTerminal = 1 AND IdGrupo = 100 AND MonitorPing IS NOT NULL"));
  }

  [Fact]
  public void IniWithoutIdsTakesIdFromIpAndGroup100() {
    // With both id lines removed, the INI yields no ids, and the row is expected under an id above
    // 1 with group 100.
    UseIni("IdTerminal=1\nIdGrupo=100", "");
    Assert.Contains("Se creó un registro", Run());
    Assert.Equal(1L, Sql("SELECT COUNT(*) FROM SimStatus WHERE IdTerminal > 1 AND IdGrupo = 100"));
  }

  [Fact]
  public void HealthyBotKeepsRunning() {
    Row(PingType.Idle);
    var bot = StartBot();
    var log = Run();
    Assert.Contains("OK Status.", log);
    Assert.Contains("No se encontraron actualizaciones para MrRobot", log);
    Assert.False(bot.HasExited);
    // A fresh Idle ping with the bot running must not cause a restart, so RestartStamp stays NULL.
    Assert.Equal(DBNull.Value, Sql("SELECT RestartStamp FROM SimStatus"));
  }

  [Fact]
  public void MissingBotIsRestarted() {
    Row(PingType.Idle);
    Assert.Contains("No se encontró el proceso con nombre MrRobot", Run());
    Assert.NotEmpty(Process.GetProcessesByName("MrRobot"));
    // With no bot running, the monitor must start one and stamp RestartStamp.
    Assert.NotEqual(DBNull.Value, Sql("SELECT RestartStamp FROM SimStatus"));
  }

  [Fact]
  public void DuplicateRowsAreReported() {
    Row(PingType.Idle);
    Row(PingType.Idle);
    Run();
    // LogMonitorError filters on both keys, so both duplicate rows receive the message, and LIMIT
    // 1 reads either one.
    Assert.Contains("Se encontraron 2 registros para el IdTerminal: 1", (string)Sql("SELECT MonitorError FROM SimStatus LIMIT 1"));
  }

  [Fact]
  public void MissingConfigIsLoggedOnce() {
    Set("RobotConfigPath", "none.ini");
    var log = Run();
    // Regex.Matches with Single requires the message exactly once, and the monitor must not be
    // built.
    Assert.Single(Regex.Matches(log, "No existe el config en la ruta dada"));
    Assert.DoesNotContain("Building monitor.", log);
  }

  [Fact]
  public void UnreachableDatabaseEndsQuietly() {
    // The constructor has already cleaned the tables with the good INI. The run must then log
    // MySQL's "Access denied" message.
    UseIni("Password=tusam", "Password=wrong");
    Assert.Contains("Access denied", Run());
  }

  [Fact]
  public void LicenceIsRefused() {
    Set("CheckLicense", "1");
    Assert.Contains("No license: the terminal MrRobot", Run());
    Assert.Contains("has no license.", (string)Sql("SELECT MonitorError FROM SimStatus"));
  }

  [Fact]
  public void NewerRobotIsInstalled() {
    Row(PingType.Idle);
    var bot = StartBot();
    Publish("MrRobot", "1.0.0.1");
    // The newer version is published after the bot starts. The update command must name the
    // robot's folder, the old bot must exit within 5 s, and a new one must be running.
    Assert.Contains($"-proc \"MrRobot\" -path \"{Path.GetDirectoryName(Config.RobotExePath())}\"", Run());
    Assert.True(bot.WaitForExit(5000));
    Assert.NotEmpty(Process.GetProcessesByName("MrRobot"));
    // Equal(1, object) needs IdPingType back as Int32 1, that is Idle, unchanged by the update.
    Assert.Equal(1, Sql("SELECT IdPingType FROM SimStatus"));
    Assert.Equal(DBNull.Value, Sql("SELECT MonitorError FROM SimStatus"));
  }

  [Fact]
  public void WorkingBotIsNotUpdated() {
    Row(PingType.Working);
    StartBot();
    Publish("MrRobot", "1.0.0.1");
    var log = Run();
    Assert.Contains("pero el IdPingType está en Working. No se actualiza.", log);
    Assert.DoesNotContain("Ejecutando", log);
  }

  [Fact]
  public void VersionForAnotherEnvironmentIsSkipped() {
    Row(PingType.Idle);
    Sql("INSERT INTO Terminal VALUES (1, 2)");
    StartBot();
    Publish("MrRobot", "1.0.0.1 3");
    var log = Run();
    Assert.Contains("es para el entorno 3, distinto del actual: 2", log);
    Assert.DoesNotContain("Ejecutando", log);
  }

  [Fact]
  public void NewerPluginsAreInstalled() {
    Row(PingType.Idle);
    StartBot();
    Publish("TuSamPlugins", "1.0.0.1");
    // The expected path is joined with '/', so the logged command must use the same separator.
    Assert.Contains($"Ejecutando {MonitorFolder}/Versioning.NetConsoleApp.exe -proc \"TuSamPlugins\" -path \"{MonitorFolder}\"", Run());
  }

  [Fact]
  public void UnreachableVersioningIsWrittenToRow() {
    Row(PingType.Idle);
    StartBot();
    Set("VersioningSource", "/nonexistent");
    Run();
    Assert.StartsWith("System.Net.WebException", (string)Sql("SELECT MonitorError FROM SimStatus"));
  }
}

public class RuleTests {
  /// <summary>
  /// The tolerance is 300 s: 10 s ago is fresh and 400 s is stale. Updating matches neither rule
  /// whatever the age.
  /// </summary>
  [Theory]
  [InlineData(PingType.Working, 10, false, false)]
  [InlineData(PingType.Working, 400, true, false)]
  [InlineData(PingType.Idle, 10, false, false)]
  [InlineData(PingType.Idle, 400, false, true)]
  [InlineData(PingType.Updating, 400, false, false)]
  public void StalePingRules(PingType type, int secondsAgo, bool working, bool idle) {
    var status = new SimStatus { IdPingType = type, LastPing = DateTime.Now.AddSeconds(-secondsAgo) };
    Assert.Equal(working, status.ShouldBeWorkingButHasNoRecentPing(300));
    Assert.Equal(idle, status.IsIdleButOutOfTolerance(300));
  }

  [Fact]
  public void IniHandlerReadsFullIni() {
    var path = Path.GetTempFileName();
    // The section headers must be ignored, and the password containing '=' must survive the split.
    File.WriteAllText(path, "[Database]\nServer=h\nDatabase=d\nUser=u\nPassword=p=q\n[Terminal]\nIdTerminal=7\nIdGrupo=3\n");
    var ini = new IniHandler(path);
    Assert.Equal("Server=h;Database=d;User ID=u;Password=p=q", ini.ConnectionString);
    Assert.Equal(7, ini.TerminalId());
    Assert.Equal(3, ini.GroupId());
  }
}
