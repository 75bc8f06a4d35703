namespace SystemWatchAdministrator
{
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows;
    using System.Windows.Input;
    using XProtectSyrovelAdmin;
    using XProtectSyrovelService;
    using Trigger = XProtectSyrovelService.Trigger;

    /// <summary>
    /// Интерфейсное окно конфигурации
    /// </summary>
    public partial class PropWindow : Window, INotifyPropertyChanged
    {
        #region Лонкализованные надписи в интерфейсе, привязанные в XAML файле
        /// <summary>
        /// Локализованный текст для тестирования связи с XProtect
        /// </summary>
        public string LocalizedPropsTest { get { return Properties.Resources.Test; } }

        /// <summary>
        /// Локализованный текст для показа окна системы AdamBox
        /// </summary>
        public string LocalizedPropsShow { get { return Properties.Resources.Show; } }

        /// <summary>
        /// Локализованный текст для принятия конфигурации
        /// </summary>
        public string LocalizedPropsOk { get { return Properties.Resources.OK; } }

        /// <summary>
        /// Локализованный текст для отказа от применения конфигурации
        /// </summary>
        public string LocalizedPropsCancel { get { return Properties.Resources.Cancel; } }

        /// <summary>
        /// Локализованный текст предваряющий ввод IP адреса сервера XProtect
        /// </summary>
        public string LocalizedPropsLabelXProtect { get { return Properties.Resources.LabelXProtect; } }

        /// <summary>
        /// Локализованный текст предваряющий ввод IP адреса системы AdamBox
        /// </summary>
        public string LocalizedPropsLabelAdamBox { get { return Properties.Resources.LabelAdamBox; } }

        /// <summary>
        /// Локализованный текст предваряющий ввод IP порта системы AdamBox
        /// </summary>
        public string LocalizedPropsLabelAdamBoxPort { get { return Properties.Resources.LabelAdamBoxPort; } }

        /// <summary>
        /// Локализованный надпись расширенных параметров
        /// </summary>
        public string LocalizedPropsLabelAdvanced { get { return Properties.Resources.LabelAdvanced; } }

        /// <summary>
        /// Локализованный текст нотификатора для расширенных параметров
        /// </summary>
        public string LocalizedPropsLabelAdvancedInfo { get { return Properties.Resources.LabelAdvancedInfo; } }

        /// <summary>
        /// Локализованный текст для параметра интервала между запросами
        /// </summary>
        public string LocalizedPropsLabelPollingInterval { get { return Properties.Resources.LabelPollingInterval; } }

        /// <summary>
        /// Локализованный текст для кол-ва подтверждений, прежде чем выдать сигнал тревоги
        /// </summary>
        public string LocalizedPropsLabelSuccessiveErrors { get { return Properties.Resources.LabelSuccessiveErrors; } }

        /// <summary>
        /// Локализованный текст для IP адреса сервера SYSLOG
        /// </summary>
        public string LocalizedPropsLabelSyslogServer { get { return Properties.Resources.LabelSyslogServer; } }
        /// <summary>
        /// Локализованный текст для IP порта сервера SYSLOG
        /// </summary>
        public string LocalizedPropsLabelSyslogPort { get { return Properties.Resources.LabelSyslogPort; } }
        /// <summary>
        /// Локализованный нотификатор для сервера SYSLOG
        /// </summary>
        public string LocalizedPropsLabelSyslogInfo { get { return Properties.Resources.LabelSyslogInfo; } }

        /// <summary>
        /// Локализованный тайтл диалогового окна настроек
        /// </summary>
        public string LocalizedPropsAddServerTittle { get { return Properties.Resources.AddServerTittle; } }
        #endregion

        /// <summary>
        /// Перекладывает локализованный текст на внешний обработчик для подстановки в XAML привязку
        /// </summary>
        /// <param name="info"></param>
        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                // With no subscribers attached the event is null, and nothing is raised.
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// Несохраняемый набор параметров для редактирования.
        /// </summary>
        private PropertySet _props;

        /// <summary>
        /// Признак того, что параметры не сохранены еще в файле
        /// </summary>
        private bool _isNewProps;

        #region Конструкторы
        /// <summary>
        /// Конструктор для создания новых параметров
        /// </summary>
        public PropWindow()
        {
            // The title is assigned before InitializeComponent because the XAML sets DataContext
            // to the window itself. The Title binding then reads WindowTitle at that moment.
            WindowTitle = LocalizedPropsAddServerTittle;
            NotifyPropertyChanged("WindowTitle");
            _props = new PropertySet();

            _isNewProps = true;
            // Defaults for a new set. The polling interval and repetition count fall inside the
            // slider ranges in XAML (1–60 and 1–10), so the sliders show them without clamping.
            _props.ServerAddress = "10.10.0.1";
            _props.PollingIntervalSeconds = 3;
            _props.RepetitionsNeeded = 3;
            _props.AdamBoxAddress = "10.10.0.2";
            _props.AdamBoxPort = 502;
            _props.TriggerAdamBox = true;
            _props.SyslogServerAddress = "localhost";
            _props.SyslogServerPort = 1468;
            _props.TriggerSyslogServer = false;

            InitializeComponent();
            // This brings the window to the collapsed height to match the Expander, which starts
            // closed.
            Expander_Collapsed(this, null);
        }

        /// <summary>
        /// Конструктор для редактирования уже созданных ранее параметров.
        /// </summary>
        /// <param name="props"></param>
        public PropWindow(PropertySet props)
        {
            WindowTitle = props.ServerAddress;
            NotifyPropertyChanged("WindowTitle");
            // The caller's set is edited in place through the bindings. Cancel only sets
            // DialogResult, so edits already made stay in that object.
            _props = props;

            InitializeComponent();
            Expander_Collapsed(this, null);
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Заголовок окна. Текст зависит от того, создаются ли новые настройки, или же редактируются старые.
        /// </summary>
        public string WindowTitle { get; set; }

        /// <summary>
        /// IP адрес сервера XProtecn, напр. 10.10.1.1
        /// </summary>
        public string ServerAddress
        {
            // These setters write straight into _props and raise no PropertyChanged. A value
            // changed from code after the window is loaded is not shown in the bound control.
            get { return _props.ServerAddress; }
            set { _props.ServerAddress = value; }
        }

        /// <summary>
        /// Количество ошибок подряд перед генерацией сигнала тревоги
        /// </summary>
        public int RepetitionsNeeded
        {
            get { return _props.RepetitionsNeeded; }
            set { _props.RepetitionsNeeded = value; }
        }


        /// <summary>
        /// Интервал времени между циклами опроса сервера XProtect в секундах
        /// </summary>
        public int PollingIntervalSeconds
        {
            // The slider snaps to whole ticks between 1 and 60, so the double it produces converts
            // to an int without a fractional part.
            get { return _props.PollingIntervalSeconds; }
            set { _props.PollingIntervalSeconds = value; }
        }

        /// <summary>
        /// IP адрес микроконтроллера системы ADAM Box, напр. 10.10.1.2
        /// </summary>
        public string AdamBoxAddress
        {
            get { return _props.AdamBoxAddress; }
            set { _props.AdamBoxAddress = value; }
        }

        /// <summary>
        /// IP порт микроконтроллера системы ADAM Box, обычно 502
        /// </summary>
        public int AdamBoxPort
        {
            get { return _props.AdamBoxPort; }
            set { _props.AdamBoxPort = value; }
        }

        /// <summary>
        /// Признак использования ADAM Box для подачи сигнала тревоги
        /// </summary>
        public bool TriggerAdamBox
        {
            get { return _props.TriggerAdamBox; }
            set { _props.TriggerAdamBox = value; }
        }

        /// <summary>
        /// IP адрес сервера SYSLOG
        /// </summary>
        public string SyslogServerAddress
        {
            get { return _props.SyslogServerAddress; }
            set { _props.SyslogServerAddress = value; }
        }

        /// <summary>
        /// IP порт сервера SYSLOG, обычно 1468
        /// </summary>
        public int SyslogServerPort
        {
            get { return _props.SyslogServerPort; }
            set { _props.SyslogServerPort = value; }
        }

        /// <summary>
        /// Признак использования сервера SYSLOG для подачи сигнала тревоги
        /// </summary>
        public bool TriggerSyslogServer
        {
            get { return _props.TriggerSyslogServer; }
            set { _props.TriggerSyslogServer = value; }
        }

        /// <summary>
        /// Обработчик, вызываемый при раскрытии расширенных настроек. Раскрывает 
        /// окно настроек на нужную высоту.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Expander_Expanded(object sender, RoutedEventArgs e)
        {
            // The window cannot be resized, so this height has to leave room for every control
            // inside the Expander. It must be changed together with the XAML layout.
            Height = 515;
        }

        /// <summary>
        /// Обработчик, вызываемый при схлапывании расширенных настроек. Возвращает 
        /// окно настроек в исходное положение.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Expander_Collapsed(object sender, RoutedEventArgs e)
        {
            // This must equal the Height set in XAML so that collapsing returns the window to its
            // opening size.
            Height = 225;
        }

        /// <summary>
        /// Обработчик, вызываемый при нажатии кнопки "OK" в настройках.
        /// Если параметры новые, добавляет их в конфигурацию. Записывает в конфиг.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            // если параметры новые, их нужно добавить в конфигуратор
            if (_isNewProps)
                Configuration.PropertySets.Add(_props);

            // запись параметров конфигурации на диск в конфигурационный файл
            var ex = Configuration.Save();
            // If the save fails, new parameters are taken out of the configuration again, so a
            // retry adds them only once, and the dialog stays open with its values so the user
            // can retry or cancel.
            if (ex != null)
            {
                if (_isNewProps)
                    Configuration.PropertySets.Remove(_props);
                MessageBox.Show(ex.Message, Properties.Resources.MainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Setting DialogResult on a modal dialog already closes it; Close follows it here.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Обработчик нажатия кнопки, которая открывает системное окно AdamBox в браузере.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_ShowAdamBox_Click(object sender, RoutedEventArgs e)
        {
            var p = new Process();
            // Starting a bare URL relies on the shell opening it in the default browser.
            p.StartInfo.FileName = "http://" + _props.AdamBoxAddress;
            p.Start();
        }

        /// <summary>
        /// Обработчик, тестирования соединения с микроконтроллером системы AdamBox.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_TestAdamBox_Click(object sender, RoutedEventArgs e)
        {
            // The previous cursor is kept so it can be put back once the blocking test returns.
            // The whole test runs on the UI thread, so the window does not respond until it
            // finishes.
            var cursor = Cursor;
            Cursor = Cursors.Wait;

            var adam = new TriggerObserverAdamInteractive(_props.AdamBoxAddress, _props.AdamBoxPort);
            bool pinEnabled = false;
            // Pin 0 is switched on first. The switch-off call after half a second is made only
            // when the first call leaves pinEnabled false.
            adam.OnPinChanged(0, true, ref pinEnabled);

            if (!pinEnabled)
            {
                Thread.Sleep(500);
                adam.OnPinChanged(0, false, ref pinEnabled);
            }

            Cursor = cursor;
        }

        /// <summary>
        /// Обработчик тестирования соединения с сервером SYSLOG.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_TestSyslog_Click(object sender, RoutedEventArgs e)
        {
            var cursor = Cursor;
            Cursor = Cursors.Wait;
            // Like the other tests, this sends to the address and port currently in the dialog
            // rather than the saved ones.
            var syslog = new TriggerObserverSyslogInteractive(_props.SyslogServerAddress, _props.SyslogServerPort);
            syslog.OnPinChanged(1, false);
            Cursor = cursor;
        }

        /// <summary>
        /// Обработчик, вызываемый при нажатии кнопки "Проверить" IP адреса сервера XProtect.
        /// Демонстрирует ответ сервера в простом окошке.
        /// </summary>
        private void Button_Test_XPserver_Click(object sender, RoutedEventArgs e)
        {
            var cursor = Cursor;
            Cursor = Cursors.Wait;

            // The test builds its own Trigger from the address currently typed, so nothing needs
            // to be saved before testing.
            var t = new Trigger(_props.ServerAddress, 1, 1);
            t.PollXProtectServer();
            var status = t.Status;
            string msg = string.Empty;
            var image = MessageBoxImage.Error;

            // Bit 1 is tested before bit 2, so a status with both bits set reports the no-contact
            // message. Only a status with neither bit set counts as a successful contact.
            if ((status & 1) == 1)
                msg = Properties.Resources.TestMsgNoContactServer;
            else if ((status & 2) == 2)
               msg = Properties.Resources.TestMsgNoStatusFile;
            else
            {
                msg = Properties.Resources.TestMsgContact;
                image = MessageBoxImage.Information;
            }

            MessageBox.Show(msg, Properties.Resources.MainWindowTitle, MessageBoxButton.OK, image);

            Cursor = cursor;
        }

        /// <summary>
        /// Обработчик, вызываемый при нажатии кнопки "Cancel". Возвращает отрицательный DialogResult
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Обработчик, фильтрующий ввод цифр в текстовых ячейках ввода IP порта, IP адреса системы AdaBox
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Text that is not entirely digits is marked handled and never reaches the box. In
            // XAML only the AdamBox port box uses this filter.
            var re = new Regex("^[0-9]+$");
            if (!re.IsMatch(e.Text))
            {
                e.Handled = true;
            }
        }
    }
}
