/*
 * A BindingList that sorts itself in place when a bound grid asks it to. It keeps the sort
 * property and direction so the grid can show them.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Model
{
    /// <summary>
    /// A BindingList that sorts itself when a grid asks it to.
    /// </summary>
    public class SortableBindingList<T> : BindingList<T>
    {
        private bool isSorted;
        private ListSortDirection sortDirection;
        private PropertyDescriptor sortProperty;

        protected override bool SupportsSortingCore => true;
        protected override bool IsSortedCore => isSorted;
        protected override ListSortDirection SortDirectionCore => sortDirection;
        protected override PropertyDescriptor SortPropertyCore => sortProperty;

        protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection direction)
        {
            // With only the default constructor, Items wraps a List<T>, so this cast holds.
            // Sorting that list directly avoids raising one event per item.
            var items = (List<T>)Items;
            // OrderBy is stable, so rows with equal values keep their order. Values are compared
            // with the default comparer, so a column whose values are not IComparable throws here.
            var sorted = direction == ListSortDirection.Ascending
                ? items.OrderBy(i => prop.GetValue(i)).ToList()
                : items.OrderByDescending(i => prop.GetValue(i)).ToList();
            items.Clear();
            items.AddRange(sorted);
            sortProperty = prop;
            sortDirection = direction;
            isSorted = true;
            // A single Reset makes the grid re-read the whole list.
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        /// <summary>
        /// The items stay in their sorted order; only the sort state is forgotten.
        /// </summary>
        protected override void RemoveSortCore()
        {
            isSorted = false;
            sortProperty = null;
        }
    }
}
