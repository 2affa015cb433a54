using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using SELTERO.Addin.Services;

namespace SELTERO.Addin.Ui
{
    public partial class LicenseWindow : Window
    {
        public enum LicenseAction { Close, Activate, Subscribe, CancelSubscription }

        public LicenseAction Result { get; private set; } = LicenseAction.Close;

        /// <summary>The key typed in the key box when Activate was pressed.</summary>
        public string ActivationKey { get; private set; } = "";

        /// <param name="message">Shown with its &lt;a href="..."&gt; parts as links.</param>
        /// <param name="useAllowed">False at the trial gate; true when the chat window opens it while use is allowed.</param>
        /// <param name="isDirectKey">The configured key is a direct SELTERO- licence key, which can be cancelled.</param>
        public LicenseWindow(string message, bool useAllowed, bool isDirectKey)
        {
            InitializeComponent();
            heading_text.Text = useAllowed ? "License" : "A license is needed to continue";
            machine_id_box.Text = TrialService.GetMachineIdPublic();
            cancel_subscription_button.Visibility = isDirectKey ? Visibility.Visible : Visibility.Collapsed;

            int at = 0;
            foreach (Match m in Regex.Matches(message ?? "", "<a href=\"([^\"]*)\">(.*?)</a>"))
            {
                message_text.Inlines.Add(new Run(message.Substring(at, m.Index - at)));
                var link = new Hyperlink(new Run(m.Groups[2].Value)) { NavigateUri = new Uri(m.Groups[1].Value) };
                link.RequestNavigate += (s, e) =>
                    Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                message_text.Inlines.Add(link);
                at = m.Index + m.Length;
            }
            message_text.Inlines.Add(new Run((message ?? "").Substring(at)));
        }

        private void Finish(LicenseAction action)
        {
            Result = action;
            DialogResult = action != LicenseAction.Close;
            Close();
        }

        private void OnActivate(object sender, RoutedEventArgs e)
        {
            ActivationKey = (key_box.Text ?? "").Trim();
            Finish(LicenseAction.Activate);
        }

        private void OnSubscribe(object sender, RoutedEventArgs e) => Finish(LicenseAction.Subscribe);

        private void OnCancelSubscription(object sender, RoutedEventArgs e) => Finish(LicenseAction.CancelSubscription);

        private void OnClose(object sender, RoutedEventArgs e) => Finish(LicenseAction.Close);
    }
}
