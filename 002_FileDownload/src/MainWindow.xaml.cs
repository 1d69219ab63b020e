/*
 * Window code that shows the Module_F86F control with its image and name, activates it once the
 * window has loaded and cleans it up when the window closes. It also drives one FileDownloader at
 * a time from start, pause, resume and cancel buttons. The downloader field holds the latest
 * download, and its progress and status callbacks are marshalled onto the UI thread through the
 * dispatcher.
 */
using System;
using System.Windows;
using F86F;

namespace FileDownload
{
    /// <summary>
    /// Shows the F86F module above one download. Both run threads of their own that keep the
    /// process alive, so closing the window ends them.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly Module_F86F module = new Module_F86F();
        private FileDownloader downloader;

        public MainWindow()
        {
            InitializeComponent();
            img_module.Source = module.GetImage();
            txt_module.Text = module.GetName();
            module_host.Content = module;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            module.ActivateModule();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            module.Cleanup();
            if (downloader != null) downloader.Cancel();
        }

        private void btn_start_Click(object sender, RoutedEventArgs e)
        {
            // A second click while a download runs is ignored, so the running downloader is not
            // replaced and left unreachable.
            if (downloader != null && downloader.IsRunning()) return;
            Uri source;
            // A relative or malformed address stops here with a status message and leaves any
            // earlier downloader in place.
            if (!Uri.TryCreate(txt_url.Text, UriKind.Absolute, out source))
            {
                txt_status.Text = "Not a valid URL";
                return;
            }
            downloader = new FileDownloader(source, txt_file.Text);
            // The callbacks come on the download thread.
            downloader.AddProgressChanged((s, percent) => Dispatcher.BeginInvoke(new Action(() => prg_download.Value = percent)));
            downloader.AddStatusChanged((s, status) => Dispatcher.BeginInvoke(new Action(() => txt_status.Text = status.ToString())));
            downloader.Start();
        }

        private void btn_pause_Click(object sender, RoutedEventArgs e)
        {
            if (downloader != null) downloader.Pause();
        }

        private void btn_resume_Click(object sender, RoutedEventArgs e)
        {
            if (downloader != null) downloader.Resume();
        }

        private void btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            if (downloader != null) downloader.Cancel();
        }
    }
}
