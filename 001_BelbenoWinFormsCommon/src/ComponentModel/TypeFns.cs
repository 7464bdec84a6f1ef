using System;
using System.ComponentModel;

namespace Belbeno.WinForms.Common.ComponentModel {

  public static class TypeFns {
    /// <summary>
    /// Uses the type's own DisplayName attribute only, not inherited ones; otherwise the plain type
    /// name.
    /// </summary>
    public static String GetDisplayName(Type type) {
      var att = type.GetCustomAttributes(typeof(DisplayNameAttribute), false);
      if (att.Length > 0)
        return ((DisplayNameAttribute)att[0]).DisplayName;
      return type.Name;
    }
  }

}
