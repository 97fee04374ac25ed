/*
 * Backs up and restores a device configuration by POSTing XML to /cgi-bin/stw.cgi on the host that
 * served the page, and registers itself with page script as ConfigurationControl. Each path builds
 * the request in its click handler, writes the body in BeginRequestStreamCallback and finishes in
 * BeginResponseCallback. The shared _isRestore flag, set before sending, decides both the body and
 * how the response is handled. Backup saves the returned bytes, minus any leading zero bytes, into
 * the file chosen in the save dialog. Restore base64-encodes the chosen file and sends it, while a
 * background thread resends it and finally probes /cgi-bin/onvifconf if no response arrives.
 * Outcomes reach the page through the script functions OnClickBackup, OnClickRestore and
 * OnRestoreFailure.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.Text;
using System.IO;
using System.Windows.Browser;
using ConfigBackupRestore.Resources;
using System.Diagnostics;

namespace ConfigBackupRestore
{
    [ScriptableType]
    public partial class MainPage : UserControl
    {
        /// <summary>
        /// Kept so the response callback can write into the file the user picked, once the download
        /// finishes.
        /// </summary>
        private SaveFileDialog _saveFileDialog = null;
        private Stream _fs_restore = null;
        private string _sendrequest;
        private string _ipaddr;
        string _host;
        string _port;
        Thread RestoreRequestMonitor;
        /// <summary>
        /// Set by the response callback and polled by the RequestMonitor thread to stop resending.
        /// </summary>
        bool _isReqOK = false;
        /// <summary>
        /// Base64 text of the chosen restore file, read again on every resend.
        /// </summary>
        string _restore_data;
        /// <summary>
        /// Read when each request body is written and when each response arrives, so it must be set
        /// before sending.
        /// </summary>
        bool _isRestore = false;

        public MainPage()
        {
            InitializeComponent();

            // Marking every right-button press as handled suppresses the plug-in's default context
            // menu.
            this.MouseRightButtonDown += delegate(object sender, MouseButtonEventArgs e) { e.Handled = true; };

            #region Text Information
            BackupBtn.Content = Strings.BTNTXT_BACKUP;
            RestoreBtn.Content = Strings.BTNTXT_RESTORE;
            #endregion Text Information

            // Registration lets page script call the Cancel member.
            HtmlPage.RegisterScriptableObject("ConfigurationControl", this);
            _ipaddr = HtmlPage.Document.DocumentUri.Host;
            _port = HtmlPage.Document.DocumentUri.Port.ToString();

            if (Environment.OSVersion.Platform.ToString().Equals("Win32NT"))
            {
                // On Win32NT systems whose version string contains this text, %254 is inserted
                // before the closing bracket of a bracketed host.
                if (Environment.OSVersion.Version.ToString().Contains("5.1.2600"))
                {
                    _ipaddr = _ipaddr.Replace("]", "%254]");
                }
            }

            // Over https the port is left out, so the scheme's default port is used; over http the
            // page's own port is kept.
            if (HtmlPage.Document.DocumentUri.AbsoluteUri.StartsWith("https"))
            {
                _host = "https://" + _ipaddr;
            }
            else
            {
                _host = "http://" + _ipaddr + ":" + _port;
            }
        }

        /// <summary>
        /// Lets page script bring back the buttons that the click handlers hide.
        /// </summary>
        [ScriptableMember]
        public void Cancel()
        {
            BackupBtn.Visibility = Visibility.Visible;
            RestoreBtn.Visibility = Visibility.Visible;
            infoTxt.Visibility = Visibility.Collapsed;
        }

        private void BackupBtn_Click(object sender, RoutedEventArgs e)
        {
            _saveFileDialog = new SaveFileDialog();
            _saveFileDialog.Filter = Strings.CONFIGURATION_BACKUP_FILE + "(*.bin)|*.bin";
            _saveFileDialog.DefaultExt = "bin";

            // Nothing happens unless the user confirms a file.
            if (_saveFileDialog.ShowDialog() == true)
            {
                _isRestore = false;
                BackupBtn.Visibility = Visibility.Collapsed;
                RestoreBtn.Visibility = Visibility.Collapsed;
                infoTxt.Visibility = Visibility.Visible;
                infoTxt.Text = Strings.MSG_TIMEWAIT;

                // Enlarges the host elements and this control to 1280x1024, shifts the layer 230px
                // left and 140px up, then calls the page's SetBackup function.
                HtmlElement element = HtmlPage.Document.GetElementById("ConfigBackupRestore");
                element.SetStyleAttribute("width", 1280.ToString() + "px");
                element.SetStyleAttribute("height", 1024.ToString() + "px");

                element = HtmlPage.Document.GetElementById("ConfigBackupRestoreLayer");
                element.SetStyleAttribute("width", 1280.ToString() + "px");
                element.SetStyleAttribute("height", 1024.ToString() + "px");
                element.SetStyleAttribute("left", (-230).ToString() + "px");
                element.SetStyleAttribute("top", (-140).ToString() + "px");
                HtmlPage.Window.Invoke("SetBackup");

                this.Width = 1280;
                this.Height = 1024;
                Maingrid.Width = 1280;
                Maingrid.Height = 1024;

                HttpWebRequest request;
                request = (HttpWebRequest)WebRequest.Create(new Uri(_host+"/cgi-bin/stw.cgi"));
                request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                request.Method = "POST";
                // Buffers the whole response before the callback runs; the single Read of
                // ContentLength bytes in BeginResponseCallback depends on this.
                request.AllowReadStreamBuffering = true;
                request.BeginGetRequestStream(new AsyncCallback(BeginRequestStreamCallback), request);

            }
        }

        private void RestoreBtn_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openDialog = new OpenFileDialog();
            openDialog.Multiselect = false;
            openDialog.Filter = Strings.CONFIGURATION_BACKUP_FILE + "(*.bin)|*.bin";
            if (openDialog.ShowDialog() == true)
            {
                // Cleared so that each restore starts its own monitor thread.
                RestoreRequestMonitor = null;
                _isRestore = true;
                _isReqOK = false;
                
                BackupBtn.Visibility = Visibility.Collapsed;
                RestoreBtn.Visibility = Visibility.Collapsed;
                
                infoTxt.Visibility = Visibility.Visible;
                infoTxt.Text = Strings.MSG_RESTART;

                // Reads the whole file into memory with one Read, then base64-encodes it.
                _fs_restore = openDialog.File.OpenRead();

                byte[] recvByte;
                recvByte = new byte[openDialog.File.Length];
                _fs_restore.Read(recvByte, 0, recvByte.Length);
                _restore_data = Convert.ToBase64String(recvByte);

                // Caps the encoded length, which is 4/3 of the file size rounded up to a multiple
                // of four characters. A 37,500-byte file encodes to exactly 50,000 characters and
                // is sent, while a 37,503-byte file encodes to 50,004 and is rejected.
                if (_restore_data.Length > 50000)
                {
                    MessageBox.Show(Strings.WRONG_FILE);

                }
                else
                {
                    // The monitor starts before the first send, so its five-second clock runs from
                    // the click.
                    if (RestoreRequestMonitor == null)
                    {
                        RestoreRequestMonitor = new Thread(RequestMonitor);
                        RestoreRequestMonitor.Start();
                    }

                    DoRestore();
                }
            }
        }

        /// <summary>
        /// Builds a fresh POST on each call; the body is chosen later from _isRestore. Used for the
        /// first send and for the monitor's resends.
        /// </summary>
        void DoRestore()
        {
            HttpWebRequest request;
            request = (HttpWebRequest)WebRequest.Create(new Uri(_host + "/cgi-bin/stw.cgi"));
            request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
            request.Method = "POST";
            request.BeginGetRequestStream(new AsyncCallback(BeginRequestStreamCallback), request);
        
        }

        /// <summary>
        /// Runs on a background thread. It checks _isReqOK at 5 and 10 seconds and resends when it
        /// is still false, so up to three requests go out in total. At 15 seconds, if there is
        /// still no response, it probes onvifconf.
        /// </summary>
        void RequestMonitor()
        {

            //일정시간 이후에 불러오면 OK
            for (int i = 0; i < 2 ; i++)
            {
                Thread.Sleep(5000);
                if (_isReqOK)
                    return;

                DoRestore();
            }

            Thread.Sleep(5000);

            if (_isReqOK)
                return;

            // The WebClient calls and message boxes are marshalled to the UI thread.
            Dispatcher.BeginInvoke(delegate
            {

                WebClient request = new WebClient();
                request.DownloadStringAsync(new Uri(_host + "/cgi-bin/onvifconf"));
                request.DownloadStringCompleted += ((s1, e1) =>
                {
                    if (e1.Error != null || e1.Cancelled)
                    {
                        MessageBox.Show(Strings.MESSAGEBOX_SENDREQUESTERROR);
                        HtmlPage.Window.Invoke("OnRestoreFailure", "");
                        return;
                    }
                    // Scans the first six lines of the response, each split on ':'. For an "auth"
                    // line, the character at index 1 of the value is used, so a line "auth: 0"
                    // yields " 0" and then '0'.
                    string[] onvifset = e1.Result.Split('\n');
                    for (int i = 0; i < 6; i++)
                    {
                        System.Diagnostics.Debug.WriteLine(onvifset[i]);
                        string[] item = onvifset[i].Split(':');
                        if (item[0] == "auth")
                        {
                            char authValue = item[1][1];
                            System.Diagnostics.Debug.WriteLine("auth" + authValue);
                            // If the value is '0', auth is set to 1 and, one second later, back to
                            // 0; otherwise the order is reversed. Both branches end by showing the
                            // send-error message and calling OnRestoreFailure.
                            if (authValue == '0')
                            {
                                WebClient request2 = new WebClient();
                                request2.DownloadStringAsync(new Uri(_host + "/cgi-bin/onvifconf?auth=1"));
                                request2.DownloadStringCompleted += ((s2, e2) =>
                                {
                                    Thread.Sleep(1000);
                                    WebClient request3 = new WebClient();
                                    request3.DownloadStringAsync(new Uri(_host + "/cgi-bin/onvifconf?auth=0"));
                                    request3.DownloadStringCompleted += ((s3, e3) =>
                                    {
                                        Thread.Sleep(1000);
                                        MessageBox.Show(Strings.MESSAGEBOX_SENDREQUESTERROR);
                                        HtmlPage.Window.Invoke("OnRestoreFailure", "");
                                    });
                                });
                            }
                            else
                            {
                                WebClient request2 = new WebClient();
                                request2.DownloadStringAsync(new Uri(_host + "/cgi-bin/onvifconf?auth=0"));
                                request2.DownloadStringCompleted += ((s2, e2) =>
                                {
                                    Thread.Sleep(1000);
                                    WebClient request3 = new WebClient();
                                    request3.DownloadStringAsync(new Uri(_host + "/cgi-bin/onvifconf?auth=1"));
                                    request3.DownloadStringCompleted += ((s3, e3) =>
                                    {
                                        Thread.Sleep(1000);
                                        MessageBox.Show(Strings.MESSAGEBOX_SENDREQUESTERROR);
                                        HtmlPage.Window.Invoke("OnRestoreFailure", "");
                                    });
                                });
                            }
                        }
                    }
                });
             });           
        }

        private void BeginRequestStreamCallback(IAsyncResult asyncResult)
        {
            HttpWebRequest request = (HttpWebRequest)asyncResult.AsyncState;
            Stream postData = request.EndGetRequestStream(asyncResult);

            if (_isRestore)
            {
                // Base64 text can contain '+', '/' and '=', so it is URL-encoded before being
                // placed in the XML body.
                _sendrequest = "<RestoreConfiguration><Data>" + HttpUtility.UrlEncode(_restore_data) + "</Data></RestoreConfiguration>";
            }
            else
            {
                _sendrequest = "<BackupConfiguration/>";
            }
            Byte[] sendBinary = Encoding.UTF8.GetBytes(_sendrequest);
            postData.Write(sendBinary, 0, sendBinary.Length);
            postData.Close();

            // The response is requested only after the body has been written and the stream
            // closed.
            request.BeginGetResponse(new AsyncCallback(BeginResponseCallback), request);
        }


        private void BeginResponseCallback(IAsyncResult asyncResult)
        {
            try {
                byte[] recvByte;

                HttpWebRequest request = (HttpWebRequest)asyncResult.AsyncState;
                WebResponse response = request.EndGetResponse(asyncResult);
                Stream resStream = response.GetResponseStream();
                // For a restore, any response counts as success: the response content is ignored,
                // _isReqOK stops the monitor, and the page's OnClickRestore is called.
                if (_isRestore)
                {
                    _isReqOK = true;
                    resStream.Close();
                    response.Close();

                    this.Dispatcher.BeginInvoke(delegate
                    {
                        HtmlPage.Window.Invoke("OnClickRestore");
                    });
                    return;
                }
                recvByte = new byte[response.ContentLength];
                resStream.Read(recvByte, 0, (int)response.ContentLength);

                // Skips leading zero bytes, so a body of 00 00 41 42 is saved as 41 42.
                int index = 0;
                while (index < recvByte.Length && recvByte[index] == 0) index++;

                byte[] bin_temp = new byte[recvByte.Length - index];
                for (int i = 0; i < bin_temp.Length; i++)
                {
                    bin_temp[i] = recvByte[index + i];
                }
                recvByte = bin_temp;

                // One or zero bytes left is treated as a CGI failure; the catch below matches this
                // exception by its message.
                if (recvByte.Length <= 1) { throw new Exception("CGIError"); }

                // The chosen file is opened and written on the UI thread.
                this.Dispatcher.BeginInvoke(delegate
                {
                    Stream stream = _saveFileDialog.OpenFile();
                    stream.Write(recvByte, 0, recvByte.Length);
                    stream.Flush();
                    stream.Close();
                    infoTxt.Text = Strings.MSG_COMPLETED;
                });

                resStream.Close();
                response.Close();

                this.Dispatcher.BeginInvoke(delegate
                {
                    HtmlPage.Window.Invoke("OnClickBackup");
                });
            }
            catch (Exception e)
            {
                this.Dispatcher.BeginInvoke(delegate
                {
                    String message;

                    // Restore errors and transport errors show the send-request message, and only
                    // a backup that ends in "CGIError" shows the save-failure message.
                    if (_isRestore)
                    {
                        message = Strings.MESSAGEBOX_SENDREQUESTERROR;
                    }
                    else if (e.Message == "CGIError")
                    {
                        message = Strings.MESSAGEBOX_SAVEFAIL;
                    }
                    else
                    {
                        message = Strings.MESSAGEBOX_SENDREQUESTERROR;
                    }

                    infoTxt.Text = message;

                    MessageBox.Show(message);
                    HtmlPage.Window.Invoke("OnClickBackup");
                });
            }
        }

    }
}
