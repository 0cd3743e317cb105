/*
 * DataTemplate subclass whose constructor fills ValidationTemplate with a nested template. That
 * template builds a word-wrapping, tomato-colored Label with fixed text on a transparent
 * background. The outer template itself is created without content.
 */
using Xamarin.Forms;

namespace TimesheetExpress.Helpers
{
    public class ValidationDataTemplate : DataTemplate
    {
        public DataTemplate ValidationTemplate { get; set; }

        public ValidationDataTemplate()
        {

            // Each time the nested template is used it runs this lambda, so every use gets a new
            // Label. Because the property has a public setter, callers can replace the template.
            ValidationTemplate = new DataTemplate(() =>
                                                  {
                                                      var label = new Label
                                                                  {
                                                                      Text      = "test one two three four five six seven eight nine ten",
                                                                      TextColor = Color.Tomato
                                                                  };
                                                      label.BackgroundColor   = Color.Transparent;
                                                      label.LineBreakMode     = LineBreakMode.WordWrap;
                                                      return label;
                                                  });
        }
    }
}
