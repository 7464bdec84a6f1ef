using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Belbeno.WinForms.Common {

  public static class EnumFns {
    /// <summary>
    /// A table of (Value, Title) rows for a combo box: one row per distinct value not below
    /// minValue, the value converted to valueType. The flag sorts the rows by title.
    /// </summary>
    public static DataTable CreateEnumTable<TEnum>(Type valueType, EnumTitleGetter titleGetter, Boolean sortByTitle, Int32 minValue)
      where TEnum : struct {
      var table = new DataTable(typeof(TEnum).Name);
      table.Columns.Add("Value", valueType);
      table.Columns.Add("Title", typeof(String));
      var rows = Enum.GetValues(typeof(TEnum)).Cast<Enum>()
        .Where(v => Convert.ToInt32(v) >= minValue)
        .GroupBy(v => Convert.ToInt32(v)).Select(g => g.First())
        .Select(v => new { Value = Convert.ChangeType(v, valueType), Title = titleGetter(v) });
      if (sortByTitle)
        rows = rows.OrderBy(r => r.Title);
      foreach (var row in rows)
        table.Rows.Add(row.Value, row.Title);
      return table;
    }
  }

  /// <summary>
  /// Display titles of enum values: the registered title, else the member name.
  /// </summary>
  public class EnumTranslator {
    public static EnumTranslator Instance { get; } = new EnumTranslator();

    private readonly Dictionary<Enum, String> _titles = new Dictionary<Enum, String>();

    public void Register(Enum value, String title) {
      _titles[value] = title;
    }

    public String GetName(Enum value) {
      return _titles.TryGetValue(value, out var title) ? title : value.ToString();
    }
  }

}
