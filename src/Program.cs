/*
 * Checks on one robot process and keeps its status row in the database current, then looks for new
 * versions of the robot and of the plugins. Main first runs EarlyFail, then builds a TuSamMonitor
 * from the configured paths and checks the license. On a terminal with no status row, it creates
 * one and stops. Otherwise it restarts the robot when BotBroken says so, then writes the monitor
 * ping. The finally block runs Update and writes the monitor's accumulated Errors list to the
 * database. Build must run before any other monitor member, since they all use Database and
 * Terminal.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using Alpha.UtilidadesCalnonix.GeneralLIb.Util;
using MonitorTuSam.NetDA;
using MonitorTuSam.NetLib;
using MonitorTuSam.NetModel;
using Alpha.Utilidades.General;
using Alpha.Utilidades.General.Entidades.WebService.Enums;
using Versioning.NetModel;
using Config = MonitorTuSam.NetLib.Config;
using static Alpha.UtilidadesCalnonix.GeneralLIb.Util.LogUtil;
using static Alpha.UtilidadesCalnonix.GeneralLIb.Util.BoolUtil;
using static Alpha.UtilidadesCalnonix.GeneralLIb.Util.VersionUtil;
using static Alpha.Utilidades.General.LogsUtils;
using Versioning.NetConsumerLib;

namespace MonitorTuSam.NetConsoleApp {
  class Program {
    static void Main() {
      LogUtil.ConfigurarLog("MonitorTuSam.ConsoleApp");
      // Created before the try so that catch and finally can use it; if Build is never reached,
      // Database and Terminal stay null, which CanWriteToDatabase checks for.
      var thisMonitor = new TuSamMonitor();

      try {
        // The finally block calls EarlyFail again, so on this path the update step is skipped too.
        if (EarlyFail()) return;
        var thisRobot = new RobotInfo(Config.RobotConfigPath(), Config.RobotExePath(), Config.RobotProcessName());
        thisMonitor.Build(thisRobot);
        thisMonitor.CheckBotLicense();

        Loguear($"Monitoreando el bot {thisMonitor.TerminalDescription}");

        // First run for this terminal: a row is created and the health check waits for the next
        // run, so the robot's first ping can be compared against it.
        if (thisMonitor.LacksDatabaseStatus()) {
          Loguear($"No se encontró un registro en SimStatus para el bot {thisMonitor.TerminalDescription}");
          thisMonitor.CreateDatabaseStatus();
          Loguear($"Se creó un registro para el bot {thisMonitor.TerminalDescription}. " + "Se volverá a chequear si hubo actividad del bot en la próxima ejecución.");
          // Throws if more than one row exists for the terminal, so the status update below is not
          // applied to a duplicated id.
          thisMonitor.ValidateUniqueIdTerminal();
          thisMonitor.UpdateTerminalStatus();
          // Returning here still runs the finally block, so updates are still looked for.
          return;
        }

        // A restart is only recorded after ValidateUniqueIdTerminal passes, so the restart stamp
        // is never set on ambiguous rows.
        if (thisMonitor.BotBroken()) {
          thisMonitor.RestartRobot();
          Loguear("Actualizando timestamp de reinicio en SimStatus");
          thisMonitor.ValidateUniqueIdTerminal();
          thisMonitor.SetRestartTimestamp();
        }

        thisMonitor.UpdateTerminalStatus();
        Loguear("OK Status.");
      }
      catch (Exception ex) {
        Loguear(ex.Message + "\n" + ex.StackTrace, TipoLogEnum.Error);
        // If TryLogErrors succeeds, the return still runs finally, which calls TryLogErrors again;
        // ex is still in Errors, so it is written a second time together with any update errors.
        if (thisMonitor.CanWriteToDatabase()) {
          if (thisMonitor.TryLogErrors(ex)) return;
          Loguear("El monitor no logró escribir la excepción en la base de datos.");
        }
      }
      finally {
        // Errors raised by Update are not thrown; they are added to Errors and written by the next
        // line.
        if (!EarlyFail()) thisMonitor.Update();
        if (thisMonitor.CanWriteToDatabase() && !thisMonitor.TryLogErrors()) Loguear("El monitor no logró escribir la excepción en la base de datos.");
        Loguear("\n-------------- Fin --------------\n");
      }
    }

    /// <summary>
    /// Returns true when the robot's config file or exe is missing, or while a process named
    /// SetupTuSamPlugins is running. Messages go through LogOnce because Main calls this twice per
    /// run.
    /// </summary>
    private static bool EarlyFail() {
      if (!File.Exists(Config.RobotConfigPath())) {
        LogOnce($"No existe el config en la ruta dada: {Config.RobotConfigPath()}");
        return true;
      }
      if (!File.Exists(Config.RobotExePath())) {
        LogOnce($"No existe el exe en la ruta dada: {Config.RobotExePath()}");
        return true;
      }

      if (Process.GetProcessesByName("SetupTuSamPlugins").Length > 0) {
        LogOnce("SetupTuSamPlugins está en ejecución.");
        return true;
      }
      return false;
    }
  }

  /// <summary>
  /// Holds the per-run state shared by its methods: the database access built from the robot's ini
  /// file, the terminal identity, the status snapshot and a list of exceptions that update steps
  /// fill and TryLogErrors writes.
  /// </summary>
  public class TuSamMonitor {
    private RobotInfo Robot;
    public TuSamDA Database { get; private set; }
    public SimTerminal Terminal { get; private set; }
    public int IdleTolerance { get; private set; }
    public DateTime? LastPing { get; private set; }
    public SimStatus Status { get; set; }

    public string TerminalDescription => Terminal.ToString();

    List<Exception> Errors = new List<Exception>();

    public TuSamMonitor() {}
    public TuSamMonitor(RobotInfo Robot) {
      this.Robot = Robot;
      Build(Robot);
    }

    /// <summary>
    /// Order matters: Database must exist before the environment lookup and ResolveIdleTolerance,
    /// both of which query it.
    /// </summary>
    public void Build(RobotInfo Robot) {
      Log("Building monitor.");
      this.Robot = Robot;
      var iniHandler = new IniHandler(Robot.ConfigPath);
      Database = new TuSamDA(iniHandler.ConnectionString);
      Loguear("Built .NET ConnectionString.", TipoLogEnum.Debug);
      // The terminal id comes from the ini file, then from the local IP, and falls back to 0 when
      // both give null.
      var terminalId = iniHandler.TerminalId() ?? GetIdFromIp() ?? 0;
      Terminal = new SimTerminal(terminalId, iniHandler.GroupId() ?? 100, Robot.Version);
      Status = new SimStatus(Terminal, NetUtil.GetLocalIp(), NetUtil.GetMacAddress(), Robot, CurrentAssemblyVersion(), IsDevelopment()) { EnvironmentId = Database.GetTerminalEnvironment(Terminal) ?? 0 };
      ResolveIdleTolerance();

      // TLS 1.2 (3072), TLS 1.1 (768) y TLS 1.0
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
      // Each Build call adds another handler. The lambda returns true only when sslPolicyErrors is
      // None.
      System.Net.ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
    }

    private static long? GetIdFromIp() {
      Log("Getting Id from IP.");
      var pointlessIp = NetUtil.GetLocalIp().Split('.').Select(x => x.PadLeft(3, '0'));
      var idfromIp = string.Join(".", pointlessIp).Replace(".", "");
      Log("PointlessIp: " + idfromIp);
      return long.TryParse(idfromIp, out long num) ? num : null;
    }

    /// <summary>
    /// Indica si el Monitor está para usarse en un entorno de Desarollo o en Producción
    /// </summary>
    public static bool IsDevelopment() => ConfigurationManager.AppSettings["Development"] == "1";

    public bool LacksDatabaseStatus() => Database.GetSimStatus(Terminal).FirstOrDefault() == null;
    /// <summary>
    /// Short-circuits, so IsAvailable is only called once Build has set both Database and Terminal.
    /// </summary>
    public bool CanWriteToDatabase() => Database != null && Terminal != null && Database.IsAvailable();

    public void ValidateUniqueIdTerminal() {
      var simstatuses = Database.GetSimStatus(Terminal);
      if (simstatuses != null && simstatuses.Count() > 1) throw new InvalidOperationException($"Se encontraron {simstatuses.Count()} registros para el IdTerminal: {Terminal.TerminalId} y IdGrupo: {Terminal.GroupId}. El IdTerminal debe ser único.");
    }

    /// <summary>
    /// Uses the status built in Build; the fallback object without IP, MAC or robot only applies if
    /// Status was set to null.
    /// </summary>
    public void CreateDatabaseStatus()
      => Database.CreateSimStatus(Status ?? new SimStatus(Terminal, null, null, null, null, false));

    public void UpdateTerminalStatus() {
      Loguear($"Actualizando SimStatus. Status: {Status}");
      Database.UpdateMonitorPing(Status);
    }

    internal void SetRestartTimestamp() {
      Database.UpdateRestartStamp(Terminal);
    }

    /// <summary>
    /// Adds the given exceptions to Errors and writes the whole list, joined with ", ", in one
    /// call. The write happens even when the list is empty. A status row is created first if
    /// missing. Any failure is logged and reported as false instead of thrown.
    /// </summary>
    public bool TryLogErrors(params Exception[] Exceptions) {
      try {
        Errors.AddRange(Exceptions);
        Log(Errors.Any() ? "Logging errors to DB." : "No errors to log.");
        if (LacksDatabaseStatus()) CreateDatabaseStatus();
        var msg = string.Join(", ", Errors);
        Database.LogMonitorError(Terminal, msg);
        return true;
      } catch (Exception ex) {
        Log(ex, null, TipoLogEnum.Error);
        return false;
      }
    }

    /// <summary>
    /// An integer IdleTolerance app setting overrides the database idle timeout; a missing or
    /// non-numeric value falls back to the database.
    /// </summary>
    private void ResolveIdleTolerance() {
      IdleTolerance = int.TryParse(ConfigurationManager.AppSettings["IdleTolerance"], out var localIdleTolerance) ? localIdleTolerance : Database.GetIdleTimeout();
    }

    /// <summary>
    /// Reads the first status row and applies three checks in order: the process is absent, the row
    /// says working but has no recent ping, or it is idle beyond tolerance. The first match returns
    /// true.
    /// </summary>
    public bool BotBroken() {
      var simstat = Database.GetSimStatus(Terminal).FirstOrDefault();
      Loguear($"Último ping: {simstat.LastPing}, tipo: {simstat.IdPingType}. Tolerancia (en segundos): {IdleTolerance}.");

      if (BotIsNotRunning()) {
        Loguear("No se encontró el proceso con nombre " + Robot.ProcessName + " en memoria.");
        return true;
      }
      if (simstat.ShouldBeWorkingButHasNoRecentPing(IdleTolerance)) {
        Loguear("El último ping del bot está fuera del tiempo aceptable.");
        return true;
      }
      if (simstat.IsIdleButOutOfTolerance(IdleTolerance)) {
        Loguear("El robot estaba en IdPingType 1 pero el último ping estaba fuera del tiempo de tolerancia.");
        return true;
      }
      return false;
    }

    private bool BotIsNotRunning() {
      if (Process.GetProcessesByName(Robot.ProcessName).Length == 0) return true;
      return false;
    }

    /// <summary>
    /// Does nothing unless the CheckLicense setting parses as true, with false as the default. It
    /// throws when the license check fails, which Main's catch then logs.
    /// </summary>
    public void CheckBotLicense() {
      if (!Parse(ConfigurationManager.AppSettings["CheckLicense"], false)) return;
      if (!AlphaLicense.HasLicense(18)) {
        throw new ApplicationException("No license: the terminal " + TerminalDescription + " has no license.");
      }
    }

    #region Actualización
    /// <summary>
    /// Both update steps catch their own exceptions into Errors, so the plugin update still runs
    /// after a failed robot update.
    /// </summary>
    public void Update(bool RestartBot = true) {
      try {
        Log("Intentando actualizar.");
        UpdateRobot(RestartBot);
        UpdatePlugins();
      } catch (Exception ex) {
        Log(ex, "Fallo al actualizar.", TipoLogEnum.Error);
        Errors.Add(ex);
      }
    }

    private string UpdaterPath() {
      var MonitorPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      return Path.Combine(MonitorPath, "Versioning.NetConsoleApp.exe");
    }

    /// <summary>
    /// Reads the robot exe's version, with single-digit parts, and asks the versioning service for
    /// the latest one.
    /// </summary>
    private void UpdateRobot(bool Restart = true) {
      try {
        var currentVersion = ExtractVersion(Config.RobotExePath(), "[0-9]{1}.[0-9]{1}.[0-9]{1}.[0-9]{1}");
        Loguear($"Buscando actualizaciones de MrRobot. Versión actual: {currentVersion}.");

        var VersionInfo = new AlphaVersionInfo("MrRobot", currentVersion);
        var latest = VersioningApi.GetLatestInfo(VersionInfo);
        // AnotherEnvironment tolerates a null result via ?., so the null check can come after it.
        if (AnotherEnvironment(latest)) return;

        if (latest == null) { Log("Latest NULL"); return; }
        if (AsVersion(latest.VersionNumber) > AsVersion(currentVersion)) {
          SimStatus CurrentStatus = Database.GetSimStatus(Terminal).FirstOrDefault();
          Loguear($"CurrentStatus: {CurrentStatus}");
          // A robot that is marked as working is left alone, and the update waits for a later run.
          if (CurrentStatus.IdPingType == PingType.Working) {
            Loguear($"Se encontró una actualización para MrRobot (versión {latest.VersionNumber}), pero el IdPingType está en {PingType.Working}. No se actualiza.");
            return;
          }
          // The row is marked as updating while the updater runs (waited on to exit); afterwards
          // the ping type read before the update is restored.
          Database.FlagSimStatus(Terminal, PingType.Updating);
          Loguear("Se encontró una versión posterior. Se procede a descargar.");
          GeneralUtil.RunProcess(UpdaterPath(), "-proc \"MrRobot\" -path \"" + Path.GetDirectoryName(Config.RobotExePath()) + "\"").WaitForExit();
          if (Restart) RestartRobot();

          Database.FlagSimStatus(Terminal, CurrentStatus.IdPingType);
        } else {
          Loguear("No se encontraron actualizaciones para MrRobot. La última versión publicada es: " + latest.VersionNumber);
        }
      } catch (WebException wex) {
        Log(wex, null, TipoLogEnum.Error);
        Errors.Add(wex);
      } catch (Exception ex) {
        Loguear("Error al actualizar plugins: " + ex.Message + "\n" + ex.StackTrace, TipoLogEnum.Error);
        Errors.Add(ex);
      }
    }
    /// <summary>
    /// Returns true only when the published version names an environment that matches neither the
    /// terminal's environment nor All; an empty value means it applies everywhere.
    /// </summary>
    private bool AnotherEnvironment(AlphaVersionInfo VersionInfo) {
      if (string.IsNullOrWhiteSpace(VersionInfo?.Extra)) return false;
      var terminalEnv = Database.GetTerminalEnvironment(Status.IdTerminal).ToString();
      if (VersionInfo.Extra != terminalEnv && VersionInfo.Extra != PluginsEnvironment.All.ToString()) {
        Log($"La versión {VersionInfo.VersionNumber} es para el entorno {VersionInfo.Extra}, distinto del actual: {terminalEnv}");
        return true;
      }
      return false;
    }

    /// <summary>
    /// Uses the monitor's own assembly version and directory. The updater is started without
    /// waiting, unlike the robot update.
    /// </summary>
    private void UpdatePlugins() {
      try {
        var currentVersion = ExtractVersion(Assembly.GetExecutingAssembly().Location, "[0-9]{1}.[0-9]{1}.[0-9]{1}.[0-9]{1}");
        Loguear("Buscando actualizaciones de TuSamPlugins. Versión actual: " + currentVersion + ".");

        var VersionInfo = new AlphaVersionInfo("TuSamPlugins", currentVersion);
        var latest = VersioningApi.GetLatestInfo(VersionInfo);
        if (AnotherEnvironment(latest)) return;

        if (latest == null) { Log("Latest NULL"); return; }
        if (AsVersion(latest.VersionNumber) > AsVersion(currentVersion)) {
          Loguear("Se encontró una versión posterior. Se procede a descargar.");
          var currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
          GeneralUtil.RunProcess(UpdaterPath(), "-proc \"TuSamPlugins\" -path \"" + currentDir + "\"");
        } else {
          Loguear("No se encontraron actualizaciones para TuSamPlugins. La última versión publicada es: " + latest.VersionNumber);
        }
      } catch (WebException wex) {
        Log(wex, null, TipoLogEnum.Error);
        Errors.Add(wex);
      } catch (Exception ex) {
        Log(ex, null, TipoLogEnum.Error);
        Errors.Add(ex);
      }
    }
    #endregion

    public void RestartRobot() {
      Loguear("Reiniciando " + Config.RobotProcessName());
      KillRobot();
      StartRobot();
    }

    /// <summary>
    /// Kills every process whose name matches the configured robot process name.
    /// </summary>
    private static void KillRobot() {
      Loguear("Matando " + Config.RobotProcessName());
      var MrRobots = Process.GetProcessesByName(Config.RobotProcessName());
      MrRobots.ToList().ForEach(x => x.Kill());
    }

    /// <summary>
    /// Environment variables in the configured path are expanded before starting, with no shell and
    /// no window.
    /// </summary>
    private static void StartRobot() {
      Loguear("Iniciando " + Config.RobotProcessName() + " con el exe de la ruta: " + Config.RobotExePath() + ".");
      var processFile = Environment.ExpandEnvironmentVariables(Config.RobotExePath());
      var proc = new Process {
        StartInfo = new ProcessStartInfo(fileName: processFile) { UseShellExecute = false, CreateNoWindow = true }
      };
      proc.Start();
    }
  }
}
