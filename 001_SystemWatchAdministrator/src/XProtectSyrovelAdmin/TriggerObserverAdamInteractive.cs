/*
 * Runs an interactive connection test for one kind of trigger device and reports the result in
 * message boxes. The base observer sends the pin change, with no first constructor argument. On an
 * off change, this class then polls the base's `_request` for an answer for up to about three
 * seconds and judges the reply bytes. The `ref` flag tells the caller whether a message box has
 * already been shown.
 */
using System;
using System.Windows;
using System.Threading;
using XProtectSyrovelService;
using Properties = SystemWatchAdministrator.Properties;

namespace XProtectSyrovelAdmin
{
    class TriggerObserverAdamInteractive : TriggerObserverAdam
    {
        public TriggerObserverAdamInteractive(string address, int port = 502) : base(null, address, port)
        {
        }

        public override void OnPinChanged(int pin, bool on, ref bool messageShown)
        {
            try
            {
                 // Any exception from the base send is shown at once and ends the test.
                 base.OnPinChanged(pin, on);
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message, Properties.Resources.MainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                messageShown = true;
                return;
            }

            // Only an off change goes on to wait and report; an on change returns with the flag
            // left as it was.
            if (on)
                return;

            messageShown = true;

            int n = 0;
            
            // The `++n < 10` test allows at most nine sleeps of 333 ms, about three seconds,
            // before giving up.
            while (_request.Answer == null && ++n < 10)
            {
                Thread.Sleep(333);
            }
            if (_request.Answer == null)
            {
                MessageBox.Show(Properties.Resources.NoResponse, Properties.Resources.MainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (_request.Exception != null)
            {
                MessageBox.Show(_request.Exception.Message, Properties.Resources.MainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (_request.Answer.Length > 6 && _request.Answer[0] == 0 && _request.Answer[1] == 0 && _request.Answer[2] == 0 && _request.Answer[3] == 0 && _request.Answer[4] == 0 && _request.Answer[5]== 6)
            {
                // A reply is accepted only when it is longer than six bytes, its first five bytes
                // are zero and its sixth byte is 6; any other reply is reported as not the
                // expected device.
                MessageBox.Show(Properties.Resources.AdamBoxTestedOK, Properties.Resources.MainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(Properties.Resources.NotAdamBox, Properties.Resources.MainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
