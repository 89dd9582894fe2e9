/*
 * Two linked configuration items that edit parts of one shared MSR mask string held by a
 * LinkedConfigurationGroup. The leading mask occupies characters 0 and 1, and the trailing mask
 * occupies characters 2 and 3. ApplyToGroup splices the item's value into the group data, and Get
 * reads the group and cuts out the same two characters. With UseDefaultValue both start as 04 with
 * a value; otherwise they start empty with none.
 */
using TelsaLio.Core.Models.DeviceConfiguration;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5
{
    class V5MSRMaskLeading : LinkedConfigurationItem
    {
        public V5MSRMaskLeading(string Name, LinkedConfigurationGroup GroupReference, bool UseDefaultValue=false) : base(Name, GroupReference, UseDefaultValue)
        {
            if (UseDefaultValue)
            {
                Value = "04";
                HasValue = true;
            }
            else
            {
                Value = "";
                HasValue = false;
            }
        }

        public override Task<bool> ApplyToGroup(object HSM)
        {
            return Task.Run(() =>
            {
                if (!HasValue)
                    return false;
                // Values of one or two characters are left-padded, so 4 becomes 04; empty or
                // longer values are refused and the group data is left alone.
                if (Value.Length > 0 && Value.Length < 3)
                    Value = Value.PadLeft(2, '0');
                else
                    return false;
                // Replaces the first two characters and keeps the rest, so group data 0606 with
                // value 4 becomes 0406. The group data needs at least two characters or Substring
                // throws.
                GroupReference.Data = Value + GroupReference.Data.ToString().Substring(2);
                return true;
            });
        }

        public async override Task<IResult> Get()
        {
            var result = await GroupReference.Get();
            if (result.IsSuccess())
            {
                // Only the first two characters of the group's string are returned.
                return new SuccessResult((result.AttachedObject as string).Substring(0, 2));
            }
            else
                return result;
        }
    }

    class V5MSRMaskTrailing : LinkedConfigurationItem
    {
        public V5MSRMaskTrailing(string Name, LinkedConfigurationGroup GroupReference, bool UseDefaultValue = false) : base(Name, GroupReference, UseDefaultValue)
        {
            if (UseDefaultValue)
            {
                Value = "04";
                HasValue = true;
            }
            else
            {
                Value = "";
                HasValue = false;
            }
        }

        public override Task<bool> ApplyToGroup(object HSM)
        {
            return Task.Run(() =>
            {
                // Same padding and refusal rules as the leading mask.
                if (!HasValue)
                    return false;
                if (Value.Length > 0 && Value.Length < 3)
                    Value = Value.PadLeft(2, '0');
                else
                    return false;
                // Keeps characters 0 and 1 and everything from 4 on, so group data 0406 with value
                // 8 becomes 0408; needs at least four characters.
                GroupReference.Data = GroupReference.Data.ToString().Substring(0, 2) + Value + GroupReference.Data.ToString().Substring(4);
                return true;
            });
        }
        public override async Task<IResult> Get()
        {
            var result = await GroupReference.Get();
            if (result.IsSuccess())
            {
                // Returns characters 2 and 3 of the group's string.
                return new SuccessResult((result.AttachedObject as string).Substring(2, 2));
            }
            else
                return result;
        }
    }
}
