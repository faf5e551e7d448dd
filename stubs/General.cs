// Stand-in for the maker's library Alpha.Utilidades.General: log, processes and the licence server.
using System.Diagnostics;
using Alpha.UtilidadesCalnonix.GeneralLIb.Util;
using Alpha.Utilidades.General.Entidades.WebService.Enums;

namespace Alpha.Utilidades.General {
  public static class LogsUtils {
    public static void Loguear(string text, TipoLogEnum tipo = TipoLogEnum.Info) => LogUtil.Log(text, tipo);
  }

  public static class GeneralUtil {
    public static Process RunProcess(string path, string args) {
      LogUtil.Log($"Ejecutando {path} {args}");
      return Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = false });
    }
  }

  // Licence server stand-in: it always refuses.
  public static class AlphaLicense {
    public static bool HasLicense(int product) => false;
  }
}

namespace Alpha.Utilidades.General.Entidades.WebService.Enums {
  public enum TipoLogEnum { Info, Debug, Error }
}
