/*
 * Defines two V5 device types, eDynamo and mDynamo, whose key (CAPK) and EMV tag handlers are
 * swapped for ones that default to database 0 only. Each type has a parameterless constructor and
 * one that takes an existing V5Device, and both set the handlers after the base constructor.
 * mDynamo also clears its magnetic stripe handler.
 */
using TelsaLio.Core.Models.DeviceConfiguration;
using System.Collections.Generic;

namespace TelsaLio.Core.Models.V5.eDynamo
{
    /// <summary>
    /// eDynamo uses its own key and tag handlers with only the Contact database.
    /// </summary>
    internal class eDynamo : V5Device
    {
        public eDynamo():base()
        {
            // The handlers get this device and overwrite any handler assigned earlier, so they
            // must be set after the base constructor.
            _CAPKAccess = new eDynamoCAPK(this);
            _EMVTagsAccess = new eDynamoEMVTags(this);
        }

        public eDynamo(V5Device Device) : base(Device)
        {
            _CAPKAccess = new eDynamoCAPK(this);
            _EMVTagsAccess = new eDynamoEMVTags(this);
        }
    }   

    /// <summary>
    /// mDynamo uses the same key and tag handlers as eDynamo and differs only by clearing _MSR.
    /// </summary>
    internal class mDynamo : V5Device
    {
        public mDynamo() : base()
        {
            _CAPKAccess = new eDynamoCAPK(this);
            _EMVTagsAccess = new eDynamoEMVTags(this);
            // mDynamo has no magnetic stripe reader handler.
            _MSR = null;
        }

        public mDynamo(V5Device Device) : base(Device)
        {
            _CAPKAccess = new eDynamoCAPK(this);
            _EMVTagsAccess = new eDynamoEMVTags(this);
            _MSR = null;
        }
    }
    internal class eDynamoCAPK : V5CAPK
    {
        public eDynamoCAPK(V5Device Device) : base(Device)
        {
            // Database 0 is the only default, named "Contact".
            _defaultDatabase = new Dictionary<int, string>()
            {
                { 0, "Contact" },
            };
        }
    }

    internal class eDynamoEMVTags : V5EMVTags
    {
        public eDynamoEMVTags(V5Device Device) : base(Device)
        {
            // This is the same single Contact database as eDynamoCAPK, so keys and tags use
            // matching database numbers.
            _defaultDatabase = new Dictionary<int, string>()
            {
                { 0, "Contact" },
            };
        }
    }
}
