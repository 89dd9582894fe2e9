/*
 * Small checks of result types: TLVData tag lookup, CallbackOperation running a job and then its
 * callback, and an empty DataArray.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TelsaLio.Core.Models;
using Xunit;

namespace TelsaLio.Tests
{
    public class ResultTests
    {
        [Fact]
        public void TLVDataLooksUpTags()
        {
            // F9 with length 0A wraps 9F02 02 0100 and DFDF25 01 AA, five bytes each, which makes
            // the ten.
            var data = new TLVData("F90A9F02020100DFDF2501AA");

            Assert.Equal("0100", data.GetTagValue<string>("9F02"));
            Assert.Equal("AA", data.GetTagValue("DFDF25"));
        }

        [Fact]
        public void CallbackOperationRunsALambdaJobAndItsCallback()
        {
            int runs = 0;
            var operation = new CallbackOperation<int>(() => ++runs, () => runs == 1);

            // The callback compares runs with 1 after the job has run, and GetResult gives the
            // job's return value, 1.
            Assert.True(operation.Invoke());
            Assert.Equal(1, operation.GetResult());
        }

        [Fact]
        public void DataArrayOfNoItemsGivesNone()
        {
            Assert.Empty(new DataArray(new List<IData>()).GetArray());
        }
    }
}
