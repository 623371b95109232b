/*
 * Opens a Windows HID device by its interface path, reads its report lengths from the HID
 * capabilities, and wraps the handle in an asynchronous FileStream. Input read from that stream is
 * cut into single reports and passed to HandleInputReportDataReceived, while derived classes send
 * feature and output reports through the protected methods. Open starts a dedicated thread running
 * ReadInput. Connection state lives in m_isConnected and m_tryConnect, which the read loops check
 * and which Close clears after cancelling the shared token and closing the stream. Report lengths
 * stay zero until Open succeeds, so every report method depends on Open running first. Static
 * FindDevices lists present HID interfaces through SetupDi and keeps those whose path holds one of
 * the given vendor and product ID pairs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.IO;
using FENLAFEN.Win32;
using Microsoft.Win32.SafeHandles;
using FENNEDOR;
using TelsaLio;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;

namespace FENLAFEN.WindowsHID
{
    /// <summary>
    /// Derived classes override HandleInputReportDataReceived, HandleFeatureReportDataReceived and
    /// HandleStateChanged to receive reports and connection changes; the base versions do nothing.
    /// </summary>
    internal abstract class PPHIDDevice : Win32HID, IDisposable	
    {
        /// <summary>
        /// Gets a value indicating whether this instance is open.
        /// </summary>
        /// <returns> <b>true</b> if this instance is open, else <b>false</b>.</returns>
        public bool IsOpen
        {
            get
            {
                // The handle must be neither zero, which Open and Close store when there is no
                // usable handle, nor the invalid handle value that CreateFile returns on failure.
                return m_isConnected && m_hHandle != IntPtr.Zero && m_hHandle != Win32Device.InvalidHandleValue;
            }
        }
        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
        /// <summary>
        /// Only the stream is closed here; unlike Close, this neither cancels the reader's token
        /// nor clears the connection flags, so no state change is raised.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if (bDisposing && m_fileStream != null)
            {
                // Closing the stream also closes m_hHandle, because the SafeFileHandle created in
                // Open owns it.
                m_fileStream.Close();
                m_fileStream = null;
            }
        }
        #region INSTANCE FIELDS

        /// <summary>
        /// Owns the device handle once Open succeeds; null before Open and after Close or Dispose.
        /// </summary>
        FileStream m_fileStream;
        /// <summary>
        /// The read loops queue each input report here as a delegate that calls
        /// HandleInputReportDataReceived with its own copy of the bytes.
        /// </summary>
        ActionQueue<int> inputQueue = new ActionQueue<int>();

        /// <summary>
        /// Byte lengths from HidP_GetCaps, set by Open; they include the report ID byte and stay
        /// zero until Open succeeds.
        /// </summary>
        int m_inputReportLength;
        int m_outputReportLength;
        int m_featureReportLength;
        protected IntPtr m_hHandle;
        bool m_isConnected;
        /// <summary>
        /// Set by Open before the reader starts and cleared when a read loop ends or by Close; the
        /// read loops keep running while either flag is true.
        /// </summary>
        bool m_tryConnect;
        byte[] m_arrInputReport;
        /// <summary>
        /// Created anew by each read loop as it starts and cancelled by Close, which makes a
        /// pending ReadAsync end with OperationCanceledException.
        /// </summary>
        CancellationTokenSource m_cancellationTokenSource;
        #endregion

        protected bool IsFeatureReportAvailable
        {
            // False when the device declares no feature reports, because HidP_GetCaps then gives a
            // length of zero.
            get { return m_featureReportLength > 0; }
        }
        protected bool IsOutputReportAvailable
        {
            get { return m_outputReportLength > 0; }
        }

        #region CONSTRUCTORS
        internal PPHIDDevice()
        {
            m_isConnected = false;
        }
        #endregion
        /// <summary>
        /// Closes this HID device object, releasing the device handle for usage by other processes.
        /// </summary>
        /// <returns><c>true</c> if the device is successfully closed, otherwise false.</returns>
        internal bool Close()
        {
            // Every failure is swallowed and the method returns true in all cases, so the result
            // carries no information about whether closing succeeded.
            try
            {
                if (m_fileStream != null)
                {
                    try
                    {
                        if( m_cancellationTokenSource != null)
                        {
                            // Cancelling first makes the pending ReadAsync in the reader end with
                            // OperationCanceledException, whose handler calls SetConnected(false).
                            m_cancellationTokenSource.Cancel();
                        }
                        m_fileStream.Flush();
                        m_fileStream.Close();
                    }
                    catch(System.IO.IOException)
                    {

                    }
                    catch(OperationCanceledException)
                    {

                    }
                    catch(Exception)
                    {

                    }
                    finally
                    {
                        m_fileStream = null;
                        // The stream's SafeFileHandle owns m_hHandle and has closed it.
                        m_hHandle = IntPtr.Zero;
                    }
                }
                try
                {
                    // A nonzero handle only reaches this point when no stream owns it, such as
                    // when Open threw after CreateFile; a handle owned by the stream was zeroed in
                    // the finally above.
                    if (m_hHandle != IntPtr.Zero)
                    {
                        FENLAFEN.Win32.Win32Device.CloseHandle(m_hHandle);
                    }
                }
                catch
                {

                }
            }
            catch (Exception)
            {
            }
            finally
            {
                m_hHandle = IntPtr.Zero;
                // Clearing both flags ends the loop conditions of the read methods; SetConnected
                // raises HandleStateChanged only if the device was connected.
                SetConnected(false);
                m_tryConnect = false;
                
            }
                     
            return true;
        }

        /// <summary>
        /// Initializes with the USB device by HID path.
        /// </summary>
        /// <param name="strPath">Device path info got from HID dlls</param>
        /// <returns><c>true</c> is successful, <c>false</c> if USB device not available</returns>
        internal bool Open(string strPath)
        {
            // Shared read and write access lets other handles use the device while this one is
            // open, and the handle is opened overlapped so the FileStream below can be created in
            // async mode.
            m_hHandle = Win32Device.CreateFile(
               strPath,
               MAXIMUM_ALLOWED,
               Win32Device.FILE_SHARE_READ | Win32Device.FILE_SHARE_WRITE,
               IntPtr.Zero,
               CreationDisposition.OpenExisting,
               EAttributes.Overlapped,
               IntPtr.Zero);

            // On success, the preparsed data gives the report sizes that every other method uses
            // for its buffers. On failure, the handle is zeroed and the method returns
            // m_isConnected, which is false unless the device was already connected.
            if (m_hHandle != Win32Device.InvalidHandleValue)
            {
                IntPtr data = IntPtr.Zero;
                if (HidD_GetPreparsedData(m_hHandle, out data))
                {
                    try
                    {
                        HidCaps caps;
                        Win32HID.HidP_GetCaps(data, out caps);
                        m_inputReportLength = caps.InputReportByteLength;
                        m_outputReportLength = caps.OutputReportByteLength;
                        m_featureReportLength = caps.FeatureReportByteLength;

                        uint dwInBuffer = 512;
                        uint bytesReturned = 0;
                        // Asks the HID driver to keep up to 512 input reports queued for this
                        // handle; ReadInput sizes its buffer to the same 512 reports.
                        Win32Device.DeviceIoControl(m_hHandle, IOCTL_SET_NUM_DEVICE_INPUT_BUFFERS, ref dwInBuffer,
                            sizeof(uint), IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero);

                        // The SafeFileHandle takes ownership of m_hHandle, so closing the stream
                        // closes the handle. isAsync true matches the overlapped flag passed to
                        // CreateFile, and the stream buffer is one input report long.
                        m_fileStream = new FileStream(new SafeFileHandle(m_hHandle, true), FileAccess.ReadWrite, m_inputReportLength, true);
                        m_arrInputReport = new byte[m_inputReportLength];
                        // Set before the reader starts, so ReadInput's loop condition already
                        // holds before SetConnected(true) runs below.
                        m_tryConnect = true;
                        // The async lambda runs on this thread only until ReadInput first awaits;
                        // later loop iterations continue on whatever thread completes the awaited
                        // reads.
                        var readThread = new System.Threading.Thread(async () => { await ReadInput(); });
                        readThread.Priority = ThreadPriority.Highest;
                        readThread.Start();

                        // Raises HandleStateChanged(true) on the first connect, after the reader
                        // is already running.
                        SetConnected(true);

                    }
                    finally
                    {
                        // Preparsed data is freed whether or not the stream setup above throws; it
                        // is only needed for HidP_GetCaps.
                        if (data != IntPtr.Zero)
                        {
                            HidD_FreePreparsedData(data);
                            data = IntPtr.Zero;
                        }
                    }
                }
                else
                {
                    throw HIDDeviceException.GenerateWithWinError("GetPreparsedData failed");
                }
            }
            else
            {
                m_hHandle = IntPtr.Zero;
            }
            return m_isConnected;
        }

        private void SetConnected(bool isConnected)
        {
            // Raises HandleStateChanged only on a real change, so Close, the read loops and their
            // error paths can all call SetConnected(false) while a handler sees a single
            // disconnect.
            if (m_isConnected != isConnected)
            {
                m_isConnected = isConnected;
                HandleStateChanged(m_isConnected);
            }
        }

        /// <summary>
        /// Eight rotating receive buffers, each 64 input reports long, shared by ReadMulti and the
        /// BeginRead chain; each buffer is reused eight reads after it was filled.
        /// </summary>
        private byte[][] bufferList = new byte[8][];
        /// <summary>
        /// Pairs of buffer index and byte count, handed from ReadMulti's reader to its processing
        /// thread.
        /// </summary>
        ConcurrentQueue<KeyValuePair<int, int>> processQueue = new ConcurrentQueue<KeyValuePair<int, int>>();
        /// <summary>
        /// Wakes ReadMulti's processing thread after each enqueue; being auto-reset, one Set
        /// releases one wait.
        /// </summary>
        AutoResetEvent multiReadEvent = new AutoResetEvent(false);
        /// <summary>
        /// Separates reading from handling. This loop only fills the next buffer in bufferList and
        /// enqueues its index and length, while a separate thread slices each filled buffer into
        /// reports and calls HandleInputReportDataReceived directly, without inputQueue.
        /// </summary>
        async Task ReadMulti()
        {
            if (m_fileStream == null)
                return;

            for(int i = 0; i < 8; i++)
            {
                bufferList[i] = new byte[this.m_inputReportLength * 64];
            }

            Thread procThread = new Thread(() =>
            {
                try { 
                while (true)
                {
                    KeyValuePair<int, int> item;
                    // If an enqueue and Set land between a failed TryDequeue and WaitOne, the
                    // auto-reset event stays signalled, so the wait returns at once and the entry
                    // is not missed.
                    if (processQueue.TryDequeue(out item))
                    {
                        int i = 0;
                        // Example: with 65-byte reports and item.Value 130, reports are copied
                        // from offsets 0 and 65.
                        while (i < item.Value)
                        {
                            byte[] data = new byte[this.m_inputReportLength];
                            Array.Copy(bufferList[item.Key], i, data, 0, this.m_inputReportLength);
                            HandleInputReportDataReceived(data);
                            i += this.m_inputReportLength;
                        }
                    }
                    else {
                        multiReadEvent.WaitOne();
                    }
                }
                } catch
                {

                }
            });
            procThread.Start();

            try
            {
                m_cancellationTokenSource = new CancellationTokenSource();
                int index = 0;
                while ((m_isConnected == true || m_tryConnect == true))
                {
                    int bytesRead = await m_fileStream.ReadAsync(bufferList[index], 0, m_inputReportLength * 64, m_cancellationTokenSource.Token);

                    if (bytesRead > 0)
                    {
                        processQueue.Enqueue(new KeyValuePair<int, int>(index, bytesRead));
                        index++;
                        // The index cycles from 0 to 7, so the read after buffer 7 goes into
                        // buffer 0.
                        if (index >= 8)
                        {
                            index = 0;
                        }
                        multiReadEvent.Set();
                    }

                }
                SetConnected(false);
            }
            catch (Exception ex)
            {
                FENNEDOR.Debug.LogTrace(ex.Message);
                FENNEDOR.Debug.LogDevice("USB ReadInput exit for exception");
                SetConnected(false);
            }
            m_tryConnect = false;
            procThread.Abort();
        }
        /// <summary>
        /// Reads with raw ReadFile on the overlapped handle and polls for completion rather than
        /// waiting on the event, then queues each report to inputQueue.
        /// </summary>
        void ReadOverlapped()
        {
            if (m_hHandle == IntPtr.Zero)
            {
                return;
            }
            System.Threading.NativeOverlapped overlapped = new System.Threading.NativeOverlapped();
          
            try
            {
                // Pinned, since the driver writes into it while a read is pending.
                byte[] buffer = GC.AllocateArray<byte>(m_inputReportLength * 64, pinned: true);
                // Auto-reset, initially unsignalled event for the overlapped read; it is closed in
                // the finally.
                overlapped.EventHandle = Win32.Win32Device.CreateEvent(IntPtr.Zero, false, false, null);
                m_cancellationTokenSource = new CancellationTokenSource();

                // The loop ends only when the device is not connected, no connect is pending and
                // cancellation is requested, or when a ReadFile error breaks out directly.
                while (m_isConnected == true || m_tryConnect == true || !m_cancellationTokenSource.IsCancellationRequested)
                {
                    int done = 0;
                    // Error 997 is ERROR_IO_PENDING: the read was queued and finishes
                    // asynchronously, so it is polled below with GetOverlappedResult without
                    // waiting. Any other error, as from an unplugged device, ends the loop.
                    if (!Win32.Win32Device.ReadFile(m_hHandle, buffer, buffer.Length, ref done, ref overlapped))
                    {
                        if (Marshal.GetLastWin32Error() != 997) break;
                        while(true)
                        {
                            if(Win32.Win32Device.GetOverlappedResult(m_hHandle, ref overlapped, out done, false) == true)
                            {
                                FENNEDOR.Debug.LogDevice(string.Format("overlapped : {0} bytes", done));
                                break;
                            }
                            // Error 996 is ERROR_IO_INCOMPLETE. A read that failed is left, and the
                            // next ReadFile tells whether the device is still there.
                            if (Marshal.GetLastWin32Error() != 996) break;
                            Thread.Sleep(20);
                            // Cancellation is checked only between polls, so a Close is noticed
                            // within about 20 ms; CancelIo stops the pending read before the outer
                            // loop re-checks its condition.
                            if(m_cancellationTokenSource.IsCancellationRequested == true)
                            {
                                Win32.Win32Device.CancelIo(m_hHandle);
                                break;
                            }
                        }
                    }
                    // done comes either from a ReadFile that finished at once or from
                    // GetOverlappedResult; it is zeroed after use so the next pass starts with no
                    // count.
                    if (done > 0)
                    {
                        FENNEDOR.Debug.LogDevice(string.Format("input : {0} bytes", done));
                        int i = 0;
                        while (i < done)
                        {
                            // Each report gets its own array because the next ReadFile overwrites
                            // buffer while the queued delegate may still be waiting to run.
                            byte[] data = new byte[m_inputReportLength];
                            Array.Copy(buffer, i, data, 0, m_inputReportLength);
                            inputQueue.Queue(new Func<int>(() =>
                            {
                                HandleInputReportDataReceived(data);
                                return 0;
                            }));
                            i += m_inputReportLength;
                        }
                    }
                    done = 0;
                }
                SetConnected(false);
            }
            catch (Exception ex)
            {
                FENNEDOR.Debug.LogTrace(ex.Message);
                FENNEDOR.Debug.LogDevice("USB ReadInput exit for exception");
                SetConnected(false);
            }
            finally
            {
                if(overlapped.EventHandle != IntPtr.Zero)
                {
                    Win32.Win32Device.CloseHandle(overlapped.EventHandle);
                }
            }

            m_tryConnect = false;
        }

        /// <summary>
        /// Completion callback of the BeginRead chain. AsyncState carries the index of the buffer
        /// just filled, and the next read into the following buffer starts before this one is
        /// ended, so a read is pending while these reports are sliced. Example: state 7 gives
        /// nextIndex 0.
        /// </summary>
        void ReadCallback(IAsyncResult result)
        {
            int index = (int)result.AsyncState;
            int nextIndex = (index >= 7 ? 0 : index + 1);
            try
            {
                m_fileStream.BeginRead(bufferList[nextIndex], 0, m_inputReportLength * 64, new AsyncCallback(ReadCallback), nextIndex);
                int bytesRead = m_fileStream.EndRead(result);
                if (bytesRead > 0)
                {
                    int i = 0;
                    while (i < bytesRead)
                    {
                        byte[] data = new byte[m_inputReportLength];
                        Array.Copy(bufferList[index], i, data, 0, this.m_inputReportLength);
                        inputQueue.Queue(new Func<int>(() =>
                        {
                            HandleInputReportDataReceived(data);
                            return 0;
                        }));
                        i += m_inputReportLength;
                    }
                }
                else
                {
                    // A zero-byte read marks the device disconnected, although the read into
                    // nextIndex has already been issued.
                    SetConnected(false);
                }
            }
            catch
            {
                // Any failure from BeginRead or EndRead clears the connection; if BeginRead threw,
                // no further callback follows and the chain stops.
                SetConnected(false);
            }

        }
        /// <summary>
        /// Starts the BeginRead chain on buffer 0 and returns at once; m_tryConnect is cleared
        /// right after, so from then on only m_isConnected marks the device as live.
        /// </summary>
        void ReadBeginRead()
        {
            if (m_hHandle == IntPtr.Zero)
            {
                return;
            }

            for (int i = 0; i < 8; i++)
            {
                bufferList[i] = new byte[this.m_inputReportLength * 64];
            }

            try
            {
                m_fileStream.BeginRead(bufferList[0], 0, m_inputReportLength * 64, new AsyncCallback(ReadCallback), 0);
            }
            catch (Exception ex)
            {
                FENNEDOR.Debug.LogTrace(ex.Message);
                FENNEDOR.Debug.LogDevice("USB ReadInput exit for exception");
                SetConnected(false);
            }
            m_tryConnect = false;
        }
        /// <summary>
        /// The read loop started by Open. Each ReadAsync fills one buffer of up to 512 input
        /// reports, which is cut into report-sized copies and queued to inputQueue. The loop ends
        /// when both flags are false or a read throws, which includes the
        /// OperationCanceledException that Close causes.
        /// </summary>
        async Task ReadInput()
        {
            if (m_fileStream == null)
                return;
            // Example: with 65-byte input reports the buffer holds 33,280 bytes.
            int bufferMax = 512 * m_inputReportLength;
            byte[] buffer = new byte[bufferMax];

            
            try
            {
                m_cancellationTokenSource = new CancellationTokenSource();
                while ((m_isConnected == true || m_tryConnect == true))
                {
                    int bytesRead = await m_fileStream.ReadAsync(buffer, 0, bufferMax, m_cancellationTokenSource.Token);
                    Debug.LogTrace(string.Format("{0}, data length - {1}", DateTime.Now.Ticks,  bytesRead));
                    if (bytesRead > 0)
                    {
                        int i = 0;
                        // Each copy takes a full report length starting at i, so bytesRead is
                        // treated as a whole number of reports. Example: 195 bytes of 65-byte
                        // reports give copies from offsets 0, 65 and 130.
                        while (i < bytesRead)
                        {
                            byte[] data = new byte[m_inputReportLength];
                            Array.Copy(buffer, i, data, 0, this.m_inputReportLength);
                            inputQueue.Queue(new Func<int>(() =>
                            {
                                HandleInputReportDataReceived(data);
                                return 0;
                            }));
                            i += this.m_inputReportLength;
                        }
                    }

                }
                // Reached when both flags were cleared between reads; SetConnected raises nothing
                // if the device is already disconnected.
                SetConnected(false);
            }
            catch (Exception ex)
            {
                Debug.LogTrace(ex.Message);
                Debug.LogDevice("USB ReadInput exit for exception");
                SetConnected(false);
            }
            m_tryConnect = false;
        }
        #region PROTECTED METHODS
        /// <summary>
        /// Sends the Feature report to a HID-class device.
        /// </summary>
        /// <param name="data">Report data byte array</param>
        /// <returns><b>true</b> if the Feature report is successfully sent to the device.</returns>
        protected bool SetFeatureReport(byte[] data)
        {
            bool result = false;
            // Empty data returns false without touching the device. Otherwise the result is true
            // or an exception, because a failed HidD_SetFeature throws with the Win32 code in hex
            // and its system message.
            if (data.Length > 0)
            {
                // Pads the data to the full feature length. Example: 3 bytes for a 65-byte report
                // become those 3 bytes followed by 62 zeros, and HidD_SetFeature reads byte 0 as
                // the report ID.
                byte[] writeData = BuildFeatureReporData(data);
                Debug.LogDevice("SetFeature : " + utils.ByteArrayToHexString(writeData));
                result = HidD_SetFeature(m_hHandle, writeData, writeData.Length);
                if( result == false)
                {
                    uint errorCode = (uint) Marshal.GetLastWin32Error();
                    string errorString = new Win32Exception((int)errorCode).Message;

                    throw new Exception("Win32 Error 0x" + errorCode.ToString("X8") + ", " + errorString);
                }
            }
            return result;
        }
        /// <summary>
        /// Sends the Output report to a HID-class device.
        /// </summary>
        /// <param name="data">Report data byte array</param>
        /// <returns><b>true</b> if the Output report is successfully sent to the device.</returns>
        protected bool SetOutputReport(byte[] data)
        {
            bool result = false;
            // Same contract as SetFeatureReport, but the buffer is sized to the output report
            // length and sent with HidD_SetOutputReport.
            if (data.Length > 0)
            {
                byte[] writeData = BuildOutputReporData(data);
                Debug.LogDevice("Set Output : " + utils.ByteArrayToHexString(writeData));
                result = HidD_SetOutputReport(m_hHandle, writeData, writeData.Length);
                if (result == false)
                {
                    uint errorCode = (uint)Marshal.GetLastWin32Error();
                    string errorString = new Win32Exception((int)errorCode).Message;

                    throw new Exception("Win32 Error 0x" + errorCode.ToString("X8") + ", " + errorString);
                }
            }
            return result;
        }
        /// <summary>
        /// Sends the Write report to a HID-class device.
        /// </summary>
        /// <param name="data">Report data byte array</param>
        /// <returns><b>true</b> if the Write report is successfully sent to the device.</returns>
        protected bool WriteReport(byte[] data)
        {
            bool result = false;
            if (data.Length > 0)
            {
                // Writes through the stream instead of HidD_SetOutputReport. It returns false
                // without an error when the stream is missing or not writable, and exceptions from
                // Write propagate to the caller.
                if (m_fileStream != null && m_fileStream.CanWrite)
                {
                    byte[] writeData = BuildOutputReporData(data);
                    Debug.LogDevice("USB Out : " + utils.ByteArrayToHexString(writeData));
                    m_fileStream.Write(writeData, 0, writeData.Length);
                    result = true;
                }
            }
            return result;
        }
        /// <summary>
        /// Gets the specified Feature report from a HID-class device.
        /// </summary>
        /// <param name="ID">The report ID</param>
        /// <param name="data">The report's data byte array</param>
        /// <returns><b>true</b> if the Feature report is successfully got from the device.</returns>
        protected bool GetFeatureReport(byte ID, out byte[] data)
        {
            // The buffer is the full feature length with the report ID in byte 0; when the length
            // is zero, as before Open or for a device without feature reports, writing byte 0
            // throws IndexOutOfRangeException.
            data = new byte[m_featureReportLength];
            data[0] = ID;
            // The overload fills data in place and hands a copy to HandleFeatureReportDataReceived
            // before this returns.
            bool bResult = GetFeatureReport(data);
            if (bResult == false)
            {
                uint errorCode = (uint)Marshal.GetLastWin32Error();
                string errorString = new Win32Exception((int)errorCode).Message;

                throw new Exception("Win32 Error 0x" + errorCode.ToString("X8") + ", " + errorString);
            }

            return bResult;
        }
        /// <summary>
        /// Gets the Feature report from a HID-class device.
        /// </summary>
        /// <param name="data">The report's data byte array</param>
        /// <returns><b>true</b> if the Feature report is successfully got from the device.</returns>
        protected bool GetFeatureReport(byte[] data)
        {
            bool bResult = false;

            // buffer refers to the caller's array, so HidD_GetFeature writes the report into data
            // itself, and the caller must put the report ID in data[0] beforehand.
            byte[] buffer = data;
            //Start Attempting to get Feature report.
            bResult = HidD_GetFeature(m_hHandle, buffer, buffer.Length);
            if (bResult)
            {
                try
                {
                    int length = buffer.Length;
                    if (length > 0)
                    {
                        // The handler gets a separate copy, and any exception it throws is
                        // swallowed, so the call still returns true.
                        byte[] dealdata = new byte[length];
                        Array.Copy(buffer, 0, dealdata, 0, length);
                        HandleFeatureReportDataReceived(dealdata);
                    }

                }
                catch
                {
                }
            }
            else
            {
                // Only logged here; the overload that takes an ID turns this case into an
                // exception.
                Debug.LogDevice(DateTime.Now + ": Get Feature Failed! Win32 Error Code =  " + Marshal.GetLastWin32Error());
            }

            return bResult;
        }

        /// <summary>
        /// Builds a feature report buffer holding the data.
        /// </summary>
        /// <param name="data">Indicates the byte[]</param>
        /// <returns>Feature report buffer</returns>
        protected byte[] BuildFeatureReporData(byte[] data)
        {
            byte[] writeData = new byte[m_featureReportLength];

            // Data exactly as long as the report is accepted, longer data throws, and shorter data
            // is zero-padded.
            if (data.Length <= m_featureReportLength)
            {
                System.Array.Copy(data, writeData, data.Length);
            }
            else
            {
                throw new Exception("DATA length is large then the report size.");
            }
            return writeData;
        }
        /// <summary>
        /// Builds an output report buffer holding the data.
        /// </summary>
        /// <param name="data">Indicates the byte[]</param>
        /// <returns>Output report buffer</returns>
        protected byte[] BuildOutputReporData(byte[] data)
        {
            byte[] writeData = new byte[m_outputReportLength];

            if (data.Length <= m_outputReportLength)
            {
                System.Array.Copy(data, writeData, data.Length);
            }
            else
            {
                throw new Exception("DATA length is large then the report size.");
            }
            return writeData;
        }
        #endregion
        protected virtual void HandleFeatureReportDataReceived(byte[] data)
        {
        }

        protected virtual void HandleInputReportDataReceived(byte[] data)
        {
        }

        protected virtual void HandleStateChanged(bool isConnected)
        {
        }
        #region STATIC METHODS
        /// <summary>
        /// Searches the specified device path for all known vendor IDs and product IDs,
        /// and returns the index of the device in the list.  If the device product and
        /// vendor ID were not found, -1 is returned.
        /// </summary>
        /// <param name="strDevicePath">The path of the device to find the known vendor IDs and product IDs.</param>
        /// <param name="nVid">Vendor ID</param>
        /// <param name="nPidArray">Product ID List</param>
        /// <returns>The index of the vendor ID and product ID found in the device path, if found.</returns>
        public static int getDevicePidIndex(string strDevicePath, ushort nVid, ushort[] nPidArray)
        {
            // Example: nVid 0x1234 and a pid of 0xAB give the pattern vid_1234&pid_00ab. The
            // search is case-sensitive, so the path must hold these lowercase hex digits. The
            // first match in array order wins, and -1 is returned when nothing matches or when a
            // null argument makes the loop throw.
            int nIndex = -1;

            try
            {
                //Iterate through all known Product IDs and check for a matching Product ID in the device path.
                //If so, retrieve the index of the product ID from the list.
                for (int index = 0; index < nPidArray.Length; index++)
                {
                    string strVidPid = string.Format("vid_{0:x4}&pid_{1:x4}", nVid, nPidArray[index]);
                    if (strDevicePath.IndexOf(strVidPid) >= 0)
                    {
                        nIndex = index;
                        break;
                    }
                }
            } // end of try
            catch (Exception)
            {
                // ignore on purpose
            } // end of catch (Exception)

            return nIndex;
        }

        /// <summary>
        /// Finds and enumerates all HID-class devices with known vendor ID and product ID.
        /// </summary>
        /// <returns>List of HIDDeviceInformation, containing the device path, product ID and friendly name of the device.</returns>
        internal static List<HIDDeviceInformation> FindDevices(ushort nVid, ushort[] nPidArray)
        {
            List<HIDDeviceInformation> deviceInfoList = new List<HIDDeviceInformation>();
            int iter = 0;
            string strDevicePath;

            Guid guidTemp;
            HidD_GetHidGuid(out guidTemp);
            // Lists only HID-class interfaces that are present now; the list handle is destroyed
            // in the finally.
            IntPtr handle = Win32Device.SetupDiGetClassDevs(ref guidTemp, null, IntPtr.Zero, Win32Device.DIGCF_DEVICEINTERFACE | Win32Device.DIGCF_PRESENT);

            try
            {
                Win32Device.DevInfoData devInfoData = new Win32Device.DevInfoData();
                devInfoData.Size = (uint)Marshal.SizeOf(devInfoData);
                Win32Device.DeviceInterfaceData interfaceInfoData = new Win32Device.DeviceInterfaceData();
                interfaceInfoData.Size = Marshal.SizeOf(interfaceInfoData);
                // iter indexes both the interface enumeration and SetupDiEnumDeviceInfo, so each
                // property query uses the info element at the same position.
                while (Win32Device.SetupDiEnumDeviceInterfaces(handle, 0, ref guidTemp, (uint)iter, ref interfaceInfoData))
                {
                    Win32Device.SetupDiEnumDeviceInfo(handle, (uint)iter, ref devInfoData);
                    strDevicePath = Win32DeviceHelper.GetDevicePath(handle, ref interfaceInfoData);

                    //Get the device product ID from the device path.
                    int nIndex = getDevicePidIndex(strDevicePath, nVid, nPidArray);

                    //If a matching product ID and/or vendor ID were found, add the device.
                    if (nIndex >= 0)
                    {
                        HIDDeviceInformation hidDeviceInfo = new HIDDeviceInformation();
                        Win32Device.DevPropKey deviceNodeStatusProperty = Win32Device.DEVPKEY_Device_Node_Status;
                        UInt32 propertyType = 0;
                        byte[] propertyBuffer = new byte[16];
                        UInt32 nSize = 16;

                        Win32Device.SetupDiGetDevicePropertyW(handle, ref devInfoData, ref deviceNodeStatusProperty, ref propertyType,
                                                 propertyBuffer, 16, ref nSize, 0);

                        hidDeviceInfo.DevicePath = strDevicePath;
                        hidDeviceInfo.ProductId = nPidArray[nIndex];

                        // A second handle with no sharing, opened only to read the strings below
                        // and then closed; if it cannot be opened, the string calls fail and
                        // FriendlyName keeps its default.
                        IntPtr handleDeviceToQuery = Win32Device.CreateFile(
                               strDevicePath,
                               DesiredAccess.GenericRead | DesiredAccess.GenericWrite,
                               ShareMode.None,
                               IntPtr.Zero,
                               CreationDisposition.OpenExisting,
                               EAttributes.Overlapped,
                               IntPtr.Zero);
                        System.Threading.Thread.Sleep(100);
                        StringBuilder sb = new StringBuilder(128);
                        if (Win32HID.HidD_GetProductString(handleDeviceToQuery, sb, 128))
                        {
                            hidDeviceInfo.FriendlyName = sb.ToString();
                        }
                        // name keeps the product string for renaming duplicates, while a readable
                        // serial number replaces the product string as FriendlyName.
                        string name = sb.ToString();
                        if (Win32HID.HidD_GetSerialNumberString(handleDeviceToQuery, sb, 128))
                        {
                            hidDeviceInfo.FriendlyName = sb.ToString();
                        }

                        Win32Device.CloseHandle(handleDeviceToQuery);
                        // Duplicates get a counter appended to the product string. Example: for
                        // devices without a serial string, with Pad and Pad 1 already listed, a
                        // new Pad first matches Pad and becomes Pad 1, then matches Pad 1 and
                        // becomes Pad 2.
                        int friendlyNameCount = 0;
                        foreach (HIDDeviceInformation deviceInfo in deviceInfoList)
                        {
                            if (deviceInfo.FriendlyName == hidDeviceInfo.FriendlyName)
                            {
                                friendlyNameCount++;
                                hidDeviceInfo.FriendlyName = name + " " + friendlyNameCount;
                            }
                        }
                        deviceInfoList.Add(hidDeviceInfo);
                    }// end if (nIndex >= 0)
                    iter++;
                } // end while
            } // end try
            finally
            {
                Win32Device.SetupDiDestroyDeviceInfoList(handle);
            }
            return deviceInfoList;
        }
        #endregion
    }
}
