using System;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models
{
    /// <summary>
    /// The Magnetic Card Data structure
    /// </summary>
    public interface IMSRData : IData
    {
        /// <summary>
        /// Clear Text Bool Flag
        /// </summary>
        bool IsClearText { get; }
        /// <summary>
        /// Retrieved the Track One Value Status
        /// </summary>
        /// <returns>TrackStatus Enumeration</returns>
        TrackStatus GetTrack1Status();
        /// <summary>
        /// Retrieved the Track Two Value Status
        /// </summary>
        /// <returns>TrackStatus Enumeration</returns>
        TrackStatus GetTrack2Status();
        /// <summary>
        /// Retrieved the Track Three Value Status
        /// </summary>
        /// <returns>TrackStatus Enumeration</returns>
        TrackStatus GetTrack3Status();
        /// <summary>
        /// Masked Track One String Value
        /// </summary>
        /// <returns>Track One Value masked PAN</returns>
        string GetMaskTrack1();
        /// <summary>
        /// Masked Track Two String Value
        /// </summary>
        /// <returns>Track Two Value masked PAN</returns>
        string GetMaskTrack2();
        /// <summary>
        /// Masked Track Three String Value
        /// </summary>
        /// <returns>Track Three Value masked PAN</returns>
        string GetMaskTrack3();
        /// <summary>
        /// Decoded Track One String Value if is formated in clear text
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <returns>Track One Decoded String</returns>
        Task<String> GetDecodedTrack1(object HSM);
        /// <summary>
        /// Decoded Track Two String Value if is formated in clear text
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <returns>Track Two Decoded String</returns>
        Task<String> GetDecodedTrack2(object HSM);
        /// <summary>
        /// Decoded Track Three String Value if is formated in clear text
        /// </summary>
        /// <param name="HSM">HSM Object</param>
        /// <returns>Track Three Decoded String</returns>
        Task<String> GetDecodedTrack3(object HSM);
        /// <summary>
        /// Magnetic Card MSR KSN String
        /// </summary>
        /// <returns>MSR KSN String Representation of the Card Reader Parsed KSN</returns>
        string GetMSRKSN();
        /// <summary>
        /// Magnetic Card Magne Print KSN String
        /// </summary>
        /// <returns>Magne Print KSN String Representation of the Magnetic Card Reader Parsed KSN</returns>
        string GetMagnePrintKSN();
        /// <summary>
        /// Track One in Byte Array Format
        /// </summary>
        /// <returns>Track One Parsed Encrypted Data in Byte Array Format</returns>
        Byte[] GetTrack1();
        /// <summary>
        /// Track Two in Byte Array Format
        /// </summary>
        /// <returns>Track Two Parsed Encrypted Data in Byte Array Format</returns>
        Byte[] GetTrack2();
        /// <summary>
        /// Track Three in Byte Array Format
        /// </summary>
        /// <returns>Track Three Parsed Encrypted Data in Byte Array Format</returns>
        Byte[] GetTrack3();
        /// <summary>
        /// Magne Print in Byte Array Format
        /// </summary>
        /// <returns>Magne Print Parsed Encrypted Data in Byte Array Format</returns>
        Byte[] GetMangePrint();
        /// <summary>
        /// Magne Print Status in Byte Array Format
        /// </summary>
        /// <returns>Magne Print Status Parsed Encrypted Data in Byte Array Format</returns>
        Byte[] GetMangePrintStatus();
        /// <summary>
        /// Decrypted Magne Print Data in Byte Array Format
        /// </summary>
        /// <returns>Decrypted Magne Print Data in Byte Array Format</returns>
        Task<Byte[]> GetMangePrintData(object HSM);

    }

    /// <summary>
    /// The Track Status Enumeration Structure
    /// </summary>
    public enum TrackStatus
    {
        /// <summary>
        /// OK : Track is good
        /// </summary>
        OK = 0,
        /// <summary>
        /// Track is Empty
        /// </summary>
        Empty = 1,
        /// <summary>
        /// Track is Disabled
        /// </summary>
        Disabled = 2,
        /// <summary>
        /// Track is Bad.  Unable to read
        /// </summary>
        Bad = 3
    }
}
