/*
 * Inserts a group header into a Repeater whenever consecutive data items differ. OnDataBinding
 * clears the remembered item; then, for each bound item, OnItemCreated compares it with the
 * previous one through Comparer and, on a difference, instantiates GroupTemplate in a header-typed
 * RepeaterItem placed first among that item's controls. Items are compared only in creation order,
 * so sorted data gives one header per run.
 */
using System.Collections;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Sellalin.Web.UI
{
    /// <summary>
    /// A Repeater that puts its GroupTemplate before the first item and before each item that the
    /// Comparer finds different from the item before it. The group template binds to that item.
    /// </summary>
    public class GroupByRepeater : Repeater
    {
        private ITemplate groupTemplate;
        private IComparer comparer;
        /// <summary>
        /// Last data item seen in this binding; it is null before the first, so the first item is
        /// compared with null.
        /// </summary>
        private object lastDataItem;

        [Browsable(false)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [TemplateContainer(typeof(RepeaterItem))]
        public ITemplate GroupTemplate
        {
            get { return groupTemplate; }
            set { groupTemplate = value; }
        }

        public IComparer Comparer
        {
            get { return comparer; }
            set { comparer = value; }
        }

        protected override void OnDataBinding(System.EventArgs e)
        {
            // Cleared so a rebind does not compare its first item with the previous binding's last
            // item.
            lastDataItem = null;
            base.OnDataBinding(e);
        }

        protected override void OnItemCreated(RepeaterItemEventArgs e)
        {
            RepeaterItem item = e.Item;
            // Headers, footers, separators and items without a DataItem are skipped and leave
            // lastDataItem unchanged.
            if (item.DataItem != null && groupTemplate != null &&
                (ListItemType.Item == item.ItemType || ListItemType.AlternatingItem == item.ItemType))
            {
                if (comparer.Compare(lastDataItem, item.DataItem) != 0)
                {
                    // Uses the current item's index, and binds the template to the current item's
                    // data.
                    RepeaterItem group = new RepeaterItem(item.ItemIndex, ListItemType.Header);
                    group.DataItem = item.DataItem;
                    groupTemplate.InstantiateIn(group);
                    // Index 0 puts the group before the item template's own controls inside the
                    // same RepeaterItem.
                    item.Controls.AddAt(0, group);
                }
                lastDataItem = item.DataItem;
            }
            base.OnItemCreated(e);
        }
    }
}
