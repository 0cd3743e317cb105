/*
 * Extension methods that give a Syncfusion data form the app's look (the label and editor styling
 * of DataFormLayoutManagerExt, or DataFormLayoutManagerDarkBackground on dark pages) before it is
 * bound to its object, and that apply a page's ItemAttributes to a generated item.
 */
using Syncfusion.XForms.DataForm;

namespace TimesheetExpress.Extensions
{
    public static class CustomDataForm
    {
        public static void Initialize(this SfDataForm dataForm, object dataObject)
        {
            dataForm.LayoutManager = new DataFormLayoutManagerExt(dataForm);
            dataForm.DataObject = dataObject;
        }

        public static void InitializeForDarkBackground(this SfDataForm dataForm, object dataObject)
        {
            dataForm.LayoutManager = new DataFormLayoutManagerDarkBackground(dataForm);
            dataForm.DataObject = dataObject;
        }

        /// <summary>
        /// With useHintAsLabel the hint is shown in place of the label (as on the sign-up page);
        /// hideLabel removes the label altogether.
        /// </summary>
        public static void SetAttributes(this DataFormItem dataFormItem, ItemAttributes itemAttributes, bool useHintAsLabel = false, bool hideLabel = false)
        {
            dataFormItem.LabelText = useHintAsLabel && !string.IsNullOrEmpty(itemAttributes.Hint) ? itemAttributes.Hint : itemAttributes.Label;
            dataFormItem.PlaceHolderText = itemAttributes.Hint;
            dataFormItem.Order = itemAttributes.Order;
            dataFormItem.IsReadOnly = itemAttributes.ReadOnly;
            dataFormItem.ShowLabel = !hideLabel;

            if (itemAttributes.ColumnSpan > 0)
                dataFormItem.ColumnSpan = itemAttributes.ColumnSpan;
            if (!string.IsNullOrEmpty(itemAttributes.Editor))
                dataFormItem.Editor = itemAttributes.Editor;
            if (!string.IsNullOrEmpty(itemAttributes.Group))
                dataFormItem.GroupName = itemAttributes.Group;
        }
    }
}
