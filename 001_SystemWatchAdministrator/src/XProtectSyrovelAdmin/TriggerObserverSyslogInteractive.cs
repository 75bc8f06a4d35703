/*
 * Runs an interactive test of a syslog trigger target and reports the result in a message box. The
 * base observer sends the pin change, with no first constructor argument. This class then polls
 * the base's `_request` for an answer for up to about three seconds and reports success or the
 * recorded exception.
 */
using System;
using System.Windows;
using System.Threading;
using XProtectSyrovelService;
using Properties = SystemWatchAdministrator.Properties;

namespace XProtectSyrovelAdmin
{
    class TriggerObserverSyslogInteractive : TriggerObserverSyslog
    {
        public TriggerObserverSyslogInteractive(string address, int port = 1468)
            : base(null, address, port)
        {
        }

        public override void OnPinChanged(int pin, bool on)
        {
            try
            {
                base.OnPinChanged(pin, on);
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message, Properties.Resources.MainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            int n = 0;
            // The loop allows at most nine sleeps of 333 ms, so it waits about three seconds.
            while (_request.Answer == null &&  ++n < 10)
            {
                Thread.Sleep(333);
            }

            // A connection closed by the remote side counts as success, and this is checked before
            // any recorded exception.
            if (_request.ForciblyClosed)
            {
                MessageBox.Show(Properties.Resources.SyslogTestedOk, Properties.Resources.MainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (_request.Exception != null)
            {
                MessageBox.Show(_request.Exception.Message, Properties.Resources.MainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            // This is reached whenever no exception was recorded, whether or not an answer arrived
            // during the wait.
            MessageBox.Show(Properties.Resources.SyslogTestedOk, Properties.Resources.MainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
