/*
 * Defines the DynaWave device as a V5Device whose CAPK and EMV tag access objects carry their own
 * default databases. Both constructors install the same two replacements after the base
 * constructor has run.
 */
using TelsaLio.Core.Models.DeviceConfiguration;
using System.Collections.Generic;

namespace TelsaLio.Core.Models.V5.DynaWave
{
    internal class DynaWave : V5Device
    {
        public DynaWave() : base()
        {
            _CAPKAccess = new DynaWaveCAPK(this);
            _EMVTagsAccess = new DynaWaveEMVTags(this);
        }
        public DynaWave(V5Device Device) : base(Device)
        {
            _CAPKAccess = new DynaWaveCAPK(this);
            _EMVTagsAccess = new DynaWaveEMVTags(this);
        }
    }

    internal class DynaWaveCAPK : V5CAPK
    {
        public DynaWaveCAPK(V5Device Device) : base(Device)
        {
            // Numbered default database. The EMV tag table below repeats the first four entries
            // but has no UnionPay entry.
            _defaultDatabase = new Dictionary<int, string>()
            {
                { 1, "PayPass" },
                { 2, "PayWave" },
                { 3, "ExpressPay" },
                { 4, "D-PAS" },
                { 5, "UnionPay" },
            };
        }
    }

    internal class DynaWaveEMVTags : V5EMVTags
    {
        public DynaWaveEMVTags(V5Device Device) : base(Device)
        {
            _defaultDatabase = new Dictionary<int, string>()
            {
                { 1, "PayPass" },
                { 2, "PayWave" },
                { 3, "ExpressPay" },
                { 4, "D-PAS" },
            };
        }
    }

}
