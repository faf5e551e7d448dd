/*
 * Loads key=value lines from an INI-style file into a case-insensitive dictionary and builds the
 * connection string and the terminal and group ids from it. Lines without '=', such as section
 * headers, are skipped, and keys from every section share one namespace.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MonitorTuSam.NetLib {
  public class IniHandler {
    readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public IniHandler(string path) {
      foreach (var line in File.ReadAllLines(path)) {
        // The line is split only at the first '=', so "Password=p=q" keeps "p=q". A repeated key
        // keeps its last value.
        var pair = line.Split('=', 2);
        if (pair.Length == 2) values[pair[0].Trim()] = pair[1].Trim();
      }
    }

    /// <summary>
    /// Throws KeyNotFoundException if any of the four keys is missing.
    /// </summary>
    public string ConnectionString => $"Server={values["Server"]};Database={values["Database"]};User ID={values["User"]};Password={values["Password"]}";
    /// <summary>
    /// A missing or non-numeric id gives null instead of throwing.
    /// </summary>
    public long? TerminalId() => long.TryParse(values.GetValueOrDefault("IdTerminal"), out var id) ? id : null;
    public int? GroupId() => int.TryParse(values.GetValueOrDefault("IdGrupo"), out var id) ? id : null;
  }
}
