/*
 * Adapts a device clock to the string-based configuration item contract. Subclasses supply reading
 * and writing a DateTime; this class turns those calls into IResult values. Get formats the time
 * it reads. Set parses the incoming text, or uses the local current time when the text is blank,
 * then reports success or failure from the subclass's bool. Exceptions on either path are returned
 * as results instead of being thrown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.DeviceConfiguration
{
    public abstract class DateTimeConfigurationItem : IDeviceConfigurationItem
    {
        /// <summary>
        /// Name falls back to "Date and Time" when the caller passes none.
        /// </summary>
        public DateTimeConfigurationItem(string Name = "Date and Time")
        {
            this.Name = Name;
        }
        public abstract Task<bool> SetDateTime(DateTime dateTime, object HSM);
        public abstract Task<DateTime> GetDateTime();

        #region IDeviceConfigurationItem Implement
        public string Name { get; set; }
        public Action<object> UpdateAction { get; set; }

        public async Task<IResult> Get()
        {
            try
            {
                DateTime dt = await GetDateTime();
                // DateTime.ToString() uses the current culture, so the returned text depends on
                // the machine's locale.
                return new BasicResult(ResultCode.Success, "", dt.ToString());
            }
            catch (ResultException e)
            {
                // A ResultException already carries a complete result, so that result is returned
                // as it is rather than wrapped.
                return e.Result;
            }
            catch (Exception e)
            {
                // Any other exception is wrapped in a BasicResult built from it.
                return new BasicResult(e);
            }
        }

        public Task<System.Collections.Generic.IEnumerable<string>> GetPossibleValues()
        {
            return Task.Run(() => new string[] { }.AsEnumerable());
        }

        public Task<bool> IsAcceptableValue(string Value)
        {
            DateTime dt;
            // TryParse gives false for blank or unparsable text; the parsed date itself is
            // discarded.
            bool Result = DateTime.TryParse(Value,out dt);
            return Task.Run(() => Result);
        }

        public async Task<IResult> Set(string Value, object HSM)
        {
            try
            {
                // Blank or whitespace Value means local DateTime.Now. Otherwise Parse throws
                // FormatException on bad text, and that exception lands in the general catch
                // below.
                DateTime dt = string.IsNullOrWhiteSpace(Value) ? DateTime.Now : System.DateTime.Parse(Value);
                if (await SetDateTime(dt, HSM))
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
}
