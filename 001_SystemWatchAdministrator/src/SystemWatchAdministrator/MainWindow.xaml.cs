/*
 * Shows a live list of servers and their status, fed by text lines that arrive over a named pipe,
 * and lets the user add, edit or delete server settings. A background thread creates the pipe
 * server and waits for a client. Asynchronous callbacks then read bytes, cut them into
 * newline-ended lines and apply RST, ADD or SET commands to TriggerCollection through the
 * dispatcher. When the pipe fails or disconnects it is dropped, and the thread loop creates a new
 * one until closing sets Terminate. Settings changes go through PropWindow and Configuration,
 * after which the list is cleared to one placeholder row and the Windows service is restarted.
 */
namespace SystemWatchAdministrator
{
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO.Pipes;
    using System.ServiceProcess;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Diagnostics;
    using System.Globalization;
    using Microsoft.Win32;
    using XProtectSyrovelService;
    using SystemWatchAdministrator.Properties;

    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Each Localized property reads its resource string on every get, so the text follows the
        /// UI culture the constructor sets before InitializeComponent runs the XAML bindings.
        /// </summary>
        public string LocalizedMainTitle
        {
            get { return Properties.Resources.MainWindowTitle; }
        }
        public string LocalizedMainColumnHeaderStatus
        {
            get { return Properties.Resources.MainColumnHeaderStatus; }
        }
        public string LocalizedMainColumnHeaderServer
        {
            get { return Properties.Resources.MainColumnHeaderServer; }
        }
        public string LocalizedMainColumnHeaderLocalTime
        {
            get { return Properties.Resources.MainColumnHeaderLocalTime; }
        }
        public string LocalizedMainColumnHeaderDetails
        {
            get { return Properties.Resources.MainColumnHeaderDetails; }
        }
        public string LocalizedMainButtonNew
        {
            get { return Properties.Resources.MainButtonNew; }
        }
        public string LocalizedMainButtonEdit
        {
            get { return Properties.Resources.MainButtonEdit; }
        }
        public string LocalizedMainButtonDelete
        {
            get { return Properties.Resources.MainButtonDelete; }
        }

        /// <summary>
        /// ObservableCollection raises change events to the bound ListView, so it may only be
        /// changed on the UI thread; the pipe callbacks therefore reach it through
        /// Dispatcher.Invoke.
        /// </summary>
        private ObservableCollection<TriggerData> _triggerCollection = new ObservableCollection<TriggerData>();
        public ObservableCollection<TriggerData> TriggerCollection
        {
            get { return _triggerCollection; }
        }

        /// <summary>
        /// True when the selected row has a non-empty server name. Setting the property raises no
        /// change event by itself; ListView_SelectionChanged raises one after setting it.
        /// </summary>
        public bool ValidServerSelected { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the named property, and does nothing when no handler is
        /// attached.
        /// </summary>
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public MainWindow()
        {
            // Setup language. Try 64 bit first, then 32 bit
            string language = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Milestone\System Watch", "Language", null);
            // Registry.GetValue returns null when the key or the value is missing, so the WOW64
            // view is tried next. If neither holds a value, the thread cultures stay unchanged.
            if (language == null)
            {
                language = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432node\Milestone\System Watch", "Language", null);
            }
            if (language != null)
            {
                // Both cultures are set before InitializeComponent so that resource lookups and
                // number or date formatting use the chosen language.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(language);
                Thread.CurrentThread.CurrentCulture = new CultureInfo(language);
            }

            InitializeComponent();

            // With no saved servers, or a failed load, the New dialog opens at once, before the
            // window is shown; null is passed because no routed event exists.
            if (!Configuration.Load() || (Configuration.PropertySets.Count == 0))
            {
                Button_New_Click(this, null);
            }

            // Start the server communicator thread
            Thread pipeThread = new Thread(new ThreadStart(pipeThreadMain));
            // OnClosing sets Terminate and closes the pipe so this thread's loop can end.
            pipeThread.Start();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Terminate is set first so that, when SmokePipe nulls _pipe and the thread's inner
            // wait ends, the outer loop stops instead of creating a new pipe.
            Terminate = true;

            SmokePipe();
        }

        /// <summary>
        /// Holds the state handed from one asynchronous pipe call to the next: the pipe, the read
        /// buffer, the decoder and any unfinished line.
        /// </summary>
        private class PipeReceiveContext
        {
            public NamedPipeServerStream Pipe;
            public byte[] Bytes;
            // The decoder and the text after the last newline carry over from one read to the
            // next, so a line split across two reads is joined again.
            public Decoder Decoder = Encoding.UTF8.GetDecoder();
            public string Rest = String.Empty;
        }

        /// <summary>
        /// Callback for BeginRead. If EndRead throws, the pipe is closed and no further read is
        /// queued, so pipeThreadMain sees _pipe as null and builds a new pipe. Example: with Rest
        /// "ADD,srv" and new text "1,0,ok\nSET", the lines are "ADD,srv1,0,ok" and "SET"; the first
        /// is handled and "SET" becomes the next Rest.
        /// </summary>
        private void pipeReceive(IAsyncResult ar)
        {
            PipeReceiveContext context = (PipeReceiveContext)ar.AsyncState;
            int count;

            try
            {
                count = context.Pipe.EndRead(ar);
            }
            catch
            {
                SmokePipe();
                return;
            }

            // Get the lines: only the bytes read are decoded, and every complete line is handled,
            // in order, before the next read is queued.
            char[] chars = new char[4096];
            string[] lines = (context.Rest + new string(chars, 0, context.Decoder.GetChars(context.Bytes, 0, count, chars, 0))).Split('\n');
            // The last element is the text after the final newline, empty when the data ended with
            // one. It is kept as Rest instead of being handled.
            for (int i = 0; i < lines.Length - 1; ++i)
            {
                Trace.WriteLine("MiAC: " + lines[i]);

                // Handle the message
                DisplayLine(lines[i]);
            }

            if (context.Pipe.IsConnected)
            {
                byte[] bytes = new byte[4096];
                context.Pipe.BeginRead(bytes, 0, 4096, new AsyncCallback(pipeReceive), new PipeReceiveContext() { Pipe = _pipe, Bytes = bytes, Decoder = context.Decoder, Rest = lines[lines.Length - 1] });
            }
            else
            {
                SmokePipe();
            }
        }

        /// <summary>
        /// Runs on the pipe callback thread. The collection is bound to the ListView, so every
        /// read of it and change to it is marshalled through Dispatcher.Invoke.
        /// </summary>
        private void DisplayLine(String line)
        {
            // Split up the line on commas
            string[] fields = line.Split(new char[] { ',' });
            // Split always returns at least one element, so fields[0] exists; an empty or unknown
            // command is ignored. Missing fields become "?" or empty details, so "ADD,cam1" gives
            // server cam1, status "?" and no details. Fields after the fourth are dropped, which
            // includes any details text after a second comma.
            if (fields[0].Equals("RST"))
            {
                // Clear the entire collection
                this.Dispatcher.Invoke(
                    new Action(() => { TriggerCollection.Clear(); }));
            }
            else if (fields[0].Equals("ADD"))
            {
                // Add a new item to the end of the collection
                this.Dispatcher.Invoke(
                    new Action(() => { TriggerCollection.Add(new TriggerData() { ServerName = (fields.Length > 1) ? fields[1] : "?", StatusString = (fields.Length > 2) ? fields[2] : "?", Details = (fields.Length > 3) ? fields[3] : String.Empty }); }));
            }
            else if (fields[0].Equals("SET"))
            {
                // Replace the item with the same server name with the new data
                string serverName = (fields.Length > 1) ? fields[1] : "?";
                // Only the first row with a matching server name is replaced. A SET for a server
                // with no row is dropped. The search runs on the UI thread too, so the rows cannot
                // change between finding the index and replacing the row.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    for (int idx = 0; idx < TriggerCollection.Count; ++idx)
                    {
                        if (TriggerCollection[idx].ServerName.Equals(serverName))
                        {
                            // Assigning through the indexer raises a Replace change, so the
                            // ListView redraws just that row.
                            TriggerCollection[idx] = new TriggerData() { ServerName = serverName, StatusString = (fields.Length > 2) ? fields[2] : "?", Details = (fields.Length > 3) ? fields[3] : String.Empty };
                            break;
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Set on the UI thread by OnClosing and read by the pipe thread's outer loop.
        /// </summary>
        private bool Terminate = false;
        /// <summary>
        /// The one current pipe. Null means that none exists, which ends the inner wait loop in
        /// pipeThreadMain so that a new pipe is made.
        /// </summary>
        private NamedPipeServerStream _pipe;

        /// <summary>
        /// Closes and releases the pipe and sets the field to null; a second call finds null and
        /// does nothing. It is called from the UI thread on closing and from the pipe callbacks on
        /// failure.
        /// </summary>
        private void SmokePipe()
        {
            if (_pipe != null)
            {
                _pipe.Close();
                _pipe.Dispose();

                _pipe = null;
            }
        }

        /// <summary>
        /// Callback for BeginWaitForConnection. "Connected" is traced before EndWaitForConnection,
        /// so it also appears when the wait ends with an error, such as after SmokePipe closed the
        /// pipe.
        /// </summary>
        private void pipeConnect(IAsyncResult ar)
        {
            PipeReceiveContext context = (PipeReceiveContext)ar.AsyncState;
            Trace.WriteLine("MiAC: Connected");

            try
            {
                context.Pipe.EndWaitForConnection(ar);
            }
            catch
            {
                SmokePipe();
                return;
            }

            if (context.Pipe.IsConnected)
            {
                byte[] bytes = new byte[4096];
                // The first read starts with a new context, so it gets a new decoder and an empty
                // Rest.
                context.Pipe.BeginRead(bytes, 0, 4096, new AsyncCallback(pipeReceive), new PipeReceiveContext() { Pipe = _pipe, Bytes = bytes });
            }
            else
            {
                SmokePipe();
            }
        }

        /// <summary>
        /// Each pass shows a connecting row, creates a pipe that allows one instance, begins
        /// waiting for a client and then polls every 500 ms until _pipe becomes null after a
        /// failure, a disconnect or closing. The next pass starts unless Terminate is set.
        /// </summary>
        private void pipeThreadMain()
        {
            while (!Terminate)
            {
                Trace.WriteLine("MiAC: WaitForConnection");

                // Each pass adds a "connecting" row with an empty server name, so Edit and Delete
                // stay disabled.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    TriggerCollection.Add(new TriggerData() { StatusString = "-1", ServerName = String.Empty, Details = Properties.Resources.MainConnectingToService });
                    _listView.SelectedIndex = 0;
                    ValidServerSelected = false;
                }));
                
                try
                {
                    // Only one instance of the name is allowed, so this throws while another
                    // process holds the pipe. PipeOptions.Asynchronous lets the Begin calls run as
                    // overlapped I/O.
                    _pipe = new NamedPipeServerStream("XProtectSyrovelServicePipe", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                }
                catch
                {
                    MessageBox.Show(Properties.Resources.MainOnlyOneInstance, Properties.Resources.MainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
				    this.Dispatcher.Invoke(new Action(() => { Application.Current.Shutdown(); } ));
                }

                // A failed constructor assigns nothing, and the inner loop only ends on null, so
                // _pipe is null here after a failure and the thread returns.
                if (_pipe == null)
                {
                    return;
                }
                
                // Bytes is null because pipeConnect allocates the read buffer itself.
                _pipe.BeginWaitForConnection(new AsyncCallback(pipeConnect), new PipeReceiveContext() { Pipe = _pipe, Bytes = null });

                while (_pipe != null)
                {
                    Thread.Sleep(500);
                }
            }

            Trace.WriteLine("MiAC: End while !Terminate");
        }

        /// <summary>
        /// Opens PropWindow and only acts when ShowDialog returns true; cancelling gives false or
        /// null and changes nothing. On OK the list is reduced to one restarting row and the
        /// service is restarted.
        /// </summary>
        private void Button_New_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            PropWindow propWindow = new PropWindow();
            bool? result = propWindow.ShowDialog();
            if ((result != null) && result.Value)
            {
                TriggerCollection.Clear();
                TriggerCollection.Add(new TriggerData() { StatusString = "-1", ServerName = String.Empty, Details = Properties.Resources.MainRestartingService });
                _listView.SelectedIndex = 0;
                RestartService();
            }
        }

        /// <summary>
        /// An empty selection leaves ValidServerSelected as it was. Placeholder rows have empty
        /// names, so selecting one turns the flag off. Invoke from the UI thread runs the action at
        /// once.
        /// </summary>
        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_listView.SelectedItems.Count > 0)
            {
                TriggerData item = (TriggerData)_listView.SelectedItems[0];
                string serverAddress = item.ServerName;
                this.Dispatcher.Invoke(
                    new Action(() =>
                    {
                        ValidServerSelected = !String.IsNullOrEmpty(serverAddress);
                        NotifyPropertyChanged("ValidServerSelected");
                    }));
            }
        }

        /// <summary>
        /// Opens the dialog for the first PropertySet whose ServerAddress equals the selected row's
        /// name by ordinal, case-sensitive comparison. If no set matches, nothing happens.
        /// </summary>
        private void _editButton_Click(object sender, RoutedEventArgs e)
        {
            if (_listView.SelectedItems.Count > 0)
            {
                TriggerData item = (TriggerData)_listView.SelectedItems[0];
                string serverAddress = item.ServerName;

                foreach (PropertySet propertySet in Configuration.PropertySets)
                {
                    if (propertySet.ServerAddress.Equals(serverAddress))
                    {
                        PropWindow propWindow = new PropWindow(propertySet);
                        bool? result = propWindow.ShowDialog();
                        if ((result != null) && result.Value)
                        {
                            TriggerCollection.Clear();
                            TriggerCollection.Add(new TriggerData() { StatusString = "-1", ServerName = String.Empty, Details = Properties.Resources.MainRestartingService });
                            _listView.SelectedIndex = 0;
                            RestartService();
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Asks for confirmation with the address put into the message. On OK the set is removed,
        /// the configuration saved and the service restarted.
        /// </summary>
        private void Button_Delete_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_listView.SelectedItems.Count > 0)
            {
                TriggerData item = (TriggerData)_listView.SelectedItems[0];
                string serverAddress = item.ServerName;

                foreach (PropertySet propertySet in Configuration.PropertySets)
                {
                    if (propertySet.ServerAddress.Equals(serverAddress))
                    {
                        string message = String.Format(Properties.Resources.MainQuestionDelete, serverAddress);
                        MessageBoxResult result = MessageBox.Show(message, Properties.Resources.MainWindowTitle, MessageBoxButton.OKCancel, MessageBoxImage.Question);
                        if (result == MessageBoxResult.OK)
                        {
                            Configuration.PropertySets.Remove(propertySet);
                            Configuration.Save();
                            TriggerCollection.Clear();
                            TriggerCollection.Add(new TriggerData() { StatusString = "-1", ServerName = String.Empty, Details = Properties.Resources.MainRestartingService });
                            _listView.SelectedIndex = 0;
                            RestartService();
                        }

                        // The break follows the Remove, so the foreach never moves on after the
                        // collection has changed, which would make the enumerator throw.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread and blocks it. It polls every 333 ms until the service is Stopped,
        /// then waits up to 30 s for it to be Running. Any exception, such as a missing service, no
        /// rights or a service that stops again while starting, is shown in a message box.
        /// </summary>
        private void RestartService()
        {
            ServiceController service = new ServiceController("ContosoXProtectSyrovelService");

            try
            {
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    // ServiceController caches Status until Refresh is called, so each poll
                    // refreshes before it reads the value.
                    service.Refresh();
                    while (service.Status != ServiceControllerStatus.Stopped)
                    {
                        Thread.Sleep(333);
                        service.Refresh();
                    }
                }

                service.Start();
                // A service that fails while starting goes back to Stopped and never runs, so the
                // wait ends with a TimeoutException.
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.MainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
