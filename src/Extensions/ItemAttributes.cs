/*
 * Plain settable holder for one form field's column span, editor, group, hint, label, order and
 * read-only flag, with no behaviour of its own.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace TimesheetExpress.Extensions
{
    public class ItemAttributes
    {
        public int ColumnSpan { get; set; }
        public string Editor { get; set; }
        public string Group { get; set; }
        public string Hint { get; set; }
        public string Label { get; set; }
        public int Order { get; set; }
        public bool ReadOnly { get; set; }
    }
}
