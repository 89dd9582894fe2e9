/*
 * Specializes the HID base for one device family, which it identifies by the USB product id parsed
 * from the device path. Open records that id before opening, and the id then chooses the feature
 * report id and answers the capability queries. The three base hooks are forwarded to events for
 * outside listeners.
 */
using System;
using Microsoft.Win32.SafeHandles;

namespace FENLAFEN.WindowsHID
{
    class MTHIDDevice : HIDDevice
    {
        /// <summary>
        /// Set by Open from the path and read by every capability method; it is 0 when the path has
        /// no pid marker.
        /// </summary>
        protected ushort m_devicePID;

        internal delegate void ReportHandler(byte[] data);
        internal delegate void StateHandler(bool isConnected);

        internal event ReportHandler FeatureReportReceived;
        internal event ReportHandler InputReportReceived;
        internal event StateHandler StateChanged;

        internal static System.Collections.Generic.List<HIDDeviceInformation> GetDevices(ushort vid, ushort [] pidArray)
        {
            return HIDDevice.FindDevices(vid, pidArray);
        }

        /// <summary>
        /// The negated conjunction is true when the pid equals any of the six listed; those, and
        /// IDYNAMO6, use report id 1, and every other pid uses 0. The id becomes byte 0 of each
        /// feature report.
        /// </summary>
        internal byte GetFeatureReportId()
        {
            byte ret = 0x00;
            if (!((m_devicePID != MTDeviceConstants.PID_EMV_SWIPE) && (m_devicePID != MTDeviceConstants.PID_EMV) && (m_devicePID != MTDeviceConstants.PID_ODM_BOOTLOADER) &&
                (m_devicePID != MTDeviceConstants.PID_TDYNAMO) &&  (m_devicePID != MTDeviceConstants.PID_KDYNAMO) &&  (m_devicePID != MTDeviceConstants.PID_DYNAWAVE)) ||
                m_devicePID == MTDeviceConstants.PID_IDYNAMO6)
            {
                ret = 0x01;
            }
            return ret;
        }
        /// <summary>
        /// True for the three listed pids and for IDYNAMO6, using the same negated pattern.
        /// </summary>
        internal bool isOutputChannelConfigurable() {
            bool ret = false;
            if (!((m_devicePID != MTDeviceConstants.PID_EMV_SWIPE) && 
                (m_devicePID != MTDeviceConstants.PID_SWIPE) && 
                (m_devicePID != MTDeviceConstants.PID_TDYNAMO)) ||
                m_devicePID == MTDeviceConstants.PID_IDYNAMO6) {
                ret = true;
            }           
            return ret;
        }
        /// <summary>
        /// True for the five listed pids and for IDYNAMO6.
        /// </summary>
        internal bool IsDeviceEMV()
        {
            bool ret = false;
            if (!((m_devicePID != MTDeviceConstants.PID_EMV_SWIPE) && 
                (m_devicePID != MTDeviceConstants.PID_EMV) &&
                (m_devicePID != MTDeviceConstants.PID_TDYNAMO) && 
                (m_devicePID != MTDeviceConstants.PID_KDYNAMO) && 
                (m_devicePID != MTDeviceConstants.PID_DYNAWAVE)) ||
                m_devicePID == MTDeviceConstants.PID_IDYNAMO6)
            {
                ret = true;
            }
            return ret;
        }
        internal bool IsDeviceOEM()
        {
            bool ret = false;
            if (m_devicePID == MTDeviceConstants.PID_EMV)
            {
                ret = true;
            }
            return ret;
        }
        /// <summary>
        /// Returns an empty string for any pid not listed.
        /// </summary>
        internal String getDevicePMValue() {
            String ret = "";
            if (m_devicePID == MTDeviceConstants.PID_SWIPE) {
                ret = "PM2";
            }
            else if (m_devicePID == MTDeviceConstants.PID_EMV_SWIPE) {
                ret = "PM3";
            } else if (m_devicePID == MTDeviceConstants.PID_AUDIO) {
                ret = "PM4";
            }
            else if ((m_devicePID == MTDeviceConstants.PID_TDYNAMO) || (m_devicePID == MTDeviceConstants.PID_KDYNAMO) || m_devicePID == MTDeviceConstants.PID_IDYNAMO6)
            {
                ret = "PM5";
            }
            return ret;
        }
        /// <summary>
        /// MSR starts true and is switched off only for PID_EMV and PID_DYNAWAVE; flags that no
        /// branch sets keep MTDeviceFeatures' own initial values.
        /// </summary>
        internal MTDeviceFeatures getDeviceFeatures()
        {
            MTDeviceFeatures ret = new MTDeviceFeatures();
            ret.MSR = true;
            if (m_devicePID == MTDeviceConstants.PID_EMV_SWIPE) {
                ret.Contact = true;
                ret.BatteryBackedClock = true;
            }
            else if (m_devicePID == MTDeviceConstants.PID_EMV) {
                ret.MSR = false;
                ret.Contact = true;
            }
            else if ((m_devicePID == MTDeviceConstants.PID_TDYNAMO) || (m_devicePID == MTDeviceConstants.PID_KDYNAMO) || m_devicePID == MTDeviceConstants.PID_IDYNAMO6)
            {
                ret.Contact = true;
                ret.Contactless = true;
                ret.MSRPowerSaver = true;
            }
            else if (m_devicePID == MTDeviceConstants.PID_DYNAWAVE) {
                ret.MSR = false;
                ret.Contactless = true;
            }
            return ret;
        }

        /// <summary>
        /// The base Open is not virtual, so this method hides it rather than overrides it; a call
        /// through a HIDDevice reference skips capturing the pid.
        /// </summary>
        internal bool Open(String strPath)
        {
            // Set before opening so the pid is already known when StateChanged fires during
            // base.Open.
            m_devicePID = GetDevicePID(strPath);
            return base.Open(strPath);
        }

        /// <summary>
        /// Returns true only when the report is sent and read back; the readback raises
        /// FeatureReportReceived.
        /// </summary>
        internal bool SendData(byte[] data) 
        {
            byte reportId = this.GetFeatureReportId();
            return this.SetFeatureReport(reportId, data);
        }

        protected override void HandleFeatureReportDataReceived(byte[] data)
        {
            // With no subscribers the data is dropped.
            if (this.FeatureReportReceived != null)
            {
                this.FeatureReportReceived(data);
            }
        }

        protected override void HandleInputReportDataReceived(byte[] data)
        {
            if (this.InputReportReceived != null)
            {
                this.InputReportReceived(data);
            }
        }

        protected override void HandleStateChanged(bool isConnected)
        {
            if (this.StateChanged != null)
            {
                this.StateChanged(isConnected);
            }
        }

        // Internal implementation of Dispose pattern 
        protected override void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
            }
            // No fields of its own are disposed here; the base releases the stream and the handle.
            base.Dispose(bDisposing);
        }

    }
}
