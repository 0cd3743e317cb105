/*
 * Supplies the Syncfusion list view with record items that play a one-time fade and scale-in
 * animation for flagged message items, while every other item kind comes from the base generator.
 */
using System.Threading.Tasks;
using Syncfusion.ListView.XForms;
using Xamarin.Forms;

namespace TimesheetExpress.Extensions
{
    public class ItemGeneratorExt : ItemGenerator
    {
        public SfListView listView;

        public ItemGeneratorExt(SfListView listView) : base(listView)
        {
            this.listView = listView;
        }

        protected override ListViewItem OnCreateListViewItem(int itemIndex, ItemType type, object data = null)
        {
            if (type == ItemType.Record)
                return new ListViewItemExt(listView);

            return base.OnCreateListViewItem(itemIndex, type, data);
        }
    }

    public class ListViewItemExt : ListViewItem
    {
        private object itemData;
        private readonly SfListView listView;

        public ListViewItemExt(SfListView listView)
        {
            this.listView = listView;
        }

        /// <summary>
        /// Mirrors BindingContext and raises a change notification, so bindings on the item can use
        /// it.
        /// </summary>
        public object ItemData
        {
            get => itemData;
            set
            {
                itemData = value;
                OnPropertyChanged("ItemData");
            }
        }
        protected override void OnBindingContextChanged()
        {
            ItemData = BindingContext;
            base.OnBindingContextChanged();
        }

        protected override async void OnItemAppearing()
        {
            if (ItemData != null)
            {
                var messageItem = ItemData as MessageItem;

                if (messageItem != null && messageItem.MessageIsAnimated)
                {
                    // The flag is cleared before animating, so a recycled or re-shown item does
                    // not animate again.
                    messageItem.MessageIsAnimated = false;
                    // The item starts fully transparent at zero scale, then fades and scales to
                    // full size together over 750 ms; afterwards the list view's current item is
                    // cleared.
                    Opacity = 0;
                    Scale = 0;
                    await Task.WhenAll(this.FadeTo(1, 750, Easing.CubicInOut), this.ScaleTo(1, 750, Easing.CubicInOut));
                    listView.CurrentItem = null;
                }
            }

            base.OnItemAppearing();
        }
    }
}
