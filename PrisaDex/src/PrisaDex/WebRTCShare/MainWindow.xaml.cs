/*
 * Shows a small window that presents a channel link as text and as a QR code, with either the
 * incoming or the outgoing layout, and offers ways to pass the link on: copy it, e-mail it, open
 * links in the browser or launch Studio Monitor. The constructor fills in all the controls once,
 * and the Loaded handler then starts a one-second timer. Each tick counts down the HideBtnText
 * label, which reaches the bound button through PropertyChanged, and after ten ticks the whole
 * application shuts down. The user can stop the countdown, which leaves the window open until Hide
 * is pressed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using QRCoder;
using System.Net;
using Framework.UI.Localization;

namespace PrisaDex.WebRTCShare
{
    public partial class MainWindow : INotifyPropertyChanged
    {
        /// <summary>
        /// Number of timer ticks counted so far; the tenth tick ends the application.
        /// </summary>
        private int m_SecElapsed;
        /// <summary>
        /// Ticks arrive on a thread-pool thread, so UI work done from them has to go through the
        /// Dispatcher.
        /// </summary>
        private readonly Timer m_Timer = new Timer(1000);

        private static readonly string HIDE_TXT = LocalizedString.GetStringResource("Hide");
        /// <summary>
        /// Bound from the window markup through DataContext; it starts as "Hide 10" and counts down
        /// once per second.
        /// </summary>
        public string HideBtnText
        {
            get
            {
                return m_hideBtnText;
            }
            set
            {
                if (m_hideBtnText.Equals(value))
                    return;

                m_hideBtnText = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HideBtnText"));
            }
        }

        /// <summary>
        /// Looks for Studio Monitor in a sibling folder of this program's base directory.
        /// </summary>
        private static readonly string STUDIO_MONITOR_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\Studio Monitor\\Application.Network.StudioMonitor.x64.exe");

        /// <summary>
        /// Defaults to empty rather than null, so the Replace call in OnShowInStudioMonitorClicked
        /// works even when no name was given; launching then passes "host ()".
        /// </summary>
        private readonly string m_NDIChannelName = string.Empty;
        private readonly string m_NDIChannelUrl;
        private readonly bool m_isIncoming;
        private string m_hideBtnText = $"{HIDE_TXT} 10";

        public event PropertyChangedEventHandler PropertyChanged;

        public MainWindow(string urlArg = "_blank", string channelNameArg = null, bool isIncomingArg = false)
        {
            m_NDIChannelUrl = urlArg;
            m_isIncoming = isIncomingArg;
            InitializeComponent();

            var processes = Process.GetProcessesByName("Application.RemoteConnectionManager");
            if (processes.Length != 0)
            {
                try
                {
                    // Writes the non-public owner-handle field of Window through reflection, so
                    // the first such process's main window becomes this window's owner without a
                    // WPF Window object for it.
                    typeof(Window).InvokeMember("_ownerHandle", System.Reflection.BindingFlags.SetField | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, this, new object[] { processes[0].MainWindowHandle });
                }
                catch
                {
                    // Do nothing, we just couldn't set the owner window.
                }
            }

            if (!string.IsNullOrEmpty(channelNameArg))
            {
                m_NDIChannelName = channelNameArg;
                WindowTitle.Text = m_NDIChannelName;
            }

            // Outgoing is the layout the markup shows by default, so only the incoming case swaps
            // the two grids.
            if (m_isIncoming)
            {
                // Show incoming content
                ContentGrid.Visibility = Visibility.Collapsed;
                ContentGridIncoming.Visibility = Visibility.Visible;
            }

            GUIIDLinkText.Text = m_NDIChannelUrl;
            GUIIDLinkTextIncoming.Text = m_NDIChannelUrl;

            Loaded += MainWindow_Loaded;

            // QR code
            using (var qrGenerator = new QRCodeGenerator())
            using (var qrCodeData = qrGenerator.CreateQrCode(m_NDIChannelUrl, QRCodeGenerator.ECCLevel.M))
            using (var qrCode = new XamlQRCode(qrCodeData))
            {
                // Builds the QR code with 20 pixels per module, and both layouts share the one
                // image.
                var drawingImage = qrCode.GetGraphic(20);
                QRCodeImage.Source = drawingImage;
                QRCodeImageIncoming.Source = drawingImage;
            }

            // Lets the markup bind to HideBtnText on this window.
            DataContext = this;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The countdown starts only once the window is shown, so the ten seconds cover the
            // time it is visible.
            m_Timer.Elapsed += Timer_Elapsed;
            m_Timer.Start();
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // A tick that was already queued when the countdown was stopped does nothing.
            if (!m_Timer.Enabled)
                return;

            m_SecElapsed++;
            // For example, after 3 ticks the label reads "Hide 7". On the tenth tick the timer is
            // disposed and Shutdown runs on the UI thread.
            if (m_SecElapsed >= 10)
            {
                m_Timer.Dispose();
                Dispatcher.Invoke(() => { System.Windows.Application.Current.Shutdown(); });
                return;
            }
            HideBtnText = $"{HIDE_TXT} {10 - m_SecElapsed}";
        }

        private void StopHideTimer(object sender, RoutedEventArgs e)
        {
            // Disposing disables the timer, so any later tick returns at the Enabled check and the
            // label stays as plain "Hide".
            if (m_Timer != null && m_Timer.Enabled)
            {
                m_Timer.Dispose();
                HideBtnText = HIDE_TXT;
            }
        }

        private void HyperlinkNavigateToPrivacy(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void HyperlinkNavigateToGUID(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void EmailTextBoxKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter in the e-mail box acts like the Share button; KeyEventArgs is a
                // RoutedEventArgs, so it can be passed straight through.
                ShareButtonClicked(sender, e);
            }
        }

        private void CopyToClipboardClicked(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement ?? CopyToClipboard;
            // The copy runs later on the UI dispatcher, and each outcome reports itself through
            // the tooltip of the clicked element, or of CopyToClipboard when the sender is not a
            // FrameworkElement.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!string.IsNullOrEmpty(m_NDIChannelUrl))
                {
                    try
                    {
                        var dataObject = new System.Windows.DataObject();
                        dataObject.SetData(System.Windows.DataFormats.Text, m_NDIChannelUrl);
                        // Passing true with Flush keeps the text on the clipboard after this
                        // application exits.
                        Clipboard.SetDataObject(dataObject, true);
                        Clipboard.Flush();

                        var result = Clipboard.GetData(DataFormats.Text) as string;
                        // Reading the text back catches another program that replaced it; an empty
                        // read-back still counts as success.
                        if (!string.IsNullOrEmpty(result) && !result.Equals(m_NDIChannelUrl))
                        {
                            button.ToolTip = LocalizedString.GetStringResource("CantCopyToClipboard");
                            e.Handled = true;
                            return;
                        }
                    }
                    catch
                    {
                        // The clipboard is held by another program, so the link was not copied.
                        button.ToolTip = LocalizedString.GetStringResource("CantCopyToClipboard");
                        e.Handled = true;
                        return;
                    }
                }
                else
                {
                    button.ToolTip = LocalizedString.GetStringResource("NothingToCopyToClipboard");
                    e.Handled = true;
                    return;
                }

                button.ToolTip = LocalizedString.GetStringResource("CopiedToClipboard");
                e.Handled = true;
            }));
        }

        private void ShareButtonClicked(object sender, RoutedEventArgs e)
        {
            // The link is percent-escaped so its own ? and & do not break the mailto query, and
            // each %0d%0a is a line break in the body.
            Process.Start("mailto: ?subject=NDI Remote Link&body=Use this link to share your camera feed or receive broadcasted video. %0d%0a%0d%0aLink:%0d%0a" + Uri.EscapeDataString(m_NDIChannelUrl) + "%0d%0a%0d%0a");
            e.Handled = true;
        }

        private void HideButtonClicked(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
            e.Handled = true;
        }

        private void OnShowInStudioMonitorClicked(object sender, RoutedEventArgs e)
        {
            var startInfo = new ProcessStartInfo
            {
                CreateNoWindow = false,
                UseShellExecute = false,
                FileName = STUDIO_MONITOR_PATH,
                Arguments = $"\"{Dns.GetHostName()} ({m_NDIChannelName.Replace("\"", string.Empty)})\""
            };

            try
            {
                // A missing or failing Studio Monitor is ignored, so the window stays open.
                Process.Start(startInfo);
            }
            catch
            {
            }
        }

        private void TitleBarHeaderRectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window has its own title bar, so dragging the header rectangle moves the window.
            DragMove();
        }
    }
}
