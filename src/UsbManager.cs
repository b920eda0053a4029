/*
 * Runs one outstanding command at a time over an HID device, with timer-driven resends. Send keeps
 * a copy of the command, marks transmit pending and writes it; USB_Tx then swaps transmit-pending
 * for receive-pending and loads the retry countdown. A 100 ms timer counts that down and resends
 * until the retry limit, after which OnComunicationFail clears every flag, the receive buffer and
 * the retry data and raises Fail. Incoming data clears receive-pending, sets the new-data flag and
 * stores the reply that Read hands back. Retries happen only after EnableRetryTimer(true).
 */
using System;
using System.Timers;


namespace PRG007_V3
{
    class UsbManager
    {
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler NewIncommingData;
        public event EventHandler Fail;
        public event EventHandler Retry;

        /// <summary>
        /// Each UsbManager has its own retry timer.
        /// </summary>
        private System.Timers.Timer _Timer_100ms;

        private byte classVersion = 2;
        private byte classSubVersion = 0;

        private bool _DisableRx;
        private bool _IsRetrayActive;
        private HIDInterface.HIDusb _UsbHid;
        /// <summary>
        /// A mutable struct held in a field, so SetAction calls change this field in place; copying
        /// it into a local first would change only the copy.
        /// </summary>
        private UsbPendingActions _UsbStatus;
        /// <summary>
        /// Defaults to a null RetryMsg, so timer ticks do nothing until the first Send.
        /// </summary>
        private RetryData _RetryManager;

        private byte[] _TxBuffer;
        private byte[] _RxBuffer;
        private int _BuffSize;

        /// <summary>
        /// Counted in timer ticks: 5 gives roughly 500 ms between a write and its resend.
        /// </summary>
        private int _RetryPeriod_100ms;
        private int _MaxRetry;

        public byte[] Version
        {
            get
            {
                byte[] version = { classVersion, classSubVersion };
                return version;
            }
        }

        public bool IsBusy
        {
            get { return _UsbStatus.Busy; }
        }

        public bool _IsNewData
        {
            get { return _UsbStatus.NewDataRx; }
        }

        public bool IsRetrayActive
        {
            get { return _IsRetrayActive; }
        }

        public bool IsConnected
        {
            get { return _UsbHid.IsConnected; }
        }

        public int RetryNum
        {
            get { return _RetryManager.CurrRetry_Cnt; }
        }

        /// <summary>
        /// Accepts any value without the check UpdateRetryPeriod makes; it takes effect at the next
        /// write, when the countdown is reloaded.
        /// </summary>
        public UsbManager setRetryPeriod(int retryPeriod_100ms)
        {
            _RetryPeriod_100ms = retryPeriod_100ms;

            return this;
           
        }

        public UsbManager setMaxRetry(int maxRetry)
        {
            _MaxRetry = maxRetry;

            return this;
        }

        /// <param name="buffSize">buffer dimension for Tx and Rx buffer</param>
        /// <param name="retryPeriod_100ms">retay period timeout [x100ms]</param>
        /// <param name="maxRetry">max retray cnt before fail</param>
        public UsbManager(int buffSize, int retryPeriod_100ms, int maxRetry)
        {
            _BuffSize = buffSize;
            _RetryPeriod_100ms = retryPeriod_100ms;
            _MaxRetry = maxRetry;

            // Created stopped; its Elapsed handler runs on a thread-pool thread, so Retry and Fail
            // are raised from there.
            _Timer_100ms = new System.Timers.Timer(100);
            _Timer_100ms.Elapsed += new ElapsedEventHandler(Timer_Tick);

            InitUsbClass(buffSize);
        }

        public void UpdateRetryPeriod(int updatePeriod)
        {
            // Values of 1 or less are ignored, e.g. UpdateRetryPeriod(1) keeps the previous
            // period.
            if (updatePeriod > 1)
                _RetryPeriod_100ms = updatePeriod;
        }

        public void EnableRetryTimer(bool enable)
        {
            if (enable)
            {
                _IsRetrayActive = true;
                _Timer_100ms.Start();
            }
            else
            {
                _IsRetrayActive = false;
                // Disabling always raises Fail, even with no command pending, because
                // OnComunicationFail runs unconditionally here.
                OnComunicationFail(this, null);
                _Timer_100ms.Stop();
                _UsbStatus.SetAction(UsbPendingActions.UsbActionName.Unlock_ALL);
            }
        }

        public bool Send(byte[] cmd)
        {
            bool ret = false;

            // Refused, returning false, while either transmit or receive is pending; the new-data
            // flag does not block it.
            if (!_UsbStatus.Busy)
            {
                _UsbStatus.SetAction(UsbPendingActions.UsbActionName.Lock_tx);
                // The copy means a caller that reuses its array afterwards does not change what is
                // resent.
                CreateRetryCmd(cmd);
                _RetryManager.CurrRetry_Cnt = 0;
                USB_Tx(cmd);
                ret = true;
            }
            return ret;
        }

        public void RetryToSend()
        {
            if ((_UsbStatus.Busy) && (_IsRetrayActive))
            {
                // The count is raised before the resend, so after the first retry RetryNum reads
                // 1.
                _RetryManager.CurrRetry_Cnt++;
                OnRetry(this, null);
                if(_RetryManager.RetryMsg != null)
                    USB_Tx(_RetryManager.RetryMsg);
            }
        }

        public byte[] Read()
        {
            // Returns the stored reference, not a copy: a later reply replaces it, and a failure
            // zeroes its contents in place.
            _UsbStatus.SetAction(UsbPendingActions.UsbActionName.Unlock_NewData); //se disabilito il data rx, il sistema non riotturna mai a false l'attesa che il dato sia giunto, es. HTM read

            return _RxBuffer;
        }

        public void DisableRx(bool disable)
        {
            _DisableRx = disable;
        }

        /// <summary>
        /// Trace with period 3 and limit 2: after Send the countdown goes 3, 2, 1, 0 over three
        /// ticks; the next tick resends (count 1) and reloads 3; after the second resend (count 2)
        /// and its countdown, 2 is not below 2, so Fail is raised. That is one send plus two
        /// resends.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if ((_UsbStatus.Busy) && (_IsRetrayActive) && (_RetryManager.RetryMsg != null))
            {
                if (_RetryManager.CurrRetry_TOut > 0)
                {
                    _RetryManager.CurrRetry_TOut--;
                }
                else if ((_RetryManager.CurrRetry_TOut == 0) && (_RetryManager.CurrRetry_Cnt < _MaxRetry))
                {
                    RetryToSend();
                }
                else
                {
                    // Reached when the limit is used up; OnComunicationFail nulls RetryMsg, so the
                    // ticks after it do nothing until the next Send.
                    OnComunicationFail(this, null);
                }
            }
        }

        private void CreateRetryCmd(byte[] cmd)
        {
            _RetryManager.RetryMsg = new byte[cmd.Length];
            Array.Copy(cmd, _RetryManager.RetryMsg, cmd.Length);
        }

        #region Usb read/write

        /// <summary>
        /// Busy depends only on transmit- and receive-pending; the new-data flag is tracked
        /// separately and never makes the manager busy.
        /// </summary>
        private struct UsbPendingActions
        {
            private bool IsTxPending, IsRxPending, IsNewData;

            public bool NewDataRx
            {
                get { return IsNewData; }
            }

            public bool Busy
            {
                get 
                {
                    bool ret = false;

                    if (IsTxPending || IsRxPending)
                        ret = true;

                    return ret; 
                }
            }

            public enum UsbActionName
            {
                Lock_tx = 0,
                Lock_rx,
                Lock_NewData,
                Unlock_tx,
                Unlock_rx,
                Unlock_NewData,
                Unlock_ALL
            }

            

            /// <summary>
            /// Each action sets or clears exactly one flag, except Unlock_ALL, which clears all
            /// three.
            /// </summary>
            public void SetAction(UsbActionName action)
            {
                switch(action)
                {
                    case UsbActionName.Lock_tx:
                        IsTxPending = true;
                        break;

                    case UsbActionName.Lock_rx:
                        IsRxPending = true;
                        break;

                    case UsbActionName.Lock_NewData:
                        IsNewData = true;
                        break;

                    case UsbActionName.Unlock_tx:
                        IsTxPending = false;
                        break;

                    case UsbActionName.Unlock_rx:
                        IsRxPending = false;
                        break;

                    case UsbActionName.Unlock_NewData:
                        IsNewData = false;
                        break;

                    case UsbActionName.Unlock_ALL:
                        IsTxPending = false;
                        IsRxPending = false;
                        IsNewData = false;
                        break;
                }
            }
        }

        private struct  RetryData
        {
            public int CurrRetry_TOut;
            public int CurrRetry_Cnt;
            public byte[] RetryMsg;

            public void Reset()
            {
                CurrRetry_TOut = 0;
                CurrRetry_Cnt = 0;
                RetryMsg = null;
            }
        }

        private void InitUsbClass(int buffSize)
        {
            _UsbHid = new HIDInterface.HIDusb(0x2047, 0x0301);  //VID_2047_PID_0301
            _UsbHid.Connected += new EventHandler(OnUSBConnected);
            _UsbHid.Disconnected += new EventHandler(OnUSBDisconnected);
            _UsbHid.NewIncommingData += new EventHandler(OnNewData);

            // Both buffers start at buffSize, but _RxBuffer is later replaced by whatever readNext
            // returns, so its length can differ.
            _TxBuffer = new byte[buffSize];
            _RxBuffer = new byte[buffSize];
        }

        private void USB_Tx(byte[] cmd)
        {
            // A command longer than buffSize throws here; a shorter one overwrites only its own
            // length and the rest of the previous contents is still sent, since the whole buffer
            // is written.
            for (int x = 0; x < cmd.Length; ++x)
            {
                _TxBuffer[x] = cmd[x];
            }
            // Receive-pending is set before transmit-pending is cleared, so Busy never drops to
            // false between the two and Send cannot slip in another command. With receive
            // disabled, Busy ends here and a new Send is accepted at once.
            if (!_DisableRx)
                _UsbStatus.SetAction(UsbPendingActions.UsbActionName.Lock_rx);
            _UsbStatus.SetAction(UsbPendingActions.UsbActionName.Unlock_tx);

            _UsbHid.write(_TxBuffer);
            // Reloaded after every write, resends included, so each attempt gets a full period.
            _RetryManager.CurrRetry_TOut = _RetryPeriod_100ms;
        }

        private void USB_Rx(byte[] res)
        {
		}

        #endregion Usb read/write

        #region Usb Evt Handler
        private void OnUSBConnected(object sender, EventArgs e)
        {
            if (Connected != null)
            {
                Connected(this, e);
            }

        }


        private void OnUSBDisconnected(object sender, EventArgs e)
        {
            // Clears the flags but keeps RetryMsg; with Busy false, the timer stops resending
            // anyway.
            _UsbStatus.SetAction(UsbPendingActions.UsbActionName.Unlock_ALL);
            if (Disconnected != null)
            {
                Disconnected(this, e);
            }
        }

        private void OnNewData(object sender, EventArgs e)
        {
            // While receive is disabled, incoming data is dropped entirely: no flags change and
            // NewIncommingData is not raised.
            if (!_DisableRx)
            {
                _UsbStatus.SetAction(UsbPendingActions.UsbActionName.Unlock_rx);
                _UsbStatus.SetAction(UsbPendingActions.UsbActionName.Lock_NewData);

                _RxBuffer = _UsbHid.readNext();
                if (NewIncommingData != null)
                    NewIncommingData(this, e);
            }
        }

        private void OnRetry(object sender, EventArgs e)
        {
            if (Retry != null)
                Retry(this, e);
        }

        private void OnComunicationFail(object sender, EventArgs e)
        {
            _UsbStatus.SetAction(UsbPendingActions.UsbActionName.Unlock_ALL);

            // Zeroes whichever array readNext last returned, which is also the array an earlier
            // Read handed out.
            Array.Clear(_RxBuffer, 0, _RxBuffer.Length);

            _RetryManager.Reset();

            if (Fail != null)
                Fail(this, e);
        }

        #endregion Usb Evt Handler

    }
}
