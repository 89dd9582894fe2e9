using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TelsaLio.Core.Models;
using Xunit;

namespace TelsaLio.Tests
{
    public class TransactionTests
    {
        class NoDevice : IDevice
        {
            public string ProductName => "none";
            public bool Opened => true;
            public event EventHandler<IData> DataArrived;
            public event EventHandler<bool> ConnectionStateChanged;
            public event EventHandler<string> RequestDisplay;
            public event EventHandler<ISelectionRequestData> RequestSelect;
            public Task<IEnumerable<string>> GetDeviceConnectionType() => null;
            public Task<IEnumerable<string>> GetDeviceList(string ConnectionType = "") => null;
            public Task<IResult> Open(string ConnectionType, string DeviceName) => null;
            public Task<bool> Close() => null;
            public Task<bool> Reset(bool Reopen = true) => null;
            public Task<IResult> SendCommand(IData Command) => null;
            public Task<IResult> SendSecureCommand(IData Command, object HSM = null) => null;
            public object GetFunctionModel(Type FunctionType) => null;
        }

        class Transaction : EMVTransactionBase
        {
            public int StartCode;
            public Transaction() : base(new NoDevice()) { }
            protected override Task<int> SendStartCommand() => Task.FromResult(StartCode);
            protected override Task<bool> SendStopCommand() => Task.FromResult(true);
            protected override Task<bool> SendARPC(IData ARQCData, IData ARPC) => Task.FromResult(true);
            protected override IData ProcessDeviceData(IData Raw, object HSM) => Raw;
            protected override Task Select(IData Options) => Task.CompletedTask;
            protected override Task GetSignature(IData Info) => Task.CompletedTask;
            protected override Task<IPinRequestResult> EnterPIN(string Info) => Task.FromResult<IPinRequestResult>(null);
        }

        [Fact]
        public async Task StartedFollowsStartAndStop()
        {
            var t = new Transaction { StartCode = 5 };
            Assert.False(await t.Start());
            Assert.False(t.Started);

            t.StartCode = 0;
            Assert.True(await t.SetConfig("9f02", "000000000100"));
            Assert.False(await t.SetConfig("nothing", "1"));
            Assert.True(await t.Start());
            Assert.True(t.Started);
            Assert.True(await t.Stop());
            Assert.False(t.Started);
        }
    }
}
