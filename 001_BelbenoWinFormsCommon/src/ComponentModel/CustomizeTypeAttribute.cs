/*
 * Attribute for a property, at most once each, with lists of property names to include or exclude.
 */
using System;

namespace Belbeno.WinForms.Common.ComponentModel {

  [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
  public sealed class CustomizeTypeAttribute : Attribute {
    public String[] IncludedProperties;
    public String[] ExcludedProperties;
  }

}
