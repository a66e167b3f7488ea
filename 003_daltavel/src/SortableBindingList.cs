/*
 * Sorts a BindingList's items by a property descriptor, in place, and reports the result as one
 * Reset change. Bound views then redraw once, not once per item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace daltavel
{
    /// <summary>
    /// A BindingList that sorts its items in place by a property, so a BindingSource with Sort
    /// set and grid header clicks work. The sort is stable.
    /// </summary>
    public class SortableBindingList<T> : BindingList<T>
    {
        private bool isSorted;
        private PropertyDescriptor sortProperty;
        private ListSortDirection sortDirection;

        protected override bool SupportsSortingCore { get { return true; } }
        protected override bool IsSortedCore { get { return isSorted; } }
        protected override PropertyDescriptor SortPropertyCore { get { return sortProperty; } }
        protected override ListSortDirection SortDirectionCore { get { return sortDirection; } }

        protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection direction)
        {
            // Nulls come before any value, and the values must implement IComparable. Example:
            // values 3, null, 1 sort ascending as null, 1, 3.
            Comparison<object> compare = (a, b) =>
            {
                if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
                return ((IComparable)a).CompareTo(b);
            };
            // ToList fixes the sorted order before Items is cleared. OrderBy is deferred, so
            // without it the source would already be empty when enumerated.
            List<T> sorted = direction == ListSortDirection.Ascending
                ? Items.OrderBy(i => prop.GetValue(i), Comparer<object>.Create(compare)).ToList()
                : Items.OrderByDescending(i => prop.GetValue(i), Comparer<object>.Create(compare)).ToList();
            // Writing to Items directly raises no per-item events, and the Reset below replaces
            // them.
            Items.Clear();
            foreach (T item in sorted)
            {
                Items.Add(item);
            }
            sortProperty = prop;
            sortDirection = direction;
            isSorted = true;
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        protected override void RemoveSortCore()
        {
            // Only the sort state is cleared; the items keep their sorted order.
            isSorted = false;
            sortProperty = null;
        }
    }
}
