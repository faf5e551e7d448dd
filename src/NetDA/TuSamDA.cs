/*
 * Reads and writes the SimStatus, Settings and Terminal tables of a MySQL database for one
 * terminal, whose rows are keyed by terminal id and group id. Each public call opens its own
 * connection from the stored connection string, builds a parameterised command through Command,
 * and disposes the connection when it is done, so calls share no connection state. Keys and Values
 * turn a terminal or a status into name/value pairs. Their names must match the @ placeholders in
 * the SQL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MonitorTuSam.NetModel;
using MySqlConnector;

namespace MonitorTuSam.NetDA {
  public class TuSamDA {
    /// <summary>
    /// This filter is appended to every per-terminal statement. Its two placeholders are filled
    /// only by the pairs that Keys adds, so any statement using it needs Keys(terminal) among its
    /// values.
    /// </summary>
    const string ByTerminal = " WHERE IdTerminal = @IdTerminal AND IdGrupo = @IdGrupo";
    readonly string connectionString;

    public TuSamDA(string connectionString) {
      this.connectionString = connectionString;
    }

    /// <summary>
    /// Probes the database by opening and disposing a connection. Only a MySqlException counts as
    /// unavailable; any other exception reaches the caller.
    /// </summary>
    public bool IsAvailable() {
      try {
        using (Open()) return true;
      } catch (MySqlException) {
        return false;
      }
    }

    /// <summary>
    /// Returns every row for the terminal, so an empty list means no row yet and more than one
    /// element means duplicated rows. The direct casts need non-NULL values of exactly those .NET
    /// types, or they throw InvalidCastException. LastPing and the text columns use as, so NULL
    /// becomes null. An IdPingType outside 1 to 3 becomes an unnamed PingType value instead of an
    /// error.
    /// </summary>
    public List<SimStatus> GetSimStatus(SimTerminal terminal) {
      using (var connection = Open())
      using (var reader = Command(connection, "SELECT * FROM SimStatus" + ByTerminal, Keys(terminal)).ExecuteReader()) {
        var statuses = new List<SimStatus>();
        while (reader.Read()) {
          statuses.Add(new SimStatus {
            IdTerminal = (long)reader["IdTerminal"], IdGrupo = (int)reader["IdGrupo"], Ip = reader["Ip"] as string, Mac = reader["Mac"] as string,
            RobotVersion = reader["RobotVersion"] as string, MonitorVersion = reader["MonitorVersion"] as string, Development = (bool)reader["Development"],
            EnvironmentId = (int)reader["IdEnvironment"], LastPing = reader["LastPing"] as DateTime?, IdPingType = (PingType)(int)reader["IdPingType"]
          });
        }
        return statuses;
      }
    }

    /// <summary>
    /// MonitorPing, LastPing and IdPingType are not inserted, so they take whatever the table's
    /// column defaults give.
    /// </summary>
    public void CreateSimStatus(SimStatus status) => Execute("INSERT INTO SimStatus (IdTerminal, IdGrupo, Ip, Mac, RobotVersion, MonitorVersion, Development, IdEnvironment) " +
      "VALUES (@IdTerminal, @IdGrupo, @Ip, @Mac, @RobotVersion, @MonitorVersion, @Development, @IdEnvironment)", Values(status));

    /// <summary>
    /// MonitorPing is stamped with the database server's clock, not the local one. If the terminal
    /// has no row, the update changes nothing and raises no error.
    /// </summary>
    public void UpdateMonitorPing(SimStatus status) => Execute("UPDATE SimStatus SET MonitorPing = NOW(), Ip = @Ip, Mac = @Mac, RobotVersion = @RobotVersion, " +
      "MonitorVersion = @MonitorVersion, Development = @Development, IdEnvironment = @IdEnvironment" + ByTerminal, Values(status));

    public void UpdateRestartStamp(SimTerminal terminal) => Execute("UPDATE SimStatus SET RestartStamp = NOW()" + ByTerminal, Keys(terminal));

    public void FlagSimStatus(SimTerminal terminal, PingType pingType)
      => Execute("UPDATE SimStatus SET IdPingType = @IdPingType" + ByTerminal, Keys(terminal, ("IdPingType", (int)pingType)));

    /// <summary>
    /// NULLIF turns an empty error string into NULL, so passing "" clears the column.
    /// </summary>
    public void LogMonitorError(SimTerminal terminal, string error)
      => Execute("UPDATE SimStatus SET MonitorError = NULLIF(@Error, '')" + ByTerminal, Keys(terminal, ("Error", error)));

    /// <summary>
    /// A missing setting makes ExecuteScalar return null, which Convert.ToInt32 turns into 0. A
    /// text value such as "300" is parsed to 300.
    /// </summary>
    public int GetIdleTimeout() => Convert.ToInt32(Scalar("SELECT Value FROM Settings WHERE Name = @Name", ("Name", "IdleTimeout")));

    public int? GetTerminalEnvironment(SimTerminal terminal) => GetTerminalEnvironment(terminal.TerminalId);
    /// <summary>
    /// Returns null when the terminal has no row, when the column is NULL (DBNull), or when the
    /// value comes back as a type other than Int32.
    /// </summary>
    public int? GetTerminalEnvironment(long idTerminal) => Scalar("SELECT IdEnvironment FROM Terminal WHERE IdTerminal = @IdTerminal", ("IdTerminal", idTerminal)) as int?;

    /// <summary>
    /// The terminal pairs are appended after the extra ones. For example, terminal 1, group 100
    /// with ("Error", "x") gives [("Error","x"), ("IdTerminal",1L), ("IdGrupo",100)].
    /// </summary>
    static (string, object)[] Keys(SimTerminal terminal, params (string, object)[] values)
      => values.Append(("IdTerminal", terminal.TerminalId)).Append(("IdGrupo", terminal.GroupId)).ToArray();

    /// <summary>
    /// These names serve both CreateSimStatus and UpdateMonitorPing. LastPing and IdPingType are
    /// never sent from here.
    /// </summary>
    static (string, object)[] Values(SimStatus status) => new (string, object)[] {
      ("IdTerminal", status.IdTerminal), ("IdGrupo", status.IdGrupo), ("Ip", status.Ip), ("Mac", status.Mac), ("RobotVersion", status.RobotVersion),
      ("MonitorVersion", status.MonitorVersion), ("Development", status.Development), ("IdEnvironment", status.EnvironmentId)
    };

    /// <summary>
    /// The affected-row count is discarded, so an update that matches no row looks the same as one
    /// that does.
    /// </summary>
    void Execute(string sql, params (string, object)[] values) {
      using (var connection = Open()) Command(connection, sql, values).ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the first column of the first row, or null when the query yields no row.
    /// </summary>
    object Scalar(string sql, params (string, object)[] values) {
      using (var connection = Open()) return Command(connection, sql, values).ExecuteScalar();
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it. Open throws when the
    /// server cannot be reached or refuses the login.
    /// </summary>
    MySqlConnection Open() {
      var connection = new MySqlConnection(connectionString);
      connection.Open();
      return connection;
    }

    static MySqlCommand Command(MySqlConnection connection, string sql, (string, object)[] values) {
      var command = new MySqlCommand(sql, connection);
      // Pairs carry bare names and the @ is added here. AddWithValue infers each parameter's MySQL
      // type from the value's .NET type.
      foreach (var (name, value) in values) command.Parameters.AddWithValue("@" + name, value);
      return command;
    }
  }
}
