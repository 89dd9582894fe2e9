/*
 * Opens a HID device interface by path, reads its input reports in a continuous async loop, and
 * exchanges feature reports through HidD_SetFeature and HidD_GetFeature, passing all results to
 * subclasses through three virtual hooks. Open gets the handle, reads the report byte lengths from
 * the device capabilities, wraps the handle in an overlapped FileStream, marks the device
 * connected and starts the read loop. Close cancels the read, closes the stream and then the
 * handle, and reports the disconnection. m_isConnected is shared by Open, Close and the loop and
 * decides whether the loop keeps reading. Static helpers enumerate present HID interfaces through
 * SetupAPI, match their paths against "vid_xxxx&pid_xxxx" strings and read each match's serial
 * number string.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FENLAFEN.Win32;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Threading.Tasks;

namespace FENLAFEN.WindowsHID
{
    /// <summary>
    /// Base for concrete devices, which get data and connection changes by overriding
    /// HandleInputReportDataReceived, HandleFeatureReportDataReceived and HandleStateChanged.
    /// </summary>
    abstract class HIDDevice : Win32HID, IDisposable
    {
        /// <summary>
        /// Created only when the device reports a nonzero input report length; while it is null the
        /// read loop returns at once.
        /// </summary>
        FileStream m_fileStream;
        /// <summary>
        /// Byte length of one input report, read from HidP_GetCaps in Open; it sizes both the
        /// stream buffer and m_arrInputReport.
        /// </summary>
        int m_inputReportLength;
        int m_outputReportLength;
        /// <summary>
        /// Every buffer built by BuildFeatureReporData has this length, and that length includes
        /// the leading report id byte.
        /// </summary>
        int m_featureReportLength;
        /// <summary>
        /// Opened by CreateFile in Open and shared with m_fileStream; null when no device is open
        /// or CreateFile failed.
        /// </summary>
        Microsoft.Win32.SafeHandles.SafeFileHandle m_hHandle = null;
        /// <summary>
        /// Changed only through SetConnected so that HandleStateChanged fires on real transitions;
        /// it is also the read loop's condition.
        /// </summary>
        bool m_isConnected;
        /// <summary>
        /// One buffer reused by every read; the loop copies each report out before handing it on,
        /// so a handler may keep the array it receives.
        /// </summary>
        byte[] m_arrInputReport;
        IAsyncResult m_pendingAsyncRead;
        /// <summary>
        /// Replaced each time the read loop starts; Close cancels whichever one is current.
        /// </summary>
        CancellationTokenSource m_cancellationTokenSource;

        // Implement IDisposable
        // Do not make this method virtual.
        // A derived class should not be able to override this method
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Protected implementation of Dispose pattern
        protected virtual void Dispose(bool bDisposing)
        {
            // The stream is closed only on an explicit Dispose, while the handle block below runs
            // for both explicit disposal and finalization.
            if (bDisposing)
            {
                // no managed resources but still need dispose when disposing
                if (m_fileStream != null) {
                    m_fileStream.Close();
                    m_fileStream = null;
                }
            }
            // always free unmanaged resources EVEN if disposing is false.
            if (m_hHandle != null) {
                if (!m_hHandle.IsInvalid) {
                    m_hHandle.Close();
                }
                m_hHandle = null;
            }
        }

        internal HIDDevice() {
            m_isConnected = false;
        }

        /// <summary>
        /// Tears down in a fixed order: cancel the token, close the stream, close the handle, then
        /// report disconnection. Every exception is swallowed, so it always returns true, and the
        /// outer finally makes sure the handle is released and the state is reported even when
        /// closing the stream throws.
        /// </summary>
        internal bool Close()
        {
            Debug.WriteLine("*** HIDDevice Close");
            try
            {
                try
                {
                    // close the filestream if it was open
                    if (m_fileStream != null)
                    {
                        try {
                            // cancel the read, since .NET doesn't yet provide cancel
                            if (m_cancellationTokenSource != null) {
                                Debug.WriteLine("*** HIDDevice Close CancelToken");
                                // Signals the token passed to the pending ReadAsync, so the loop's
                                // cancellation handlers can mark the device disconnected.
                                m_cancellationTokenSource.Cancel();
                            }
                            Debug.WriteLine("*** HIDDevice Close Stream");
                            m_fileStream.Close();
                        }
                        catch (IOException) {
                            Debug.WriteLine("*** HIDDevice Close IOException");
                        }
                        catch (OperationCanceledException) {
                            Debug.WriteLine("*** HIDDevice Close OperationCanceledException");
                        }
                        catch(Exception) {
                            Debug.WriteLine("*** HIDDevice Close Exception");
                        }
                        finally {
                            // Cleared in finally so that a later Close or Dispose does not close
                            // the same stream again.
                            m_fileStream = null;
                        }
                    }
                }
                catch (Exception) {
                    Debug.WriteLine("*** HIDDevice Close Exception 2");
                    // eat exceptions
                }
            }
            finally {
                // if the handle was opened, close it
                if (m_hHandle != null) {
                    if (!m_hHandle.IsInvalid) {
                        Debug.WriteLine("*** HIDDevice Close Handle");
                        m_hHandle.Close();
                    }
                    m_hHandle = null;
                }

                Debug.WriteLine("*** HIDDevice Calling SetConnected False");
                // Setting the flag false also ends the read loop's while condition after its
                // current read returns.
                this.SetConnected(false);
            }
            return true;
        }

        /// <summary>
        /// Returns the connection state. On a CreateFile failure m_hHandle is reset to null and
        /// false is returned, and if the preparsed data cannot be fetched a HIDDeviceException is
        /// thrown.
        /// </summary>
        internal bool Open(string strPath) 
        {
            Debug.WriteLine("*** HIDDevice Open");

            // strip off unused portion
            int index = strPath.IndexOf("\\kbd");
            // A path ending in something like "...\kbd" keeps only the part before "\kbd";
            // FindDevices trims paths in the same way.
            if (index >= 0) {
                strPath = strPath.Substring(0, index);
            }
            // FILE_FLAG_OVERLAPPED matches the FileStream below, which is created with isAsync
            // true on this handle.
            m_hHandle = Win32Device.CreateFile(strPath, 
                                             Win32HID.MAXIMUM_ALLOWED,
                                             Win32Device.FILE_SHARE_READ|Win32Device.FILE_SHARE_WRITE, 
                                             IntPtr.Zero, 
                                             Win32Device.OPEN_EXISTING,
                                             Win32Device.FILE_FLAG_OVERLAPPED, 
                                             IntPtr.Zero);
            if (!m_hHandle.IsInvalid)
            {
                IntPtr pPreparsedData = IntPtr.Zero;
                if (Win32HID.HidD_GetPreparsedData(m_hHandle, out pPreparsedData))
                {
                    try
                    {
                        HidCaps caps;
                        Win32HID.HidP_GetCaps(pPreparsedData, out caps);
                        m_inputReportLength = caps.InputReportByteLength;
                        m_outputReportLength = caps.OutputReportByteLength;
                        m_featureReportLength = caps.FeatureReportByteLength;

                        // A device with no input reports gets no stream, but it is still marked
                        // connected, and feature reports still work through m_hHandle.
                        if (m_inputReportLength > 0)
                        {
                            // initialize for read operations
                            m_fileStream = new FileStream(
                                            m_hHandle,
                                            FileAccess.ReadWrite, 
                                            m_inputReportLength, 
                                            true);
                            m_arrInputReport = new byte[m_inputReportLength];

                        }

                        Debug.WriteLine("***  HIDDevice Open Calling SetConnected True");
                        // This must come before BeginAsyncReadTask, because the loop only runs
                        // while m_isConnected is true.
                        this.SetConnected(true);
                        // As an async void method it returns to Open at its first await, so Open
                        // does not wait on reads; its own handlers catch its exceptions.
                        this.BeginAsyncReadTask();
                    }
                    finally
                    {
                        // The preparsed data is freed whether reading the capabilities or creating
                        // the stream succeeded or threw.
                        if (pPreparsedData != IntPtr.Zero)
                        {
                            Win32HID.HidD_FreePreparsedData(ref pPreparsedData);
                            pPreparsedData = IntPtr.Zero;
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
                m_hHandle = null;
            }
            return m_isConnected;
        }

        /// <summary>
        /// Fires HandleStateChanged only when the value actually changes, so the repeated false
        /// calls from Close and from the loop give one notification.
        /// </summary>
        private void SetConnected(bool isConnected)
        {
            Debug.WriteLine("*** HIDDevice SetConnected " + isConnected.ToString());
            if (m_isConnected != isConnected)
            {
                Debug.WriteLine("*** HIDDevice Sending State Change " + m_isConnected.ToString());
                m_isConnected = isConnected;
                this.HandleStateChanged(m_isConnected);
            }
        }

        /// <summary>
        /// Each pass reads up to one input report into the shared buffer, copies the bytes read
        /// into a new array and passes that to HandleInputReportDataReceived. Cancellation or a
        /// zero-byte read marks the device disconnected and ends the loop. IO and other errors
        /// break out without changing the state.
        /// </summary>
        async void BeginAsyncReadTask()
        {
            Debug.WriteLine("*** HIDDevice BeginAsyncReadTask");
            if (m_fileStream == null)
            {
                Debug.WriteLine("*** HIDDevice BeginAsyncReadTask FileStream is NULL");
                return;
            }
            try
            {
                m_cancellationTokenSource = new CancellationTokenSource();
                while (m_isConnected)
                {
                    // fill the read buffer
                    int readCount = m_inputReportLength;
                    try
                    {
                        Task<int> readTask = m_fileStream.ReadAsync(m_arrInputReport, 0, m_inputReportLength, m_cancellationTokenSource.Token);
                        await readTask;
                        // The task has already completed after the await, so Result returns at
                        // once.
                        readCount = readTask.Result;
                    }
                    catch (TaskCanceledException)
                    {
                        Debug.WriteLine("*** HIDDevice BeginAsyncReadTask TaskCanceledException");
                        readCount = 0;
                        this.SetConnected(false);
                    }
                    catch (OperationCanceledException)
                    {
                        Debug.WriteLine("*** HIDDevice BeginAsyncReadTask OperationCanceledException");
                        readCount = 0;
                        this.SetConnected(false);
                    }
                    catch (IOException) {
                        Debug.WriteLine("*** HIDDevice BeginAsyncReadTask IOException");
                        // The loop ends here but m_isConnected stays true, so no state change is
                        // reported from this path.
                        readCount = 0;
                        // disconnect event may come after this. So don't SetConnected.
                        break;
                    }
                    catch(Exception) {
                        Debug.WriteLine("***  HIDDevice BeginAsyncReadTask Exception");
                        readCount = 0;
                        break;
                    }
                    // For example, a read returning 3 bytes with a 64-byte report length gives the
                    // handler a 3-byte array.
                    if (readCount > 0)
                    {
                        byte[] inputBuffer = new byte[readCount];
                        Array.Copy(m_arrInputReport, inputBuffer, readCount);
                        if (inputBuffer.Length > 0) {
                            this.HandleInputReportDataReceived(inputBuffer);
                        }
                    }
                    else {
                        // A zero-byte read is treated as end of stream; SetConnected(false) also
                        // stops the while loop.
                        Debug.WriteLine("*** HIDDevice BeginAsyncReadTask ReadCount 0");
                        this.SetConnected(false);
                    }
                }
            }
            catch(TaskCanceledException)
            {
                Debug.WriteLine("*** HIDDevice BeginAsyncReadTask TaskCanceledException 2");
                this.SetConnected(false);
            }
            catch (OperationCanceledException)
            {
                Debug.WriteLine("*** HIDDevice BeginAsyncReadTask OperationCanceledException 2");
                this.SetConnected(false);
            }
            catch (IOException) {
                Debug.WriteLine("*** HIDDevice BeginAsyncReadTask IOException 2");
                // disconnect event may come after this. So don't SetConnected.
            }
            catch (Exception) {
                Debug.WriteLine("*** HIDDevice BeginAsyncReadTask Exception 2");
            }
        }

        /// <summary>
        /// Empty data returns false without touching the device. The report is sent, then the same
        /// report id is read back at once, so true means both steps succeeded and the readback
        /// reached HandleFeatureReportDataReceived. Any exception returns false, for example data
        /// longer than the feature length minus one, which makes Array.Copy throw (with a length of
        /// 65, at most 64 data bytes fit).
        /// </summary>
        protected bool SetFeatureReport(byte reportId, byte[] data) {
            bool success = false;
            if (data.Length > 0) {
                try {
                    byte [] reportData = this.BuildFeatureReporData(reportId, data);
                    success = Win32HID.HidD_SetFeature(m_hHandle, reportData, reportData.Length);
                    if (success) {
                        success = this.GetFeatureReport(reportId);
                    }
                }
                catch (Exception) {
                    // eat exceptions
                }
            }
            return success;
        }

        /// <summary>
        /// Reads one feature report, retrying once after 50 ms if the first HidD_GetFeature fails.
        /// On success the leading report id byte is dropped: with a feature length of 65 the
        /// handler gets 64 bytes. Exceptions thrown by HidD_GetFeature itself are not caught here;
        /// only those from the handler are.
        /// </summary>
        protected bool GetFeatureReport(byte reportId) {
            bool success = false;

            byte[] reportData = this.BuildFeatureReporData(reportId, null);
            success = Win32HID.HidD_GetFeature(m_hHandle, reportData, reportData.Length);

            if (!success) {
                Thread.Sleep(50);
                success = Win32HID.HidD_GetFeature(m_hHandle, reportData, reportData.Length);
            }

            if (success) {
                // the return data is prefaced by the report id, so strip that out
                try {
                    int inLen = reportData.Length - 1;
                    // With a feature length of 1 nothing follows the report id byte, so the
                    // handler is not called.
                    if (inLen > 0) {
                        byte[] inData = new byte[inLen];
                        Array.Copy(reportData, 1, inData, 0, inLen);
                        this.HandleFeatureReportDataReceived(inData);
                    }
                }
                catch (Exception) {
                    // eat exceptions
                }
            }
            return success;
        }

        /// <summary>
        /// Returns a zero-filled buffer of the feature report length with the report id in byte 0
        /// and data from byte 1 on. With a feature length of zero, writing byte 0 throws
        /// IndexOutOfRangeException.
        /// </summary>
        protected byte[] BuildFeatureReporData(byte reportId, byte[] data)
        {
            byte[] reportData = new byte[m_featureReportLength];           
            Array.Clear(reportData, 0, m_featureReportLength);
            reportData[0] = reportId;
            if ((data!=null) && (data.Length > 0))
            {
                Array.Copy(data, 0, reportData, 1, data.Length);
            }
            return reportData;
        }
       
        /// <summary>
        /// Called from GetFeatureReport, also during SetFeatureReport's readback, with the report
        /// id already removed.
        /// </summary>
        protected virtual void HandleFeatureReportDataReceived(byte[] data)
        {
        }

        /// <summary>
        /// Called from the read loop with a new array per report, sized to the bytes actually read.
        /// </summary>
        protected virtual void HandleInputReportDataReceived(byte[] data)
        {
        }

        /// <summary>
        /// Called only from SetConnected, and only on a real change of state.
        /// </summary>
        protected virtual void HandleStateChanged(bool isConnected)
        {
        }

        /// <summary>
        /// Formats the ids as four lowercase hex digits, so vid 0x0801 and pid 0x0011 give
        /// "vid_0801&amp;pid_0011". It returns the first interface path containing that text, or
        /// null if none matches. IndexOf is case-sensitive, so paths with uppercase ids do not
        /// match. The finally block destroys the info list even on the early return.
        /// </summary>
        internal static string FindDevice(int nVid, int nPid) {
            string result = string.Empty;
            string search = string.Format("vid_{0:x4}&pid_{1:x4}", nVid, nPid);

            Guid guidHID;
            Win32HID.HidD_GetHidGuid(out guidHID);

            IntPtr devInfoData = Win32Device.SetupDiGetClassDevs(ref guidHID,
                null,
                IntPtr.Zero,
                Win32Device.DIGCF_DEVICEINTERFACE | Win32Device.DIGCF_PRESENT); 

            try
            {
                // enumerate devices
                Win32Device.DeviceInterfaceData interfaceData;
                interfaceData = new Win32Device.DeviceInterfaceData();
                interfaceData.Size = Marshal.SizeOf(interfaceData);
                int index = 0;
                // The index rises each pass, and SetupDiEnumDeviceInterfaces returns false after
                // the last interface, which ends the loop.
                while (Win32Device.SetupDiEnumDeviceInterfaces(devInfoData, 0, ref guidHID, (uint)index, ref interfaceData))
                {
                    // first check device path
                    string key = Win32DeviceHelper.GetDevicePath(devInfoData, ref interfaceData);
                    if (key.IndexOf(search) >= 0)
                    {
                        return key;
                    }
                    index++;
                }
            }
            finally
            {
                Win32Device.SetupDiDestroyDeviceInfoList(devInfoData);
            }
            return null;
        }

        /// <summary>
        /// Returns the index of the first pid in the array whose "vid_xxxx&amp;pid_xxxx" text
        /// appears in the path, or -1. A null path or array also gives -1, because the exception is
        /// caught.
        /// </summary>
        public static int getDevicePidIndex(string strDevicePath, ushort nVid, ushort[] nPidArray)
        {
            int result = -1;
            try
            {
                string search;
                for (int i = 0; i < nPidArray.Length; ++i)
                {
                    search = string.Format("vid_{0:x4}&pid_{1:x4}", nVid, nPidArray[i]);
                    if (strDevicePath.IndexOf(search) >= 0)
                    {
                        result = i;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Looks for lowercase "pid_" and then uppercase "PID_", and parses the four characters
        /// after it as hex, so "...pid_0011#..." gives 0x0011, which is 17. It returns 0 when there
        /// is no marker or fewer than four characters follow. Non-hex characters make
        /// Convert.ToUInt16 throw FormatException, which is not caught.
        /// </summary>
        protected static ushort GetDevicePID(string strDevicePath)
        {
            ushort id = 0;
            int index = strDevicePath.IndexOf("pid_");
            if (index < 0)
            {
                index = strDevicePath.IndexOf("PID_");
            }
            if (index >= 0)
            {
                index += 4;
                if ((index + 4) <= strDevicePath.Length)
                {
                    String strPidCode = strDevicePath.Substring(index, 4);
                    id = Convert.ToUInt16(strPidCode, 16);
                }
            }
            return id;
        }

        /// <summary>
        /// Adds one entry for each present interface whose path matches a vid/pid pair. The path is
        /// trimmed at "\kbd", ProductId is the matched array entry, and FriendlyName is the serial
        /// number text, or "" when the device cannot be opened or the serial is empty.
        /// </summary>
        internal static List<HIDDeviceInformation> FindDevices(ushort nVid, ushort[] nPidArray)
        {
            List<HIDDeviceInformation> aInfo = new List<HIDDeviceInformation>();

            int index = 0;
            Guid guidHID;
            Win32HID.HidD_GetHidGuid(out guidHID);
            IntPtr handleDevInfo = Win32Device.SetupDiGetClassDevs(ref guidHID,
                null,
                IntPtr.Zero,
                Win32Device.DIGCF_DEVICEINTERFACE | Win32Device.DIGCF_PRESENT);

            try
            {
                // enumerate devices
                Win32Device.DevInfoData devInfoData;
                devInfoData = new Win32Device.DevInfoData();
                devInfoData.Size = (uint)Marshal.SizeOf(devInfoData);

                Win32Device.DeviceInterfaceData interfaceData;
                interfaceData = new Win32Device.DeviceInterfaceData();
                interfaceData.Size = Marshal.SizeOf(interfaceData);

                while (Win32Device.SetupDiEnumDeviceInterfaces(handleDevInfo, 0, ref guidHID, (uint)index, ref interfaceData))
                {
                    // first check device path
                    string deviceKey = Win32DeviceHelper.GetDevicePath(handleDevInfo, ref interfaceData);
                    int pidIndex = getDevicePidIndex(deviceKey, nVid, nPidArray);
                    if (pidIndex >= 0)
                    {
                        // found a matching device
                        string friendlyName = "";
                        // 256 bytes, the same length passed to HidD_GetSerialNumberString.
                        byte[] bBuffer = new byte[256];

                        // remove button channels from device path to open proper device - Windows 10
                        int button = deviceKey.IndexOf("\\kbd");
                        if (button >= 0)
                        {
                            deviceKey = deviceKey.Substring(0, button);
                        }

                        // closest interface I saw to USB_PRODUCT_NAME
                        SafeFileHandle handle = Win32Device.CreateFile(deviceKey,
                            Win32HID.MAXIMUM_ALLOWED, Win32Device.FILE_SHARE_READ | Win32Device.FILE_SHARE_WRITE, IntPtr.Zero, Win32Device.OPEN_EXISTING,
                            Win32Device.FILE_FLAG_OVERLAPPED, System.IntPtr.Zero);
                        if (!handle.IsInvalid)
                        {
                            bBuffer[0] = 0;
                            bBuffer[1] = 0;
                            bool success = Win32HID.HidD_GetSerialNumberString(handle, bBuffer, 256);
                            if (success)
                            {
                                // check for the null unicode character
                                int iSerialLength = 256;
                                try
                                {
                                    // Scans even offsets. At 0 it tests bytes 0 and 1, and after
                                    // that byte i together with byte i-1. For "AB" stored as 41 00
                                    // 42 00 00 00, i=2 fails (0x42), and i=4 finds bytes 4 and 3
                                    // both zero, so the length is 4.
                                    for (int i = 0; i < 0xFE; i += 2)
                                    {
                                        if (i==0)
                                        {
                                            if (bBuffer[i] == 0 && bBuffer[i + 1] == 0)
                                            {
                                                iSerialLength = i;
                                                break;
                                            }

                                        }
                                        else
                                        {
                                            if (bBuffer[i] == 0 && bBuffer[i - 1] == 0)
                                            {
                                                iSerialLength = i;
                                                break;
                                            }
                                        }

                                    }
                                }
                                catch (Exception)
                                {
                                    iSerialLength = 0;
                                }
                                // A length above 1 means at least one UTF-16 character was found.
                                if (iSerialLength > 1)
                                {
                                    try
                                    {
                                        // A printable first byte is decoded as UTF-16LE. Otherwise
                                        // the low byte of each pair is collected, so a length of 8
                                        // gives 4 bytes, and the result is passed to
                                        // MTParser.getHexString.
                                        if (!Char.IsControl((char)bBuffer[0]))
                                        {
                                            friendlyName = System.Text.Encoding.Unicode.GetString(bBuffer, 0, iSerialLength);
                                        }
                                        else
                                        {
                                            int sLen = iSerialLength / 2;
                                            byte[] templen = new byte[sLen];
                                            int k = 0;
                                            for (int i = 0; i < iSerialLength; i += 2)
                                            {
                                                templen[k++] = bBuffer[i];

                                            }
                                            friendlyName = MTParser.getHexString(templen);
                                        }
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }
                            }

                            // The handle is used only to read the serial number and is closed
                            // before the entry is added.
                            handle.Close();
                            handle = null;
                        }

                        // HardwareId, InstanceId and ParentInstanceId are not set here.
                        HIDDeviceInformation details = new HIDDeviceInformation();
                        details.DevicePath = deviceKey;
                        details.ProductId = nPidArray[pidIndex];
                        details.FriendlyName = friendlyName;
                        aInfo.Add(details);
                    }
                    index++;
                }
            }
            finally
            {
                Win32Device.SetupDiDestroyDeviceInfoList(handleDevInfo);
            }
            return aInfo;
        }
    }
    /// <summary>
    /// Describes one enumerated device, as filled in by FindDevices.
    /// </summary>
    class HIDDeviceInformation
    {
        internal string DevicePath { get; set; }
        internal string FriendlyName { get; set; }
        internal string HardwareId { get; set; }
        internal string InstanceId { get; set; }
        internal string ParentInstanceId { get; set; }
        internal ushort ProductId { get; set; }
    }
}
