/*
 * Lists key and derivation types as named constants, each pinned to an explicit integer code from
 * 0 to 13.
 */
using System;

namespace TelsaLio.Core.Models.HSM
{
    /// <summary>
    /// Derive Key Type Enumeration
    /// </summary>
    public enum DeriveKeyType
    {
        /// <summary>
        /// Explicit values keep every code stable even if members are reordered or new ones are
        /// inserted.
        /// </summary>
        _KDF_NIST_SP800_108_DeriveKey_128_ = 0,
        _KDF_NIST_SP800_108_DeriveKey_256_ = 1,
        _2TDEA_ = 2,
        _3TDEA_ = 3,
        _3DES_DUKPT_ = 4,
        _DUKPT_AES128_ = 5,
        _DUKPT_AES256_ = 6,
        _AES128_ = 7,
        _AES192_ = 8,
        _AES256_ = 9,
        _UDMK_KBPK_AES256 = 10,
        _FIXED_MAC_KEY_AES256 = 11,
        _FIXED_ENCRYPTION_KEY_AES256 = 12,
        _FIXED_DERIVED_KEY_AES256 = 13
    }
}
