/*
 * Handles tDynamo EMV transactions as the V5 base does, except that each ARQC is processed only
 * after a five-second wait.
 */
using System;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5.tDynamo
{
    internal class TDynamoEMVTransaction : V5EMVTransaction
    {
        public TDynamoEMVTransaction(tDynamo Device) : base(Device)
        {
        }
        protected override async Task  ProcessARQC(IData ARQCData)
        {
            await Task.Delay(5000);
            await base.ProcessARQC(ARQCData);
        }
    }
}
