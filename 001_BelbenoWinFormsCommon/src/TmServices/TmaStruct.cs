using System.Globalization;
using System.Text.RegularExpressions;

namespace Belbeno.WinForms.Common.TmServices {

  /// <summary>
  /// Telemetry address: kind, channel, RTU and point. Text form "#TC 0:1:5" (status),
  /// "#TT ..." (analog), "#TI ..." (accumulator); the prefix may be left out where a default kind
  /// is given. The default value is not valid.
  /// </summary>
  public struct TmaStruct {
    private static readonly Regex TextRegex =
      new Regex(@"^\s*(?:#(TC|TT|TI)\s*)?(\d+)\s*:\s*(\d+)\s*:\s*(\d+)\s*$", RegexOptions.IgnoreCase);

    public TmaType Type { get; private set; }
    public int Ch { get; private set; }
    public int Rtu { get; private set; }
    public int Point { get; private set; }

    public bool IsValid() {
      return Type != TmaType.Unknown && Ch >= 0 && Rtu > 0 && Point > 0;
    }

    /// <summary>
    /// The kind comes from the prefix, else defaultType; unreadable text gives the default value.
    /// </summary>
    public static TmaStruct ParseInput(TmaType defaultType, string text) {
      var match = TextRegex.Match(text ?? string.Empty);
      if (!match.Success) {
        return default;
      }

      var type = defaultType;
      switch (match.Groups[1].Value.ToUpperInvariant()) {
        case "TC":
          type = TmaType.Status;
          break;
        case "TT":
          type = TmaType.Analog;
          break;
        case "TI":
          type = TmaType.Accum;
          break;
      }

      int ch, rtu, point;
      if (!int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out ch)
          || !int.TryParse(match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out rtu)
          || !int.TryParse(match.Groups[4].Value, NumberStyles.None, CultureInfo.InvariantCulture, out point)) {
        return default;
      }

      return new TmaStruct { Type = type, Ch = ch, Rtu = rtu, Point = point };
    }

    /// <summary>
    /// Text without a kind prefix is not accepted; result is left unchanged when false.
    /// </summary>
    public static bool TryParse(string text, ref TmaStruct result) {
      var tma = ParseInput(TmaType.Unknown, text);
      if (!tma.IsValid()) {
        return false;
      }

      result = tma;
      return true;
    }

    /// <summary>
    /// A generator source state is a status signal and is written as "#TC".
    /// </summary>
    public override string ToString() {
      string prefix;
      switch (Type) {
        case TmaType.Analog:
          prefix = "#TT";
          break;
        case TmaType.Accum:
          prefix = "#TI";
          break;
        default:
          prefix = "#TC";
          break;
      }

      return $"{prefix} {Ch}:{Rtu}:{Point}";
    }
  }
}
