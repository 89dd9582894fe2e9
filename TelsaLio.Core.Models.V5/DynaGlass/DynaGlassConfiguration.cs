/*
 * Exposes three DynaGlass configuration items through a lookup from key to item. The constructor
 * builds each item, then maps every field marked with ConfigurationKey to a getter that reads that
 * field when called. Callers look items up by key, either exactly or ignoring spaces and case, and
 * Get or Set then run on the item itself.
 */
using TelsaLio.Core.Models.DeviceConfiguration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;

namespace TelsaLio.Core.Models.V5.DynaGlass
{
    internal class DynaGlassConfiguration : IDeviceConfiguration
    {
        [ConfigurationKey("Reset Device")]
        V5CommandConfigurationItem Reset;

        [ConfigurationKey("Serial Number")]
        V5StringValueConfiguration SerialNumber;

        [ConfigurationKey("Security Level")]
        V5MACStringValueConfiguration SecurityLevel;


        DynaGlassDevice Device;
        /// <summary>
        /// Filled in the constructor. Each entry reads its field at call time, so the map returns
        /// whatever the field holds then, not a copy taken at construction.
        /// </summary>
        protected Dictionary<string, Func<IDeviceConfigurationItem>> _GetItemMap = new Dictionary<string, Func<IDeviceConfigurationItem>>();
        public DynaGlassConfiguration(DynaGlassDevice Device)
        {
            this.Device = Device;
            Reset = new V5CommandConfigurationItem(Device, "Reset", "02");
            SerialNumber = new V5StringValueConfiguration(Device, "Serial Number", "0003", "0103{0}", true, null);
            SecurityLevel = new V5MACStringValueConfiguration(Device, "Security Level", "15", "15{0}", false, new string[] { "01", "02", "03", "04" });

            foreach (KeyValuePair<string, FieldInfo> Field in ConfigurationKeyAttribute.GetFields(this))
            {
                _GetItemMap[Field.Key] = (() => { return Field.Value.GetValue(this) as IDeviceConfigurationItem; });
            }

        }


        public async Task<IResult> GetConfiguration(string ID)
        {
            return await GetConfigurationItem(ID).Get();
        }

        public Task<IEnumerable<string>> GetConfigurationID()
        {
            return Task.Run(() =>
            {
                return (_GetItemMap.Keys).AsEnumerable();
            });
        }

        public IDeviceConfigurationItem GetConfigurationItem(string ID)
        {
            var ItemKeys = _GetItemMap.Keys;
            // An exact key match is tried first. Otherwise both sides are stripped of spaces and
            // upper-cased, so "serialnumber" finds "Serial Number". The first such key wins, and
            // the substitution is logged.
            if (ItemKeys.Contains(ID))
            {
                return _GetItemMap[ID].Invoke();
            }
            else
            {
                try
                {
                    string realID = ItemKeys.First(x => x.Replace(" ", "").ToUpper() == ID.Replace(" ", "").ToUpper());
                    Logger.Default.Log(LoggerFlags.Telemetry, "Configuration use item - " + realID + " for ID - " + ID);
                    return _GetItemMap[realID].Invoke();
                }
                catch
                {
                    // First throws when no key matches. That, or any other failure in the loose
                    // lookup, surfaces as EntryPointNotFoundException naming the requested ID.
                    throw new EntryPointNotFoundException("Cannot find configuration item - " + ID);
                }
            }
        }

        public async Task<IResult> SetConfiguration(string ID, IData Configuration, object HSM = null)
        {
            // A null Configuration reaches the item as an empty string.
            return await (GetConfigurationItem(ID).Set(Configuration == null ? "" : Configuration.Value, HSM));
        }

        public Task<IEnumerable<string>> GetConfigurationObjectItemIDs()
        {
            return Task.Run(() =>
            {
                return new string[] { }.AsEnumerable();
            });
        }

        public IDeviceObjectItem GetDeviceObjectItem(string ID)
        {
            return null;
        }
    }
}
