/*
 * Presents the device's settings as configuration items looked up by name. The constructor builds
 * each item on the shared V5Device. It then uses the ConfigurationKey attribute on each field to
 * map the key text to a lambda that reads that field when called. Get and Set find an item by
 * exact key or, failing that, by a match that ignores case and spaces, and hand the call to that
 * item. Remove drops an item from lookup and listing but leaves its field in place.
 */
using TelsaLio.Core.Models.DeviceConfiguration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5
{
    internal class V5Configuration : IDeviceConfiguration, IDisposable
    {
        private V5Device Device;

        [ConfigurationKey("Date and Time")]
        private V5DateTimeConfigurationItem DateTimeItem;

        [ConfigurationKey("Reset Device")]
        private V5CommandConfigurationItem Reset;

        [ConfigurationKey("Zeroize Device")]
        private V5CommandConfigurationItem Zeroize;

        [ConfigurationKey("Polling Interval")]
        private V5StringValueConfiguration PollingInterval;

        [ConfigurationKey("USB Serial Number")]
        private V5StringValueConfiguration UsbSerialNumber;

        [ConfigurationKey("Serial Number")]
        private V5StringValueConfiguration SerialNumber;

        [ConfigurationKey("MSCK")]
        private V5MSCKKey MSCK;

        [ConfigurationKey("DUKPT")]
        private V5DupktKey DukptKey;

        [ConfigurationKey("DUKPT2")]
        private V5DupktKey DukptKey2;

        [ConfigurationKey("UIKey")]
        private V5UIKey UIKey;

        [ConfigurationKey("Security Level")]
        private V5MACStringValueConfiguration SecurityLevel;

        [ConfigurationKey("Boot Loader Mode")]
        private V5BootLoaderMode BootLoaderMode;

        [ConfigurationKey("ISO Mask")]
        private V5MSRTrackMaskConfigurationGroup IsoMask;

        [ConfigurationKey("ISO Leading")]
        private V5MSRMaskLeading IsoLeading;

        protected Dictionary<string, Func<IDeviceConfigurationItem>> _GetItemMap = new Dictionary<string, Func<IDeviceConfigurationItem>>();

        public V5Configuration(V5Device Device)
        {
            this.Device = Device;

            DateTimeItem = new V5DateTimeConfigurationItem(Device);

            Reset = new V5CommandConfigurationItem(Device, "Reset", "02");
            Zeroize = new V5CommandConfigurationItem(Device, "Zeroize", "E6");

            PollingInterval = new V5StringValueConfiguration(Device, "Polling Interval", "0002", "0102{0}", false, null);
            SerialNumber = new V5StringValueConfiguration(Device, "Serial Number", "0003", "0103{0}", true, null);
            UsbSerialNumber = new V5StringValueConfiguration(Device, "USB Serial Number", "0001", "0101{0}", true, null);

            MSCK = new V5MSCKKey(Device);
            DukptKey = new V5DupktKey(Device, "22", "DUKPT");
            DukptKey2 = new V5DupktKey(Device, "41", "DUKPT2");
            UIKey = new V5UIKey(Device, "21");

            // Security Level accepts only the values 01 to 04.
            SecurityLevel = new V5MACStringValueConfiguration(Device, "Security Level", "15", "15{0}", false, new string[] { "01", "02", "03", "04" });

            BootLoaderMode = new V5BootLoaderMode(Device, "Boot Loader Mode", true);

            IsoMask = new V5MSRTrackMaskConfigurationGroup(Device, "ISO Mask", "0007", "0107", true);
            // IsoLeading is built on the IsoMask group, so IsoMask has to be created first.
            IsoLeading = new V5MSRMaskLeading("ISO Leading", IsoMask);

            // Each foreach iteration has its own Field variable, so every lambda reads its own
            // field. The lambda reads it at call time, so a later reassignment of the field is
            // seen.
            foreach (var Field in ConfigurationKeyAttribute.GetFields(this))
                _GetItemMap[Field.Key] = () => { return Field.Value.GetValue(this) as IDeviceConfigurationItem; };
        }

        public void Dispose()
        {
            
        }

        internal void Remove(string Configuration)
        {
            if (_GetItemMap.ContainsKey(Configuration))
                _GetItemMap.Remove(Configuration);
        }

        public async Task<IResult> GetConfiguration(string ID)
        {
            return await GetConfigurationItem(ID).Get();
        }

        public Task<IEnumerable<string>> GetConfigurationID()
        {
            return Task.Run(() => { return _GetItemMap.Keys.AsEnumerable(); });
        }

        public IDeviceConfigurationItem GetConfigurationItem(string ID)
        {
            var Keys = _GetItemMap.Keys;
            if (Keys.Contains(ID))
                return _GetItemMap[ID]();
            else
                try
                {
                    // Spaces are removed and both sides upper-cased, so "bootloadermode" finds
                    // "Boot Loader Mode". First throws when nothing matches, and that is rethrown
                    // as EntryPointNotFoundException.
                    var item = Keys.First(x => x.Replace(" ", "").ToUpper() == ID.Replace(" ", "").ToUpper());
                    Logger.Default.Log(LoggerFlags.Debug, $"Configuration use item - {item} for ID - {ID}");
                    return _GetItemMap[item]();
                }
                catch
                {
                    throw new EntryPointNotFoundException( $"Cannot find configuration item - {ID}");
                }



        }

        public async Task<IResult> SetConfiguration(string ID, IData Configuration, object HSM = null)
        {
            // A null Configuration is passed to the item as empty text.
            return await GetConfigurationItem(ID).Set(Configuration == null ? "" : Configuration.Value, HSM);
        }



        /// <summary>
        /// No object items exist: the ID list is empty and every lookup returns null.
        /// </summary>
        public Task<IEnumerable<string>> GetConfigurationObjectItemIDs()
        {
            return Task.Run(() => { return new string[] { }.AsEnumerable(); });
        }

        public IDeviceObjectItem GetDeviceObjectItem(string ID)
        {
            return null;
        }
    }
}
