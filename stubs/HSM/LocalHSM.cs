// Stand-in for the hardware security module. Each member that the toolkit calls is computed
// from its inputs with public test keys: the ANSI X9.24-1 TDES test BDK and the ANSI X9.24-3
// AES sample BDK. The members that nothing calls throw NotSupportedException.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AESDUKPTCore.AESCrypto;
using AESDUKPTCore.AESDUKPT;
using Stubs;
using TelsaLio.Core.Models;
using TelsaLio.Core.Models.HSM;
using TelsaLio.Core.Models.V5;

namespace DTE.HSM
{
    public class LocalHSM : IHSM, IV5HSM, IECHSM
    {
        const string AESTestBDK = "FEDCBA9876543210F1F1F1F1F1F1F1F1";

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

        /// <summary>
        /// parameter: BDK name, KSN (20 hex), variant, data (hex). TDES DUKPT decryption (CBC, zero
        /// IV) under the PIN key of the KSN for variant 0 or 00, else under its data key; the
        /// zero padding of the last block is dropped.
        /// </summary>
        public Task<string> DUPKTDecrypt(Dictionary<string, string> option, params string[] parameter)
        {
            var ksn = TestDukpt.Hex(parameter[1]);
            var key = parameter[2] == "0" || parameter[2] == "00" ? TestDukpt.PinKey(ksn) : TestDukpt.DataKey(ksn);
            var clear = TestDukpt.Cbc(key, TestDukpt.Hex(parameter[3]), false).ToList();
            for (int i = 0; i < 7 && clear.Count > 0 && clear[clear.Count - 1] == 0; i++)
                clear.RemoveAt(clear.Count - 1);
            return Task.FromResult(TestDukpt.Hex(clear.ToArray()));
        }

        /// <summary>
        /// parameter: MSCK label, MSCI, command (hex). The TDES CBC-MAC of the command under the
        /// test key, its first 4 bytes.
        /// </summary>
        public Task<string> MACKeyLoad(Dictionary<string, string> option, params string[] parameter)
        {
            return Task.FromResult(TestDukpt.Hex(TestDukpt.CbcMac(TestDukpt.BDK, TestDukpt.Hex(parameter[2]))).Substring(0, 8));
        }

        /// <summary>
        /// parameter: KSN key path, KSN (20 hex), command (hex). The TDES DUKPT MAC of the command
        /// under the MAC key of the KSN, its first 4 bytes.
        /// </summary>
        public Task<string> MACRdrMsg(Dictionary<string, string> option, params string[] parameter)
        {
            return Task.FromResult(TestDukpt.Hex(TestDukpt.CbcMac(TestDukpt.MacKey(TestDukpt.Hex(parameter[1])), TestDukpt.Hex(parameter[2]))).Substring(0, 8));
        }

        /// <summary>
        /// An MSCK block: the label (10 ASCII bytes) and the KCV of the key the test key derives
        /// for the label and the seed.
        /// </summary>
        static string MSCKBlock(string label, string seed)
        {
            var name = Encoding.ASCII.GetBytes(label.PadRight(10).Substring(0, 10));
            return TestDukpt.Hex(name.Concat(TestDukpt.CbcMac(TestDukpt.BDK, Encoding.ASCII.GetBytes(label + seed)).Take(3)).ToArray());
        }

        /// <summary>
        /// parameter: serial number. The block that loads the generated MSCK "MSCKGEN001".
        /// </summary>
        public Task<string> GetMSCKAutoGenCmd(Dictionary<string, string> option, params string[] parameter)
        {
            return Task.FromResult(MSCKBlock("MSCKGEN001", parameter[0]));
        }

        /// <summary>
        /// parameter: current label, MSCI, new label. The block that loads the new MSCK.
        /// </summary>
        public Task<string> UpdateAutoGenMSCK(Dictionary<string, string> option, params string[] parameter)
        {
            return Task.FromResult(MSCKBlock(parameter[2], parameter[1]));
        }

        public Task<string> UpdateMSCK(Dictionary<string, string> option, params string[] parameter)
        {
            return UpdateAutoGenMSCK(option, parameter);
        }

        /// <summary>
        /// parameter: MSCI, KSID (hex), new KSID. The block that loads a TDES DUKPT key of the test
        /// BDK whose KSN begins with the KSID.
        /// </summary>
        public Task<string> UpdateDukpt(Dictionary<string, string> option, params string[] parameter)
        {
            return Task.FromResult(TestDukpt.Hex(TestDukpt.KeyBlock(TestDukpt.Hex((parameter[1] + new string('0', 20)).Substring(0, 20)))));
        }

        /// <summary>
        /// parameter: MSCI, KSID (hex), TR-31 seed. As UpdateDukpt, for the user interface key.
        /// </summary>
        public Task<string> UpdateUIKey(Dictionary<string, string> option, params string[] parameter)
        {
            return UpdateDukpt(option, parameter);
        }

        /// <summary>
        /// The AES-CMAC of the data under the AES DUKPT MAC key that the derivation data (a KSN of
        /// 24 hex digits) selects from the AES sample BDK.
        /// </summary>
        public Task<CMACResponse> CMAC(CMACRequest Request)
        {
            try
            {
                var store = new CKeyStore();
                store.Add(new CSymetricKey { Name = "Test", KeyType = KeyType._AES128_, ClearTextValue = AESTestBDK });
                var response = new AESDUKPTService(store).GenerateCMAC(new CAESDUKPTGenerateCMACRequest { BaseDerivationKeyID = "Test", KSN = Request.DerivationData, Data = Request.Data, WorkingKeyType = KeyType._AES128_, WorkingKeyUsage = KeyUsage._Message_Authentication_Generation_ });
                return Task.FromResult(new CMACResponse { StatusCode = response.StatusCode, Message = response.StatusDescription, CMAC = response.MAC });
            }
            catch (Exception e)
            {
                return Task.FromResult(new CMACResponse { StatusCode = 1, Message = e.Message });
            }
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

        public Task<HealthyResponse> IsHealthy() { throw new NotSupportedException(); }
        public Task<GenerateKeyAndRandomNumberResponse> InitializeKeyExchange() { throw new NotSupportedException(); }
        public Task<KeyBlockResponse> CreateTempKBPK(GenerateTempKBPKRequest Request) { throw new NotSupportedException(); }
        public Task<KeyBlockResponse> TR31WithTempKBPK(GenerateTempKBPKRequest TempKBPK, DeriveKeyRequest TargetKey, TelsaLioTR31OptionalBlock TelsaLioBlock) { throw new NotSupportedException(); }
        public Task<KeyBlockResponse> TR31WithTransportKey(DeriveKeyRequest TransportKey, DeriveKeyRequest TargetKey, TR31Request TR31, TelsaLioTR31OptionalBlock TelsaLioBlock) { throw new NotSupportedException(); }
        public Task<KeyBlockResponse> DeriveKey(DeriveKeyRequest Request) { throw new NotSupportedException(); }
        public Task<KeyBlockResponse> TR31(TR31Request Request) { throw new NotSupportedException(); }
        public Task<ECDSAResponse> SignData(ECDSARequest Request) { throw new NotSupportedException(); }
    }
}
