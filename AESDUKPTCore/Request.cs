namespace AESDUKPTCore
{    
    /// <summary>
    /// Request interface for Decryption
    /// </summary>
    public interface IAESDukptDecryptRequest
    {
        /// <summary>
        /// Alphanumeric ID of BDK to derive Initial key 
        /// </summary>
        string BaseDerivationKeyName { get; set; }

        /// <summary>
        /// Key Size in bits, 128, 192 or 256
        /// </summary>
        int KeySize { get; set; }  

        /// <summary>
        /// KSN obtained from reader
        /// </summary>
        string KSN { get; set; } 

        /// <summary>
        /// Encrypted data to be decrypted to plain text
        /// </summary>
        string EncryptedData { get; set; }  
    }

    /// <summary>
    /// Request interface for Encryption
    /// </summary> 
    public interface IAESDukptEncryptRequest
    {
        /// <summary>
        /// Alphanumeric ID of BDK to derive Initial key 
        /// </summary>
        string BaseDerivationKeyName { get; set; }

        /// <summary>
        /// Key Size in bits, 128, 192 or 256
        /// </summary>
        int KeySize { get; set; } 

        /// <summary>
        /// KSN obtained from reader
        /// </summary>
        string KSN { get; set; }     

        /// <summary>
        /// clear text to be encrypted
        /// </summary>
        string ClearData { get; set; }  
    } 
}
