using System;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.HSM
{
    /// <summary>
    /// The EC Hardware Security Module Class Interface
    /// </summary>
    public interface IECHSM
    {
        /// <summary>
        /// Asynchronous Method to check the health of the HSM
        /// </summary>
        /// <returns>Healthy Response</returns>
        Task<HealthyResponse> IsHealthy();
        /// <summary>
        /// Asynchronous Method to initialize a Key Exchange
        /// </summary>
        /// <returns>Generated Key and Random Number Response</returns>
        Task<GenerateKeyAndRandomNumberResponse> InitializeKeyExchange();
        /// <summary>
        /// Asynchronous Method to create a Temporary KBPK
        /// </summary>
        /// <param name="Request">Temporary KBPK Request</param>
        /// <returns>Key Block Response</returns>
        Task<KeyBlockResponse> CreateTempKBPK(GenerateTempKBPKRequest Request);
        /// <summary>
        /// Asynchronous Method to build a TR-31 Key Block with a Temporary KBPK
        /// </summary>
        /// <param name="TempKBPK">Temporary KBPK Request</param>
        /// <param name="TargetKey">Target Key Request</param>
        /// <param name="TelsaLioBlock">Optional Block</param>
        /// <returns>Key Block Response</returns>
        Task<KeyBlockResponse> TR31WithTempKBPK(GenerateTempKBPKRequest TempKBPK, DeriveKeyRequest TargetKey, TelsaLioTR31OptionalBlock TelsaLioBlock);
        /// <summary>
        /// Asynchronous Method to build a TR-31 Key Block with a Transport Key
        /// </summary>
        /// <param name="TransportKey">Transport Key Request</param>
        /// <param name="TargetKey">Target Key Request</param>
        /// <param name="TR31">TR-31 Request</param>
        /// <param name="TelsaLioBlock">Optional Block</param>
        /// <returns>Key Block Response</returns>
        Task<KeyBlockResponse> TR31WithTransportKey(DeriveKeyRequest TransportKey, DeriveKeyRequest TargetKey, TR31Request TR31, TelsaLioTR31OptionalBlock TelsaLioBlock);
        /// <summary>
        /// Asynchronous Method to derive a Key
        /// </summary>
        /// <param name="Request">Derive Key Request</param>
        /// <returns>Key Block Response</returns>
        Task<KeyBlockResponse> DeriveKey(DeriveKeyRequest Request);
        /// <summary>
        /// Asynchronous Method to build a TR-31 Key Block
        /// </summary>
        /// <param name="Request">TR-31 Request</param>
        /// <returns>Key Block Response</returns>
        Task<KeyBlockResponse> TR31(TR31Request Request);
        /// <summary>
        /// Asynchronous Method to sign data with ECDSA
        /// </summary>
        /// <param name="Request">ECDSA Request</param>
        /// <returns>ECDSA Response</returns>
        Task<ECDSAResponse> SignData(ECDSARequest Request);
        /// <summary>
        /// Asynchronous Method to calculate a CMAC
        /// </summary>
        /// <param name="Request">CMAC Request</param>
        /// <returns>CMAC Response</returns>
        Task<CMACResponse> CMAC(CMACRequest Request);
    }
}
