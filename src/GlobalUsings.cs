// Names that both Xamarin.Forms and the Syncfusion controls define: the app means the grid's and the
// Forms' ones wherever it writes them unqualified.
global using ScrollToPosition = Xamarin.Forms.ScrollToPosition;
global using SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode;
global using SwipeEndedEventArgs = Syncfusion.SfDataGrid.XForms.SwipeEndedEventArgs;
global using SwipeStartedEventArgs = Syncfusion.SfDataGrid.XForms.SwipeStartedEventArgs;
