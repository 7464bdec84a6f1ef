/*
 * Orders two objects by the value of one property. Nulls go first when ascending and last when
 * descending. Values that are not IComparable count as equal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Belbeno.WinForms.Common.ComponentModel {

  public class PropComparer<TObject> : IComparer<TObject> {
    private readonly PropertyDescriptor mProp;
    private readonly ListSortDirection mDirection;

    public PropComparer(PropertyDescriptor pProp, ListSortDirection pDirection) {
      mProp = pProp;
      mDirection = pDirection;
    }

    public int Compare(TObject obj1, TObject obj2) {
      var val1 = mProp.GetValue(obj1);
      var val2 = mProp.GetValue(obj2);
      if (val1 == null) {
        if (val2 != null) {
          return mDirection.Equals(ListSortDirection.Descending) ? 1 : -1;
        }
        else {
          return 0;
        }
      }
      if (val2 == null) {
        if (val1 != null) {
          return mDirection.Equals(ListSortDirection.Descending) ? -1 : 1;
        }
        else {
          return 0;
        }
      }
      // Non-comparable values return 0, so their relative order is left to the sort.
      var comp1 = val1 as IComparable;
      if (comp1 == null)
        return 0;
      // Descending negates the result: values 3 and 5 give a negative result ascending and a
      // positive one descending, so 5 comes first.
      return mDirection == ListSortDirection.Ascending ? comp1.CompareTo(val2)
          : -comp1.CompareTo(val2);
    }
  }

}
