/*
 * A BindingList that can be sorted by one property through PropComparer and can move an item one
 * place up or down. Sorting writes the sorted copy back with list events switched off. It then
 * raises a single Reset so bound controls reload once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Belbeno.WinForms.Common.ComponentModel {
  public class BindingListEx<T> : BindingList<T> {

    private bool _isSorted;
    private PropertyDescriptor _sortPropertyDescriptor;
    private ListSortDirection _sortDirection;

    protected override bool SupportsSortingCore {
      get { return true; }
    }

    protected override void ApplySortCore(PropertyDescriptor pProp, ListSortDirection pDirection) {
      List<T> items = new List<T>(Items);
      items.Reverse();
      items.Sort(new PropComparer<T>(pProp, pDirection));
      // Without this, each SetItem would raise its own ItemChanged event during the write-back.
      RaiseListChangedEvents = false;
      try {
        for (Int32 i = 0; i < Count; i++) {
          SetItem(i, items[i]);
        }
        _isSorted = true;
        _sortPropertyDescriptor = pProp;
        _sortDirection = pDirection;
      }
      finally {
        RaiseListChangedEvents = true;
      }
      OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, pProp));
    }

    protected override bool IsSortedCore {
      get { return _isSorted; }
    }

    protected override void RemoveSortCore() {
      // Only the flag is cleared; items keep their sorted order.
      _isSorted = false;
    }

    protected override ListSortDirection SortDirectionCore {
      get { return _sortDirection; }
    }

    protected override PropertyDescriptor SortPropertyCore {
      get { return _sortPropertyDescriptor; }
    }

    public void MoveUp(T item) {
      var index = IndexOf(item);
      // Covers both an item that is not found (-1) and one that is already first (0).
      if (index < 1)
        return;
      SetItem(index, this[index - 1]);
      SetItem(index - 1, item);
      // Arguments are new index then old index: item at 3 moves to 2.
      OnListChanged(new ListChangedEventArgs(ListChangedType.ItemMoved, index - 1, index));
    }

    public void MoveDown(T item) {
      var index = IndexOf(item);
      // -1 means not found; the next check leaves the last item where it is.
      if (index == -1)
        return;
      if (index == Count - 1)
        return;
      SetItem(index, this[index + 1]);
      SetItem(index + 1, item);
      OnListChanged(new ListChangedEventArgs(ListChangedType.ItemMoved, index + 1, index));
    }

  }

}
