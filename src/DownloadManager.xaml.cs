using System;
using System.ComponentModel;
using System.Net;
using System.Windows;
using NavigateProInstallerExe;

namespace DownloadExchange
{
    /// <summary>
    /// Downloads the installation zip in its own small window, owned by the main window. When the
    /// download ends, complete, failed or cancelled, it sets the main window's
    /// m_downloadCompletedSignalEvent, which releases the worker waiting for it.
    /// </summary>
    public partial class DownloadManager : Window
    {
        public bool m_isDownloadFileSuccess = false;
        public bool m_isQuitRequested = false;

        private MainWindow m_mainWindow;
        private WebClient m_webClient;

        public bool IsDownLoading { get; private set; }

        public DownloadManager(MainWindow mainWindow)
        {
            InitializeComponent();
            m_mainWindow = mainWindow;
        }

        /// <summary>
        /// Shows the window and starts downloading address to location; returns at once unless
        /// isModal.
        /// </summary>
        public void DownloadFile(string address, string location, bool isModal)
        {
            m_isDownloadFileSuccess = false;
            m_isQuitRequested = false;
            DownloadProgressBar.Value = 0;
            DownloadStatusText.Text = "Downloading " + address;

            m_webClient = new WebClient();
            m_webClient.DownloadProgressChanged += (sender, e) => DownloadProgressBar.Value = e.ProgressPercentage;
            m_webClient.DownloadFileCompleted += DownloadFileCompleted;
            IsDownLoading = true;
            m_webClient.DownloadFileAsync(new Uri(address), location);

            Owner = m_mainWindow;
            if (isModal)
            {
                ShowDialog();
            }
            else
            {
                Show();
            }
        }

        /// <summary>
        /// Cancels the running download; quit asks the installer to exit once it has ended.
        /// </summary>
        public void CancelDownload(bool quit)
        {
            m_isQuitRequested = quit;
            if (IsDownLoading)
            {
                m_webClient.CancelAsync();
            }
        }

        private void DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            IsDownLoading = false;
            m_isDownloadFileSuccess = !e.Cancelled && (e.Error == null);
            if (e.Error != null)
            {
                DownloadStatusText.Text = "Download failed: " + e.Error.Message;
            }
            else if (e.Cancelled)
            {
                DownloadStatusText.Text = "Download cancelled";
            }
            m_webClient.Dispose();
            m_mainWindow.m_downloadCompletedSignalEvent.Set();
        }

        private void DownloadCancelButton_Click(object sender, RoutedEventArgs e)
        {
            CancelDownload(true);
        }
    }
}
