/*
 * Returns a type's display name from a DisplayNameAttribute declared on the type itself, not an
 * inherited one, or else the bare type name.
 */
using System;
using System.ComponentModel;

namespace Belbeno.WinForms.Common.ComponentModel {

  public static class TypeFns {
    public static String GetDisplayName(Type type) {
      var attributes = type.GetCustomAttributes(typeof(DisplayNameAttribute), false);
      if (attributes.Length > 0)
        return ((DisplayNameAttribute)attributes[0]).DisplayName;
      return type.Name;
    }
  }

}
