/*
 * Extends a string configuration item with an optional list of allowed values and an optional
 * table mapping readable names to raw device values. Get turns a raw value back into its name and
 * Set turns a name into its raw value. Values missing from the table pass through unchanged.
 */
using TelsaLio.Core.Models;
using TelsaLio.Core.Models.DeviceConfiguration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5
{
    internal class V5StringValueConfiguration : StringValueConfigurationItem
    {
        private IEnumerable<string> PossibleValues;
        private IEnumerable<KeyValuePair<string, string>> ReadableList;
        public V5StringValueConfiguration(V5Device Device, string Name, string GetCommand, string SetCommand = "", bool NeedHexConvert = false, IEnumerable<string> PossibleValues = null,IEnumerable<KeyValuePair<string,string>> ReadableList=null) : base(Device, Name, GetCommand, SetCommand, NeedHexConvert)
        {
            // A blank set command defaults to the get command followed by the value, so get
            // command "15" gives "15{0}".
            if (string.IsNullOrWhiteSpace(SetCommand))
                this.SetCommand = GetCommand + "{0}";
            this.PossibleValues = PossibleValues ?? new List<string>();
            this.ReadableList = ReadableList ?? new List<KeyValuePair<string, string>>();
        }

        public override Task<IEnumerable<string>> GetPossibleValues()
        {
            return Task.Run<IEnumerable<string>>(()=> {
                return PossibleValues;
                });
        }
        public override async Task<IResult> Get()
        {
            IResult r = await base.Get();
            if(r.IsSuccess())
            {
                string resultString = r.AttachedObject as string;
                if(ReadableList.Count()>0 && ReadableList.Any(x=>x.Value==resultString))
                {
                    // With the pair ("On", "01"), a raw "01" is returned as "On". When raw values
                    // repeat, the first matching pair wins.
                    return new SuccessResult(ReadableList.First(x => x.Value == resultString).Key);
                }
            }
            return r;
        }
        public override Task<IResult> Set(string Value, object HSM)
        {
            if(ReadableList.Count()>0 && ReadableList.Any(x => x.Key == Value))
            {
                // With that pair, Set("On") sends "01", and Set("01") is sent as given.
                Value = ReadableList.First(x => x.Key == Value).Value;
            }
            return base.Set(Value, HSM);
        }

        public override Task<bool> IsAcceptableValue(string Value)
        {
            return Task.Run<bool>(()=> {
                // An empty list accepts every value.
                return PossibleValues.Count() > 0 ? PossibleValues.Contains(Value) : true;
            }) ;
        }
    }
}
