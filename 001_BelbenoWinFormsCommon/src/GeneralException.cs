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

  public class GeneralException : Exception {
    public GeneralExceptionCode Code { get; }

    public GeneralException(String message) : this(GeneralExceptionCode.Undefined, message) {
    }

    public GeneralException(GeneralExceptionCode code, String message) : base(message) {
      Code = code;
    }
  }

  /// <summary>
  /// Thrown when the user cancels a dialog, to abort the operation quietly.
  /// </summary>
  public class AbortException : GeneralException {
    public AbortException() : base(GeneralExceptionCode.DialogCancel, "Операция отменена") {
    }
  }
}
