using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace TelsaLio.Core.Models
{
    /// <summary>
    /// IPAD Hardware Security Module Class Interface
    /// </summary>
    public interface IHSM
    {
        /// <summary>
        /// SignMfgCmdEx: This command is used on an HSM to sign a management/configuration command with the IPAD SCM Private Key.
        /// </summary>
        /// <param name="option">Key-Value Pair, strings </param>
        /// <param name="parameter">params string array </param>
        /// <returns>Returns Response in the form of a string representation: int:Format Code , string: Signed CMD </returns>
        Task<String> SignMfgCmdEx(Dictionary<string, string> option, params string[] parameter);

        /// <summary>
        /// ModOIDSignDevCSR: This command is used on an HSM to modify an OID to add the version, region, and model before signing a Device certificate signing request.
        /// </summary>
        /// <param name="option">Key-Value Pair, strings </param>
        /// <param name="parameter">params string array </param>
        /// <returns>Returns Response in the form of a string representation: int:Format Code , string: CSR </returns>
        Task<String> ModOIDSignDevCSR(Dictionary<string, string> option, params string[] parameter);

        /// <summary>
        /// CBCMAC: This command is used on an HSM to calculate a CBC-MAC.
        /// </summary>
        /// <param name="option">Key-Value Pair, strings </param>
        /// <param name="parameter">params string array </param>
        /// <returns>Returns Response in the form of a string representation: int:Format Code, string: CBC-MAC </returns>
        Task<String> CBCMAC(Dictionary<string, string> option, params string[] parameter);

        /// <summary>
        /// IPAD_CBCMAC: This command is used on an HSM to calculate a CBC-MAC.
        /// </summary>
        /// <param name="option">Key-Value Pair, strings </param>
        /// <param name="parameter">params string array </param>
        /// <returns>Returns Response in the form of a string representation: int:Format Code , string: CBC-MAC </returns>
        Task<String> IPAD_CBCMAC(Dictionary<string, string> option, params string[] parameter);

        /// <summary>
        /// IPADUpdateKeyEx: This command is used on an HSM to calculate a signature to update a key with the IPAD SCM Private Key.
        /// </summary>
        /// <param name="option">Key-Value Pair, strings </param>
        /// <param name="parameter">params string array </param>
        /// <returns>Returns Response in the form of a string representation: int:Format Code , string: updateKeyResponse </returns>
        Task<String> IPADUpdateKeyEx(Dictionary<string, string> option, params string[] parameter);

        /// <summary>
        /// IPADUpdateFixedKey: Allows the firmware in the SCM to load a fixed key that enables testing sequentially without having to reconfigure production management keys (does not change any PKI except security level when fixed key is loaded)
        /// </summary>
        /// <param name="option">Key-Value Pair, strings </param>
        /// <param name="parameter">params string array </param>
        /// <returns>Returns Response in the form of a string representation: int:Format Code ,  updateKeyResponse </returns>
        Task<String> IPADUpdateFixedKey(Dictionary<string, string> option, params string[] parameter);

        /// <summary>
        /// IPADMfgUnbind: Allows the firmware in the SCM to transition from Manufacturing Mode to User Mode when the cryptopgraphic keys are bound to this particular device.
        /// </summary>
        /// <param name="option">Key-Value Pair, strings </param>
        /// <param name="parameter">params string array </param>
        /// <returns>Returns Response in the form of a string representation: int:Format Code ,  updateKeyResponse </returns>
        Task<String> IPADMfgUnbind(Dictionary<string, string> option, params string[] parameter);

        /// <summary>
        /// IPADPKIAuth: This command signs a configuration authenticator with the  IPAD SCM Private Key for the authorization of the end-user to change the state of the cryptography.
        /// </summary>
        /// <param name="option">Key-Value Pair, strings </param>
        /// <param name="parameter">params string array </param>
        /// <returns>Returns Response in the form of a string representation: int:Format Code, string: Authenticator </returns>
        Task<String> IPADPKIAuth(Dictionary<string, string> option, params string[] parameter);

        /// <summary>
        /// UpdateInitialKeyV1: This command creates a signature to be inserted into an update initial key command (form tag 33).  This command is used to update the Initial Key used to generate session keys.
        /// </summary>
        /// <param name="option">Key-Value Pair, strings </param>
        /// <param name="parameter">params string array </param>
        /// <returns>Returns Response in the form of a string representation: int:Format Code, string: Initial Key </returns>
        Task<String> UpdateInitialKeyV1(Dictionary<string, string> option, params string[] parameter);

        /// <summary>
        /// UpdateFixedKeyV1: This command creates a signature to be inserted into an update fixed key command (form tag 34).  This command is used to update the Fixed Key used for ANSI MAC and an AES Wrap - Unwrap function.
        /// </summary>
        /// <param name="option">Key-Value Pair, strings </param>
        /// <param name="parameter">params string array </param>
        /// <returns>Returns Response in the form of a string representation: int:Format Code , string: Fixed Key </returns>
        Task<String> UpdateFixedKeyV1(Dictionary<string, string> option, params string[] parameter);

        /// <summary>
        /// IPADSignCfg: This command creates a signature for the configuration file. 
        /// </summary>
        /// <param name="option">Key-Value Pair, strings </param>
        /// <param name="parameter">params string array </param>
        /// <returns>Returns Response in the form of a string representation: int:Format Code , string: ConfigAuthenticator </returns>
        Task<String> IPADSignCfg(Dictionary<string, string> option, params string[] parameter);

        /// <summary>
        /// DUPKTDecrypt: This command performs a DUKPT2009 triple DES decryption process
        /// </summary>
        /// <param name="option">Key-Value Pair, strings </param>
        /// <param name="parameter">params string array </param>
        /// <returns>Returns Response in the form of a string representation: int:Format Code, string: decryptedData </returns>
        Task<String> DUPKTDecrypt(Dictionary<string, string> option, params string[] parameter);


    }
}
