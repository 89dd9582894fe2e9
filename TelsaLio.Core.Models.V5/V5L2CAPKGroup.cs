/*
 * Describes a V5 CAPK configuration group whose name, description, items and update callback are
 * plain settable properties. Its Load, LoadFromFile, Save, SaveToFile, Verify and UpdateValue
 * members all throw NotImplementedException, so only the properties can be used.
 */
using TelsaLio.Core.Models.DeviceConfiguration;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5
{
    class V5L2CAPKGroup : IL2ConfigureGroup
    {
        /// <summary>
        /// Callback slot held for callers; this type never invokes it.
        /// </summary>
        public Action<object> UpdateAction { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public IEnumerable<object> Items { get; set; }

        public Task<IResult> Load(object HSM)
        {
            throw new NotImplementedException();
        }

        public Task<IResult> LoadFromFile(string FileName)
        {
            throw new NotImplementedException();
        }

        public Task<IResult> Save(object HSM)
        {
            throw new NotImplementedException();
        }

        public Task<IResult> SaveToFile(string FileName)
        {
            throw new NotImplementedException();
        }

        public void UpdateValue()
        {
            throw new NotImplementedException();
        }

        public Task<IResult> Verify(object HSM)
        {
            throw new NotImplementedException();
        }
    }
}
