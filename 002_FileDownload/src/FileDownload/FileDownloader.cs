/*
 * Downloads a URI to a local file on a background thread, appending to any bytes already on disk
 * when the server supports byte ranges. Start and Resume both go through StartDownload, which
 * spawns a thread running DownloadProc; Pause and Cancel only change the shared state field, which
 * the copy loop checks after each chunk it writes. Progress and status reach callers through two
 * delegates that are registered under a lock and raised from the worker thread. Started and
 * Resumed are the exception, raised on the caller's thread before the worker starts.
 * DiscardPartialFile can remove the file on disk afterwards.
 */
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;

namespace FileDownload
{
    class FileDownloader {
        private System.Threading.Thread downloadThread;
        private string filePath;
        private System.Uri source;
        /// <summary>
        /// Last whole percent sent to progress handlers; ProgressPercent returns it, and
        /// DiscardPartialFile reads it to decide whether the download finished.
        /// </summary>
        private int progressPercent;
        /// <summary>
        /// Written by Pause, Cancel and StartDownload on the caller's thread, and read by the copy
        /// loop and the final status checks on the worker thread.
        /// </summary>
        private DownloadState state;
        private ProgressChangedHandler progressChanged;
        private StatusChangedHandler statusChanged;
        /// <summary>
        /// Guards only adding and removing handlers; the raising code copies the delegate to a
        /// local instead of taking this lock.
        /// </summary>
        private readonly object handlerLock = new object();
        private enum DownloadState
        {
            Downloading = 0,
            Paused,
            Cancelled
        }
        public enum StatusCode
        {
            Started = 0,
            Completed,
            Paused,
            Cancelled,
            Resumed,
            Failed
        }

        public delegate void ProgressChangedHandler(object sender, int percent);
        public delegate void StatusChangedHandler(object sender, StatusCode status);

        private void DownloadProc() {
            try {
                long received = 0;
                // The length of an existing file is the resume point, so Resume after Pause
                // continues where the last run stopped.
                if (File.Exists(filePath)) {
                    FileInfo existing = new FileInfo(filePath);
                    received = existing.Length;
                }
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(source);
                if (received > 0) {
                    // Asks the server only for bytes from that offset onward.
                    request.AddRange(received);
                }
                var response = request.GetResponse();
                // When the server sends only the rest, the full size is the bytes still to come
                // plus the bytes already on disk. For example, 3000 bytes on disk plus a
                // ContentLength of 7000 gives a total of 10000.
                var total = response.ContentLength + received;
                // Case-insensitive match; any other value or a missing header counts as no range
                // support.
                var acceptsRanges = string.Compare(response.Headers["Accept-Ranges"], "bytes", true) == 0;
                byte[] buffer = new byte[1024];
                using (response)
                using (var output = File.OpenWrite(filePath)) {
                    if (acceptsRanges) {
                        // Moves to the end of the file so the new bytes are appended after the
                        // ones already there.
                        output.Seek(0, System.IO.SeekOrigin.End);
                    }
                    else {
                        // Without range support the server sends the whole file, so the total is
                        // its length alone and progress counts again from zero.
                        total -= received;
                        received = 0;
                    }
                    using (var input = response.GetResponseStream()) {
                        int read = input.Read(buffer, 0, buffer.Length);
                        // The loop ends at end of stream or once Pause or Cancel has changed
                        // state, so a pause takes effect only after the current Read returns.
                        while (read > 0 && state == DownloadState.Downloading) {
                            output.Write(buffer, 0, read);
                            received += read;
                            // Example: 5000 of 10000 bytes gives 50; the handler fires only when
                            // this whole number changes, so at most once per percent step.
                            int percent = (int)(((double)received / total) * 100);
                            if (percent != progressPercent) {
                                progressPercent = percent;
                                // Copying to a local first means a handler removed on another
                                // thread between the null check and the call cannot cause a call
                                // through null.
                                var progressHandler = progressChanged;
                                if (progressHandler != null) {
                                    progressHandler(this, percent);
                                }
                            }
                            read = input.Read(buffer, 0, buffer.Length);
                            output.Flush();
                        }
                        input.Close();
                    }
                    output.Flush();
                    output.Close();
                }
                // A cancelled download whose file is shorter than total has that file deleted
                // here, and progress goes back to 0. A paused one keeps its file for Resume.
                if (state == DownloadState.Cancelled) {
                    if (received < total && File.Exists(filePath))
                        File.Delete(filePath);
                    progressPercent = 0;
                }
                var statusHandler = statusChanged;
                if (statusHandler != null) {
                    // Paused is checked first, so a pause set after the last chunk still reports
                    // Paused rather than Completed.
                    if (state == DownloadState.Paused) {
                        statusHandler(this, StatusCode.Paused);
                    }
                    else if (received >= total) {
                        // A total of zero or less is reported as Failed rather than Completed.
                        if (total > 0) {
                            statusHandler(this, StatusCode.Completed);
                        }
                        else {
                            statusHandler(this, StatusCode.Failed);
                        }
                    }
                    else if (state == DownloadState.Cancelled) {
                        statusHandler(this, StatusCode.Cancelled);
                    }
                }
            }
            catch (System.IO.IOException ioException) {
                // Each failure is written to an attached debugger's log under its own category and
                // reported to status handlers as Failed.
                System.Diagnostics.Debugger.Log(0, "FileDownloadLibrary:IOException", ioException.ToString());
                var statusHandler = statusChanged;
                if (statusHandler != null) {
                    statusHandler(this, StatusCode.Failed);
                }
            } catch (System.Net.WebException webException) {
                System.Diagnostics.Debugger.Log(0, "FileDownloadLibrary:WebException", webException.ToString());
                var statusHandler = statusChanged;
                if (statusHandler != null) {
                    statusHandler(this, StatusCode.Failed);
                }
            } catch (Exception exception) {
                System.Diagnostics.Debugger.Log(0, "FileDownloadLibrary:Exception", exception.ToString());
                var statusHandler = statusChanged;
                if (statusHandler != null) {
                    statusHandler(this, StatusCode.Failed);
                }
            }
        }
        
        private bool StartDownload(bool resumed)
        {
            // Only one worker runs at a time; a second Start or Resume while it is alive returns
            // false and changes nothing.
            if (IsRunning()) {
                return false;
            }
            downloadThread = new Thread(DownloadProc);
            // Set before the thread starts so the loop sees Downloading on its first check; this
            // also clears an earlier Paused or Cancelled.
            state = DownloadState.Downloading;
            var statusHandler = statusChanged;
            if (statusHandler != null) {
                if (resumed) {
                    statusHandler(this, StatusCode.Resumed);
                }
                else {
                    statusHandler(this, StatusCode.Started);
                }
            }
            downloadThread.Start();
            return true;
        }

        public void AddProgressChanged(ProgressChangedHandler handler)
        {
            lock (handlerLock) {
                progressChanged += handler;
            }
        }

        public void RemoveProgressChanged(ProgressChangedHandler handler)
        {
            lock (handlerLock) {
                progressChanged -= handler;
            }
        }

        public void AddStatusChanged(StatusChangedHandler handler)
        {
            lock (handlerLock) {
                statusChanged += handler;
            }
        }

        public void RemoveStatusChanged(StatusChangedHandler handler)
        {
            lock (handlerLock) {
                statusChanged -= handler;
            }
        }

        public bool Pause(bool force = false)
        {
            // Returns false when no worker is alive; otherwise the worker notices the change after
            // its current chunk and raises Paused.
            if (IsRunning()) {
                state = DownloadState.Paused;
                return true;
            }
            return false;
        }

        public bool Cancel()
        {
            if (IsRunning()) {
                // Works like Pause, but afterwards the worker deletes a file shorter than the
                // total and resets progress to 0.
                state = DownloadState.Cancelled;
                return true;
            }
            return false;
        }

        public int ProgressPercent()
        {
            return progressPercent;
        }

        public System.Uri Source()
        {
            return source;
        }

        public bool Resume()
        {
            return StartDownload(true);
        }

        public bool Start()
        {
            return StartDownload(false);
        }

        public bool IsRunning()
        {
            // False before the first Start and again once the worker thread has ended.
            return downloadThread != null && downloadThread.IsAlive;
        }

        public void DiscardPartialFile(bool keepIfComplete) {
            // The file survives only when keepIfComplete is true and the last reported progress is
            // 100.
            if (progressPercent != 100 || !keepIfComplete) {
                try {
                    if (filePath != null && File.Exists(filePath)) {
                        File.Delete(filePath);
                        progressPercent = 0;
                        // These fields are cleared only when a file was actually deleted; if no
                        // file existed they stay set.
                        filePath = null;
                        source = null;
                    }
                }
                catch (System.IO.IOException ioException) {
                    System.Diagnostics.Debugger.Log(0, "FileDownloadLibrary:IOException", ioException.ToString());
                }
                catch (Exception exception) {
                    System.Diagnostics.Debugger.Log(0, "FileDownloadLibrary:Exception", exception.ToString());
                }
            }
        }

        /// <summary>
        /// Stores the target only; no request is made until Start or Resume.
        /// </summary>
        public FileDownloader(Uri source, string filePath) {
            this.source = source;
            this.filePath = filePath;
        }
    }
}
