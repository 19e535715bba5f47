using System.Windows;

using System.Windows.Controls;



// QuavoNia Word Add-In — the helper's popup: a question or a result, with the full report below it.



namespace RenlaBex

{

    public partial class PopupWindow : Window

    {

        // The text of the button that was clicked. Stays null when the window is closed without one.
        private string answer;



        private PopupWindow()

        {

            InitializeComponent();

        }



        // Shows the popup over owner and waits for it. Returns the text of the button clicked, or
        // null when the window was closed without one.
        // wideWindow is for the long texts (the store-removal steps, the check report, the task
        // logs). showAsWarning is for the Cancel/Continue questions: they show the warning sign and
        // have Cancel as the default button, so that Enter does not go on.
        public static string Ask(Window owner, string title, string warning, string[] buttons, string report, bool wideWindow, bool showAsWarning)
        {
            PopupWindow popup = new PopupWindow();
            popup.Owner = owner;
            popup.Title = title;
            popup.WarningText.Text = warning;

            if (wideWindow == true)
            {
                popup.Width = 640;
            }

            if (showAsWarning == true)
            {
                popup.WarningSign.Visibility = Visibility.Visible;
            }

            // Read-only, but still selectable, so the report can be copied.
            if (report != null)
            {
                popup.ReportBox.Text = report;
                popup.ReportBox.Visibility = Visibility.Visible;
            }

            foreach (string buttonText in buttons)
            {
                Button button = new Button();
                button.Content = buttonText;
                button.Width = 90;
                button.Margin = new Thickness(4);

                // Enter clicks Cancel on a warning, and the first button otherwise.
                if (showAsWarning == true)
                {
                    button.IsDefault = (buttonText == "Cancel");
                }
                else
                {
                    button.IsDefault = (popup.ButtonRow.Children.Count == 0);
                }

                button.Click += (sender, e) =>
                {
                    popup.answer = buttonText;
                    popup.Close();
                };
                popup.ButtonRow.Children.Add(button);
            }

            popup.ShowDialog();
            return popup.answer;
        }



        // The last word before the helper closes itself: the text and a single OK.
        public static void ShowGoodbye(Window owner, string text)
        {
            Ask(owner, owner.Title, text, new string[] { "OK" }, null, false, false);
        }

    }

}
