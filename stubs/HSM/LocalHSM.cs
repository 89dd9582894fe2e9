// Stand-in for the hardware security module. Each member that the toolkit calls is computed
// from its inputs with public test keys (the ANSI X9.24 test BDK); the members that nothing
// calls throw NotSupportedException.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Stubs;
using TelsaLio.Core.Models;
using TelsaLio.Core.Models.HSM;
using TelsaLio.Core.Models.V5;

namespace DTE.HSM
{
    public class LocalHSM : IHSM, IV5HSM, IECHSM
    {
        /// <summary>
        /// parameter: KSN key path, identifier, KSN (20 hex), data (hex). The TDES CBC-MAC of the
        /// data under the MAC key of that KSN.
        /// </summary>
        public Task<string> CBCMAC(Dictionary<string, string> option, params string[] parameter)
        {
            return Task.FromResult(TestDukpt.Hex(TestDukpt.CbcMac(TestDukpt.MacKey(TestDukpt.Hex(parameter[2])), TestDukpt.Hex(parameter[3]))));
        }

        /// <summary>
        /// parameter: key name ("Test/..." names the test key), data (hex). The TDES CBC-MAC of
        /// the data under the test key.
        /// </summary>
        public Task<string> IPAD_CBCMAC(Dictionary<string, string> option, params string[] parameter)
        {
            if (!parameter[0].StartsWith("Test/"))
                throw new ArgumentException("No such key: " + parameter[0]);
            return Task.FromResult(TestDukpt.Hex(TestDukpt.CbcMac(TestDukpt.BDK, TestDukpt.Hex(parameter[1]))));
        }

        public Task<string> SignMfgCmdEx(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> ModOIDSignDevCSR(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> IPADUpdateKeyEx(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> IPADUpdateFixedKey(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> IPADMfgUnbind(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> IPADPKIAuth(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> UpdateInitialKeyV1(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> UpdateFixedKeyV1(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> IPADSignCfg(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> DUPKTDecrypt(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }

        public Task<string> MACKeyLoad(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> MACRdrMsg(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> GetMSCKAutoGenCmd(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> UpdateAutoGenMSCK(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> UpdateMSCK(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> UpdateDukpt(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> UpdateUIKey(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }

        public Task<HealthyResponse> IsHealthy() { throw new NotSupportedException(); }
        public Task<GenerateKeyAndRandomNumberResponse> InitializeKeyExchange() { throw new NotSupportedException(); }
        public Task<KeyBlockResponse> CreateTempKBPK(GenerateTempKBPKRequest Request) { throw new NotSupportedException(); }
        public Task<KeyBlockResponse> TR31WithTempKBPK(GenerateTempKBPKRequest TempKBPK, DeriveKeyRequest TargetKey, TelsaLioTR31OptionalBlock TelsaLioBlock) { throw new NotSupportedException(); }
        public Task<KeyBlockResponse> TR31WithTransportKey(DeriveKeyRequest TransportKey, DeriveKeyRequest TargetKey, TR31Request TR31, TelsaLioTR31OptionalBlock TelsaLioBlock) { throw new NotSupportedException(); }
        public Task<KeyBlockResponse> DeriveKey(DeriveKeyRequest Request) { throw new NotSupportedException(); }
        public Task<KeyBlockResponse> TR31(TR31Request Request) { throw new NotSupportedException(); }
        public Task<ECDSAResponse> SignData(ECDSARequest Request) { throw new NotSupportedException(); }
        public Task<CMACResponse> CMAC(CMACRequest Request) { throw new NotSupportedException(); }
    }
}
