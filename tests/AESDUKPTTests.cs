/*
 * Tests the AES DUKPT library from outside: a service built over a key store holding one 128-bit
 * base key, and the lower-level derivation, CBC and CMAC classes beneath it. Each test builds a
 * fresh service, runs values through it, and checks results against fixed expected hex or against
 * the same value rebuilt by hand from the lower-level classes, so service and primitives must
 * agree. Requests appear both as the library's own types and as the caller-written classes below,
 * which implement the library's request interfaces.
 */
using System.Collections.Generic;
using AESDUKPTCore;
using AESDUKPTCore.AESCrypto;
using AESDUKPTCore.AESDUKPT;
using AESDUKPTCore.Common;
using AESDUKPTCore.KDF;
using Xunit;

namespace TelsaLio.Tests
{
    public class AESDUKPTTests
    {
        /// <summary>
        /// A 32-hex-digit, 128-bit AES base key; Service registers it in the store under name test
        /// and key set 0001.
        /// </summary>
        const string BDK = "FEDCBA9876543210F1F1F1F1F1F1F1F1";
        /// <summary>
        /// Initial key ID 1234567890123456 followed by transaction counter 00000001, as the
        /// derivations below pair them: that ID with counter 1.
        /// </summary>
        const string KSN = "123456789012345600000001";

        // The caller's own request types, as a user of the library writes them.
        class DeriveRequest : IAESDukptDeriveIKRequest
        {
            public string BaseDerivationKeyName { get; set; }
            public KeyType keyType { get; set; }
            public string InitialKeyID { get; set; }
        }

        class DecryptCardRequest : IAESDUKPTDecryptCardDataRequest
        {
            public string BaseDerivationKeyID { get; set; }
            public KeyType WorkingKeyType { get; set; }
            public KeyUsage WorkingKeyUsage { get; set; }
            public string KSN { get; set; }
            public List<string> EncryptedTrackData { get; set; }
            public string EncryptedMagnePrint { get; set; }
        }

        static AESDUKPTService Service()
        {
            // The single stored key is reached both by its name, test, and by its key set ID,
            // 0001, in the tests below.
            var store = new CKeyStore();
            store.Add(new CSymetricKey { Name = "test", KeySetID = "0001", KeyType = KeyType._AES128_, ClearTextValue = BDK });
            return new AESDUKPTService(store);
        }

        /// <summary>
        /// Converts hex to bytes; the count returned through n is discarded.
        /// </summary>
        static byte[] Bytes(string hex) => HexEncoding.GetBytes(hex, out int n);

        [Fact]
        public void DerivesTheStandardKeys()
        {
            var service = Service();
            // The initial key is derived two ways, from the base key given in clear and from the
            // stored key named test, and both must give the same value.
            Assert.Equal("1273671EA26AC29AFA4D1084127652A1", service.DeriveIK(new CAESDukptDeriveIKRequestEx { BaseKey = BDK, keyType = KeyType._AES128_, InitialKeyID = "1234567890123456" }).DerivedInitialKey);
            Assert.Equal("1273671EA26AC29AFA4D1084127652A1", service.DeriveIK(new DeriveRequest { BaseDerivationKeyName = "test", keyType = KeyType._AES128_, InitialKeyID = "1234567890123456" }).DerivedInitialKey);

            var dukpt = new AES_DUKPT();
            var ik = Bytes("1273671EA26AC29AFA4D1084127652A1");
            var ikid = Bytes("1234567890123456");
            // Derives the intermediate derivation key for counter 1 from the initial key; the next
            // assertion instead derives a PIN working key from the base key in one host-side call.
            var intermediate = dukpt.Derive_Key(ik, KeyType._AES128_, dukpt.Create_Derivation_Data(DerivationPurpose._Derivation_or_WorkingKey_, KeyUsage._Key_Derivation_, KeyType._AES128_, ikid, 1));
            Assert.Equal("4F21B565BAD9835E112B6465635EAE44", HexEncoding.ToString(intermediate));
            Assert.Equal("AF8CB133A78F8DC2D1359F18527593FB", HexEncoding.ToString(dukpt.Host_Derive_Working_Key(Bytes(BDK), KeyType._AES128_, KeyUsage._PIN_Encryption_, KeyType._AES128_, ikid, 1)));
        }

        [Fact]
        public void EncryptThenDecryptRoundTrips()
        {
            var service = Service();
            var request = new AESDUKPTRequest { BaseDerivationKeyID = "test", WorkingKeyType = KeyType._AES128_, WorkingKeyUsage = KeyUsage._Data_Encryption_Both_Ways_, KSN = KSN, Data = "0102030405" };

            var encrypted = service.Encrypt(request).EncryptedData;
            // Five data bytes come back as 32 hex digits, one 16-byte AES block, which decrypts to
            // the input followed by eleven zero bytes of padding.
            Assert.Equal(32, encrypted.Length);
            request.Data = encrypted;
            Assert.Equal("01020304050000000000000000000000", service.Decrypt(request).DecryptedData);

            // The root-namespace request decrypts with the PIN key its KSN selects.
            var pinKey = new AES_DUKPT().Host_Derive_Working_Key(Bytes(BDK), KeyType._AES128_, KeyUsage._PIN_Encryption_, KeyType._AES128_, Bytes("1234567890123456"), 5);
            // Encrypted by hand under a zero IV with the counter-5 PIN key, so the service must
            // derive the same key from KSN counter 00000005.
            var block = AESCryptoService.AES_Encrypt_CBC(pinKey, new byte[16], Bytes("00112233445566778899AABBCCDDEEFF"));
            var decrypted = service.Decrypt(new CAESDukptDecryptRequest { BaseDerivationKeyName = "test", KeySize = 128, KSN = "123456789012345600000005", EncryptedData = HexEncoding.ToString(block) });
            Assert.Equal("00112233445566778899AABBCCDDEEFF", decrypted.DecryptedData);
        }

        [Fact]
        public void CardDataRoundTrips()
        {
            var service = Service();
            // Tracks go in as hex of their ASCII text, yet the decrypted tracks are compared as
            // text, while the two-byte MagnePrint comes back as hex padded with zeros.
            var tracks = new List<string> { "2542343131313131313131313131313131315E", "3B343131313131313131313131313131313F" };
            var encrypted = service.EncryptCardData(new CAESDUKPTEncryptCardDataRequest { BaseDerivationKeyID = "0001", WorkingKeyType = KeyType._AES128_, WorkingKeyUsage = KeyUsage._Data_Encryption_Both_Ways_, KSN = KSN, TrackData = tracks, MagnePrint = "A1B2" });
            Assert.Equal(0, encrypted.StatusCode);

            // Decrypts through the caller-written request type, feeding in the encrypted tracks
            // and MagnePrint straight from the encryption result.
            var decrypted = service.DecryptCardData(new DecryptCardRequest { BaseDerivationKeyID = "0001", WorkingKeyType = KeyType._AES128_, WorkingKeyUsage = KeyUsage._Data_Encryption_Both_Ways_, KSN = KSN, EncryptedTrackData = encrypted.EncryptedTrackData, EncryptedMagnePrint = encrypted.EncryptedMagnePrint });

            Assert.Equal(0, decrypted.StatusCode);
            Assert.Equal(new[] { "%B4111111111111111^", ";4111111111111111?" }, decrypted.DecryptedTrackData);
            Assert.StartsWith("A1B2000000", decrypted.DecryptedMagnePrint);
        }

        [Fact]
        public void CMACFollowsSP800_38B()
        {
            // Fixed expected subkeys K1 and K2 and MACs for an empty message and a one-block
            // message check the CMAC class alone before the service's MAC is compared with it.
            var cmac = new CMAC_NIST_SP800_38B();
            var key = Bytes("2B7E151628AED2A6ABF7158809CF4F3C");
            cmac.GenerateSubKeysK1K2(key, out byte[] k1, out byte[] k2);
            Assert.Equal("FBEED618357133667C85E08F7236A8DE", HexEncoding.ToString(k1));
            Assert.Equal("F7DDAC306AE266CCF90BC11EE46D513B", HexEncoding.ToString(k2));
            Assert.Equal("BB1D6929E95937287FA37D129B756746", HexEncoding.ToString(cmac.GenerateAESCMAC(key, new byte[0])));
            Assert.Equal("070A16B46B4D4144F79BDD9DD04A287C", HexEncoding.ToString(cmac.GenerateAESCMAC(key, Bytes("6BC1BEE22E409F96E93D7E117393172A"))));

            var service = Service();
            var mac = service.GenerateCMAC(new CAESDUKPTGenerateCMACRequest { BaseDerivationKeyID = "test", WorkingKeyType = KeyType._AES128_, WorkingKeyUsage = KeyUsage._Message_Authentication_Generation_, KSN = KSN, Data = "6BC1BEE22E409F96E93D7E117393172A" });
            // The service's MAC must equal a CMAC computed by hand under the MAC-generation
            // working key for counter 1.
            var macKey = new AES_DUKPT().Host_Derive_Working_Key(Bytes(BDK), KeyType._AES128_, KeyUsage._Message_Authentication_Generation_, KeyType._AES128_, Bytes("1234567890123456"), 1);
            Assert.Equal(HexEncoding.ToString(cmac.GenerateAESCMAC(macKey, Bytes("6BC1BEE22E409F96E93D7E117393172A"))), mac.MAC);
        }

        [Fact]
        public void ServiceErrors()
        {
            var service = Service();
            // A four-digit KSN, far short of 24 hex digits, makes Encrypt throw.
            var request = new AESDUKPTRequest { BaseDerivationKeyID = "test", WorkingKeyType = KeyType._AES128_, WorkingKeyUsage = KeyUsage._Data_Encryption_Both_Ways_, KSN = "1234", Data = "00" };
            Assert.Throws<AESDukptException>(() => service.Encrypt(request));

            request.KSN = KSN;
            // With a valid KSN restored, an unknown base key name also throws.
            request.BaseDerivationKeyID = "unknown";
            Assert.Throws<AESDukptException>(() => service.Decrypt(request));

            // Undecryptable track data, five bytes that are not a whole AES block, does not throw:
            // the result carries status 1 and a description.
            var decrypted = service.DecryptCardData(new DecryptCardRequest { BaseDerivationKeyID = "test", WorkingKeyType = KeyType._AES128_, WorkingKeyUsage = KeyUsage._Data_Encryption_Both_Ways_, KSN = KSN, EncryptedTrackData = new List<string> { "0102030405" } });
            Assert.Equal(1, decrypted.StatusCode);
            Assert.Equal("Unable to decrypt track data", decrypted.StatusDescription);
        }
    }
}
