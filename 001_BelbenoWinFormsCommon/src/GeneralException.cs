using System;

namespace Belbeno.WinForms.Common {

  /// <summary>
  /// Undefined is the zero default value.
  /// </summary>
  public enum GeneralExceptionCode {
    Undefined = 0,
    DialogCancel = 1
  }

  /// <summary>
  /// Returns the display title for an enum value.
  /// </summary>
  public delegate String EnumTitleGetter(Enum pValue);
}
