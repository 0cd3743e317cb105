// Stand-in for Syncfusion's custom data form editors (Syncfusion.SfDataForm.XForms, namespace .Editors): an editor
// registered on SfDataForm.RegisterEditor creates, initialises and wires its view; UpdateEditor calls OnUpdateValue.
using Xamarin.Forms;

namespace Syncfusion.XForms.DataForm.Editors
{
    public abstract class DataFormEditorBase
    {
        protected DataFormEditorBase(SfDataForm dataForm)
        {
            DataForm = dataForm;
        }

        protected SfDataForm DataForm { get; }

        internal abstract View CreateView(DataFormItem item);
        internal abstract void UpdateView(DataFormItem item, View view);
        internal abstract void CommitView(View view);
        internal abstract void UnwireView(View view);
    }

    public abstract class DataFormEditor<T> : DataFormEditorBase where T : View
    {
        protected DataFormEditor(SfDataForm dataForm)
            : base(dataForm)
        {
        }

        protected abstract T OnCreateEditorView(DataFormItem dataFormItem);

        protected virtual void OnInitializeView(DataFormItem dataFormItem, T view)
        {
        }

        protected virtual void OnCommitValue(T view)
        {
        }

        /// <summary>By default the view is initialised again from the item's value.</summary>
        protected virtual void OnUpdateValue(DataFormItem dataFormItem, T view)
        {
            OnInitializeView(dataFormItem, view);
        }

        protected virtual void OnWireEvents(T view)
        {
        }

        protected virtual void OnUnWireEvents(T view)
        {
        }

        internal override View CreateView(DataFormItem item)
        {
            T view = OnCreateEditorView(item);
            OnInitializeView(item, view);
            OnWireEvents(view);
            return view;
        }

        internal override void UpdateView(DataFormItem item, View view) => OnUpdateValue(item, (T)view);

        internal override void CommitView(View view) => OnCommitValue((T)view);

        internal override void UnwireView(View view) => OnUnWireEvents((T)view);
    }
}
