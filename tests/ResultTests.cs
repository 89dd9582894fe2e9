using System.Collections.Generic;
using System.Threading.Tasks;
using TelsaLio.Core.Models;
using Xunit;

namespace TelsaLio.Tests
{
    public class ResultTests
    {
        [Fact]
        public void ResultExceptionCarriesTheMessage()
        {
            Assert.Equal("Device is not opened!", new ResultException(ResultCode.DeviceNotOpened, "Device is not opened!").Message);
            Assert.Equal("Failed", new ResultException(BasicResult.Failed).Message);
            Assert.False(new FailedResult("x", null).IsSuccess());
            Assert.Equal(ResultCode.Failed, new FailedResult("x", null).ResultCode);
        }

        [Fact]
        public void TLVDataLooksUpTags()
        {
            var data = new TLVData("F90A9F02020100DFDF2501AA");

            Assert.Equal("0100", data.GetTagValue<string>("9F02"));
            Assert.Equal("AA", data.GetTagValue("DFDF25"));
            Assert.Empty(new StringData("text").GetTLVs());
        }
    }
}
