/*
 * Lets several configuration items share one device setting that has to be written as a whole.
 * Each LinkedConfigurationItem registers with its group when it is constructed. Setting an item
 * stores its value, flags it as set and asks the group to write. The group writes only when every
 * linked item has a value. It first loads the group data if none is cached, then lets each item
 * apply itself through ApplyToGroup, then passes Data to the subclass's SetGroupData. Data is a
 * cache shared by Get and Set and is filled on the first read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace TelsaLio.Core.Models.DeviceConfiguration
{
    public abstract class LinkedConfigurationGroup : IDeviceConfigurationItem
    {
        /// <summary>
        /// Kept for subclasses; nothing shown here reads it.
        /// </summary>
        protected IDevice Device;

        public LinkedConfigurationGroup(IDevice Device, string Name)
        {
            this.Device = Device;
            this.Name = Name;
            LinkedItems = new List<ILinkedConfigurationItem>();
        }

        public abstract Task<bool> SetGroupData(object Data, object HSM);
        public abstract Task<object> GetGroupData();

        #region IDeviceConfigurationItem Implemenation

        public string Name { get; set; }

        public Action<object> UpdateAction { get; set; }

        /// <summary>
        /// Filled through AddItem from each item's constructor; list order is the order in which
        /// items apply themselves during Set.
        /// </summary>
        public List<ILinkedConfigurationItem> LinkedItems { get; internal set; }

        /// <summary>
        /// Cached group data. Once it is non-null, Get returns it without asking the device again,
        /// until Set replaces it.
        /// </summary>
        public object Data { get; set; }


        public void AddItem(ILinkedConfigurationItem Item)
        {
            LinkedItems.Add(Item);
        }

        /// <summary>
        /// sender is unused. If any item still lacks a value, &amp;&amp; short-circuits and no
        /// write is attempted. Example: with three items of which two are set, the result is false
        /// and nothing is sent.
        /// </summary>
        public async Task<bool> SetValue(object sender, object HSM)
        {
            return LinkedItems.All(x => x.HasValue)
                && (await Set("", HSM)).IsSuccess();
        }

        public async Task<IResult> Get()
        {
            try
            {
                // Reads from the device only when nothing is cached.
                if (Data == null)
                    Data = await GetGroupData();
                if (Data != null)
                    return new BasicResult(ResultCode.Success, "", Data.ToString());
                // Reached when the subclass returns null group data.
                return BasicResult.Failed;
            }
            catch (ResultException e)
            {
                return e.Result;
            }
            catch (Exception e)
            {
                return new BasicResult(e);
            }
        }

        public Task<System.Collections.Generic.IEnumerable<string>> GetPossibleValues()
        {
            return Task.Run(()=>new string[] { }.AsEnumerable());
        }

        public Task<bool> IsAcceptableValue(string Value)
        {
            return Task.Run(()=>true);
        }

        public async Task<IResult> Set(string Value, object HSM)
        {
            try
            {
                // Empty Value means rebuild from the items: load Data if needed, then have each
                // item apply in list order. The first item that returns false stops the loop with
                // Failed, before SetGroupData runs.
                if (string.IsNullOrEmpty(Value))
                {
                    // The result of Get is not checked; Data is whatever Get managed to cache.
                    if (Data == null)
                        await Get();
                    foreach (var e in LinkedItems)
                        if (!await e.ApplyToGroup(HSM))
                            return BasicResult.Failed;
                }
                else
                    Data = Value;
                // If Value was non-empty, it replaced Data as a plain string and the items were
                // skipped.
                if (await SetGroupData(Data, HSM))
                    return BasicResult.Success;
                return BasicResult.Failed;
            }
            catch (ResultException e)
            {
                return e.Result;
            }
            catch (Exception e)
            {
                return new BasicResult(e);
            }
        }
        #endregion
    }

    public abstract class LinkedConfigurationItem : ILinkedConfigurationItem
    {
        /// <summary>
        /// Registers this item with GroupReference, so the group must be non-null. UseDefaultValue
        /// lets the item count as set before anyone assigns it, so the group can write without it.
        /// </summary>
        public LinkedConfigurationItem(string Name, LinkedConfigurationGroup GroupReference, bool UseDefaultValue=false)
        {
            this.Name = Name;
            this.GroupReference = GroupReference;
            GroupReference.AddItem(this);
            HasValue = UseDefaultValue;
        }

        public abstract Task<IResult> Get();
        public abstract Task<bool> ApplyToGroup(object HSM);

        #region ILinkedConfigurationItem
        public string Name { get; set; }
        public Action<object> UpdateAction { get; set; }
        public bool HasValue { get; set; }
        public LinkedConfigurationGroup GroupReference { get; set; }
        /// <summary>
        /// By default the only possible value is the item's own name.
        /// </summary>
        public virtual Task<IEnumerable<string>> GetPossibleValues()
        {
            return Task.Run(()=> new string[] { Name }.AsEnumerable());
        }
        public string Value { get; set; }

        public virtual Task<bool> IsAcceptableValue(string Value)
        {
            return Task.Run(() => true);
        }

        /// <summary>
        /// Stores the value and flags it as set before the group write. Failed is returned both
        /// when the write fails and when other items are still unset, and the stored value stays in
        /// either case.
        /// </summary>
        public virtual async Task<IResult> Set(string Value,object HSM)
        {
            this.Value = Value;
            HasValue = true;
            if (await GroupReference.SetValue(this,HSM))
                return BasicResult.Success;
            return BasicResult.Failed;
        }
        #endregion
    }
}
