/*
 * Plain request and response shapes for exchanges with an HSM service, covering key generation,
 * temporary key building, key derivation, TR-31 key blocks, ECDSA signing and CMAC. The responses
 * derive from EcdheResponse and so share its StatusCode and Message. The classes hold only
 * auto-properties with no defaults or checks, so the list and dictionary properties stay null
 * until assigned.
 */
using System;
using System.Collections.Generic;

namespace TelsaLio.Core.Models.HSM
{
    /// <summary>
    /// A named component and whether it is working; collected in HealthyResponse.Components.
    /// </summary>
    public class ComponentStatus
    {
        public string Name { get; set; }
        public bool IsWorking { get; set; }
    }

    public class HealthyResponse
    {
        public double Status { get; set; }
        public List<ComponentStatus> Components { get; set; }
    }

    /// <summary>
    /// Base for the response types: each derived class adds its payload to this status code and
    /// message.
    /// </summary>
    public class EcdheResponse
    {
        public int StatusCode { get; set; }
        public string Message { get; set; }

    }

    public class GenerateKeyAndRandomNumberResponse : EcdheResponse
    {
        public string PrivateKey { get; set; }
        public string PublicKey { get; set; }
        public string RandomNumber { get; set; }
    }

    /// <summary>
    /// Pairs a host private key with a device public key plus additional data, all as strings.
    /// </summary>
    public class GenerateTempKBPKRequest
    {
        public string PrivateHostKey { get; set; }
        public string PublicDeviceKey { get; set; }
        public string AdditionalData { get; set; }
    }
    
    public class KeyBlockResponse : EcdheResponse
    {
        public String KeyBlock { get; set; }
        public String KCV { get; set; }
    }

    /// <summary>
    /// Optional-block fields as named strings. TR31Request takes its optional block as a dictionary
    /// instead, and nothing shown converts between the two.
    /// </summary>
    public class TelsaLioTR31OptionalBlock
    {
        public string KeyClass { get; set; }
        public string KeyID { get; set; }
        public string TransportKeyID { get; set; }
        public string DUKPTDataTypeRestrictionBitmask { get; set; }
        public string DeviceSerialNumber { get; set; }
        public string ChallengeToken { get; set; }

    }

    public class DeriveKeyRequest
    {
        public DeriveKeyType keyType { get; set; }
        public string Cryptogram { get; set; }
        public string DerivationData { get; set; }
    }

    public class TR31Request
    {
        public string KeyUsage { get; set; }
        public string Algorithm { get; set; }
        public string ModeOfUse { get; set; }
        public string Cryptogram { get; set; }
        public string DerivationData { get; set; }
        public string KeyEncryptionKey { get; set; }
        /// <summary>
        /// Keys and values are both strings; null unless set.
        /// </summary>
        public Dictionary<string, string> OptionalBlock { get; set; }
    }

    public class ECDSARequest {
        public string KeyPath { get; set; }
        public string Data { get; set; }
        public string Algorithm { get; set; }
    }
    public class ECDSAResponse : EcdheResponse {
        public string Signature { get; set; }
    }
    public class CMACRequest {
        public string KeyPath { get; set; }
        public string DerivationData { get; set; }
        public string Data { get; set; }
    }
    public class CMACResponse : EcdheResponse {
        public string CMAC { get; set; }
    }

}
