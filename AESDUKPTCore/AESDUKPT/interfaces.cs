/*
 * Declares the request and response shapes and the service contract for DUKPT operations: initial
 * key derivation, encryption, decryption, card data encryption and decryption, and CMAC
 * generation. Most requests name the base derivation key by ID and give the working key type,
 * usage and KSN. The card-data responses repeat those fields next to a numeric StatusCode and a
 * text description. Only interfaces are declared here, so no behaviour is fixed.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

using AESDUKPTCore.AESCrypto;

namespace AESDUKPTCore.AESDUKPT
{
    public interface IAESDUKPTRequest
    {
        string BaseDerivationKeyID { get; set; }
        KeyType WorkingKeyType { get; set; }
        KeyUsage WorkingKeyUsage { get; set; }
        string KSN { get; set; }
        string Data { get; set; }
    }

    public interface IAESDUKPTDecryptCardDataRequest
    {
        string BaseDerivationKeyID { get; set; }
        KeyType WorkingKeyType { get; set; }
        KeyUsage WorkingKeyUsage { get; set; }
        string KSN { get; set; }
        /// <summary>
        /// A list, so any number of tracks can go in one request, with a single MagnePrint value
        /// beside them.
        /// </summary>
        List<string> EncryptedTrackData { get; set; }
        string EncryptedMagnePrint { get; set; }
    }

    public interface IAESDUKPTEncryptCardDataRequest
    {
        string BaseDerivationKeyID { get; set; }
        KeyType WorkingKeyType { get; set; }
        KeyUsage WorkingKeyUsage { get; set; }
        string KSN { get; set; }
        List<string> TrackData { get; set; }
        string MagnePrint { get; set; }
    }

    public interface IAESDUKPTDecryptCardDataResponse
    {
        string BaseDerivationKeyID { get; set; }
        KeyType WorkingKeyType { get; set; }
        KeyUsage WorkingKeyUsage { get; set; }
        string KSN { get; set; }
        List<string> DecryptedTrackData { get; set; }
        string DecryptedMagnePrint { get; set; }
        /// <summary>
        /// The outcome is carried in the response as a code and a description, next to the data
        /// fields.
        /// </summary>
        int StatusCode { get; set; }
        string StatusDescription { get; set; }
    }

    public interface IAESDUKPTEncryptCardDataResponse
    {
        string BaseDerivationKeyID { get; set; }
        KeyType WorkingKeyType { get; set; }
        KeyUsage WorkingKeyUsage { get; set; }
        string KSN { get; set; }
        List<string> EncryptedTrackData { get; set; }
        string EncryptedMagnePrint { get; set; }
        int StatusCode { get; set; }
        string StatusDescription { get; set; }
    }

    public interface IAESDUKPTGenerateCMACRequest
    {
        string BaseDerivationKeyID { get; set; }
        KeyType WorkingKeyType { get; set; }
        KeyUsage WorkingKeyUsage { get; set; }
        string KSN { get; set; }
        string Data { get; set; }
    }

    public interface IAESDUKPTGenerateCMACResponse
    {
        int StatusCode { get; set; }
        string StatusDescription { get; set; }
        /// <summary>
        /// The result comes back as a string, and unlike the card-data responses this response
        /// carries no key or KSN fields.
        /// </summary>
        string MAC { get; set; }
    }

    public interface IAESDUKPTService
    {
        /// <summary>
        /// This overload takes the base key value itself in BaseKey instead of naming a stored key.
        /// </summary>
        IAESDukptDeriveIKResponse DeriveIK(IAESDukptDeriveIKRequestEx request);

        /// <summary>
        /// This overload carries only the BDK's name, so the key value must be looked up from
        /// elsewhere.
        /// </summary>
        IAESDukptDeriveIKResponse DeriveIK(IAESDukptDeriveIKRequest request);

        IAESDukptDecryptResponse Decrypt(AESDUKPTRequest request);

        IAESDukptEncryptResponse Encrypt(AESDUKPTRequest request);

        IAESDUKPTDecryptCardDataResponse DecryptCardData(IAESDUKPTDecryptCardDataRequest request);

        IAESDUKPTEncryptCardDataResponse EncryptCardData(IAESDUKPTEncryptCardDataRequest request);

        IAESDUKPTGenerateCMACResponse GenerateCMAC(IAESDUKPTGenerateCMACRequest request);
    }

    public interface IAESDukptDeriveIKRequestEx
    {
        string BaseKey { get; set; }
        /// <summary>
        /// The property name is lower-case keyType, and implementers must match that spelling
        /// exactly.
        /// </summary>
        KeyType keyType { get; set; }
        string InitialKeyID { get; set; }
    }

    public interface IAESDukptDeriveIKRequest
    {
        string BaseDerivationKeyName { get; set; }
        KeyType keyType { get; set; }
        string InitialKeyID { get; set; } 
    }

    public interface IAESDukptDeriveIKResponse
    {
        int StatusCode { get; set; }
        int StatusText { get; set; }
        string DerivedInitialKey { get; set; }
    }

    public interface IAESDukptDecryptResponse
    {
        int StatusCode { get; set; }
        int StatusText { get; set; }
        string DecryptedData { get; set; }
    }

    public interface IAESDukptEncryptResponse
    {
        int StatusCode { get; set; }
        int StatusText { get; set; } 
        string EncryptedData { get; set; } 
    }
}
