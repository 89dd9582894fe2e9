/*
 * Drives the main window. The Open command finds a device over USB, trying the V5 type first and
 * falling back to the oDynamo type, then builds the EMV tag and CAPK tabs around it. Both device
 * types report connection changes to one handler. On connect, that handler reads the firmware
 * version and serial number and sends a V5 device the current time; on disconnect, it runs Close.
 * Property changes are raised with an empty name, so the window refreshes all of its bindings at
 * once.
 */
using ApolloDTE.ViewModels;
using TelsaLio.Core.Models;
using TelsaLio.Core.Models.oDynamo;
using TelsaLio.Core.Models.V5;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace BelteRio
{
    class MainWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Null while no device is open. Open and Close set it, and it is the device handed to
        /// every tab.
        /// </summary>
        protected IDevice Device;

        public string SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }

        #region Property
        public List<ITabViewModel> MainTabs { get; set; }
        public ITabViewModel SelectedTab { get; set; }

        public BaseCommand OpenCommand { get; set; }
        public BaseCommand CloseCommand { get; set; }
        #endregion

        #region Notify
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Change(string Property)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(Property));
        }
        #endregion

        public MainWindowViewModel()
        {
            // Runs before any tab is built, because the CAPK tab reads Global.Hsm in its
            // constructor.
            ApolloDTE.Global.Init();
            OpenCommand = new BaseCommand(Open);
            CloseCommand = new BaseCommand(Close);
        }

        protected string GetDateTimeString(DateTime dateTime)
        {
            // Packs month, day, hour, minute, second, a zero byte and the years since 2008 into
            // hex, so 2024-03-05 14:07:09 gives "03050E07090010".
            return BitConverter.ToString((new byte[] { (byte)dateTime.Month, (byte)dateTime.Day, (byte)dateTime.Hour, (byte)dateTime.Minute, (byte)dateTime.Second, 0,(byte)(dateTime.Year - 2008)})).Replace("-","");
        }

        protected async void Open()
        {
            // A second Open while a device is connected does nothing.
            if (Device != null && Device.Opened)
                return;

            Device = null;
            var DeviceName = "";            
            V5DeviceInstance v5Device = new V5DeviceInstance();
            v5Device.ConnectionStateChanged += new EventHandler<bool>(Device_ConnectionStateChanged);
            var V5Devices = await v5Device.GetDeviceList("");
            bool foundDevice = false;

            // With no V5 device listed, the name stays empty and Open is still tried with it.
            if (V5Devices.Count() > 0)
            {
                DeviceName = V5Devices.First();
            }
            
            var OpenResult = await v5Device.Open("USB", DeviceName);
            if (OpenResult.IsSuccess())
            {
                Device = v5Device;
                foundDevice = true;
            }
            else
            {                
                oDynamoDevice oDevice = new oDynamoDevice();
                oDevice.ConnectionStateChanged += Device_ConnectionStateChanged;

                var oDevice_devices = await oDevice.GetDeviceList("");

                // The oDynamo device is opened only when its list has an entry. Otherwise
                // OpenResult still holds the failed V5 result, and Device stays null.
                if (oDevice_devices.Count() > 0)
                {                    
                    var name = oDevice_devices.First();
                    OpenResult = await oDevice.Open("USB", name);
                    foundDevice = OpenResult.IsSuccess();
                }                
                else
                {
                    foundDevice = false;
                }
                
                if (OpenResult.IsSuccess())
                {
                    Device = oDevice;
                }
            }

            if (foundDevice)
            {
                LoadTabs();
            }
            else
            {
                MessageBox.Show("Open device failed!");
            }
        }

        private async void Device_ConnectionStateChanged(object sender, bool e)
        {
            if (e)
            {
                IDevice device = sender as IDevice;
                var DeviceInfo = (IDeviceInfo)device.GetFunctionModel(typeof(IDeviceInfo));
                var FW = await DeviceInfo.GetInfo("FirmwareVersion");
                this.FirmwareVersion = FW.Value;
                var SN = await DeviceInfo.GetInfo("SerialNumber");
                this.SerialNumber = SN.Value;
                

                try
                {
                    V5DeviceInstance v5 = device as V5DeviceInstance;
                    if (v5 != null)
                    {
                        // Builds 64 hex characters: a fixed prefix, 32 zeros, the 14-character
                        // time from GetDateTimeString and 8 zeros. A failure while sending is
                        // ignored, so the refresh below still happens.
                        String cmd = "030C001C00" + new String('0', 32)  + GetDateTimeString(DateTime.Now) + "00000000";
                        await v5.SendCommand(new HexData(cmd, "EXTENDEDCOMMAND"));
                    }

                }
                catch { }

                Change("");
            }
            else
            {
                // A lost connection runs the same cleanup as the Close command.
                Close();
            }            
        }

        protected async void Close()
        {
            if (Device != null)
            {
                await Device.Close();
                Device = null;
            }

            FirmwareVersion = "";
            SerialNumber = "";
            MainTabs = null;
            SelectedTab = null;
            Change("");
        }

        /// <summary>
        /// Replaces the tab list with fresh EMV tag and CAPK tabs and selects the first. It then
        /// attaches the device to each tab, which is how the CAPK tab gets its device and
        /// databases.
        /// </summary>
        protected void LoadTabs()
        {
            MainTabs = new List<ITabViewModel>();
            MainTabs.Add(new ApolloEMVTagsTabViewModel(Device));
            MainTabs.Add(new ApolloCAPKTabViewModel(Device));
            SelectedTab = MainTabs.First();

            foreach (var Tab in MainTabs)
            {
                Tab.AttachDevice(Device);
            }

            Change("");
        }        

    }
}
