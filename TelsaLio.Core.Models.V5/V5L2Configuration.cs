/*
 * Represents the V5 level-2 EMV configuration group. The constructor resolves the device's EMV tag
 * access and CAPK access function models once and keeps them alongside the device. The group's
 * name, description, items and update callback are plain settable properties. Load, LoadFromFile,
 * Save, SaveToFile, Verify and UpdateValue all throw NotImplementedException.
 */
using System;
using System.Collections.Generic;
using TelsaLio.Core.Models.DeviceConfiguration;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5
{
    class V5L2Configuration : IL2ConfigureGroup
    {
        protected V5Device Device;
        IEMVTagsAccess TagAccess;
        ICAPKAccess CapkAccess;
        #region IL2ConfigureGroup
        public Action<object> UpdateAction
        {
            get; set;
        }

        public string Name
        {
            get; set;
        }

        public string Description
        {
            get; set;
        }

        public IEnumerable<object> Items
        {
            get; set;
        }
        /// <summary>
        /// Both casts throw InvalidCastException if GetFunctionModel returns an object of another
        /// type, so the device must provide both models before this group is built.
        /// </summary>
        public V5L2Configuration(V5Device Device)
        {
            this.Device = Device;
            TagAccess = (IEMVTagsAccess)Device.GetFunctionModel(typeof(IEMVTagsAccess));
            CapkAccess = (ICAPKAccess)Device.GetFunctionModel(typeof(ICAPKAccess));
        }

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

        public Task<IResult> Verify(object HSM)
        {
            throw new NotImplementedException();
        }

        public void UpdateValue()
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
