/*
 * Value holder: LoadLinkKey sends Secret and returns the reply's C4 value in KCV.
 */
using CrypteraPinPad;
using System;

namespace TelsaLio.Core.Models.oDynamo
{
    class oDynamoKeyExchangeKCV : IKeyExchangeKCV
    {
        public String Secret { get; set; }
        public String KCV { get; set; }
    }
}
