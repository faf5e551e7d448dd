// Stand-in for the maker's library Alpha.UtilidadesCalnonix.GeneralLIb: logging and small helpers.
using System;
using System.Collections.Generic;
using System.IO;
using Alpha.Utilidades.General.Entidades.WebService.Enums;

namespace Alpha.UtilidadesCalnonix.GeneralLIb.Util {
  public static class LogUtil {
    static string file = "log.txt";
    static readonly HashSet<string> logged = new HashSet<string>();

    public static void ConfigurarLog(string name) {
      file = Path.Combine(AppContext.BaseDirectory, name + ".log");
      logged.Clear();
    }

    public static void Log(string text, TipoLogEnum tipo = TipoLogEnum.Info) {
      var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{tipo}] {text}";
      Console.WriteLine(line);
      File.AppendAllText(file, line + Environment.NewLine);
    }

    public static void Log(Exception ex, string text, TipoLogEnum tipo) => Log($"{text} {ex}".Trim(), tipo);

    public static void LogOnce(string text) {
      if (logged.Add(text)) Log(text);
    }
  }

  public static class BoolUtil {
    public static bool Parse(string value, bool fallback) => value == "1" || (value != "0" && (bool.TryParse(value, out var result) ? result : fallback));
  }
}
