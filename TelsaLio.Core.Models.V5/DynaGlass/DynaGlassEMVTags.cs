/*
 * Gives V5 EMV tag access the six DynaGlass tag databases, Contact through UnionPay, numbered 0 to
 * 5.
 */
using System.Collections.Generic;

namespace TelsaLio.Core.Models.V5.DynaGlass
{
    internal class DynaGlassEMVTags : V5EMVTags
    {
        public DynaGlassEMVTags(V5Device Device)
            : base(Device)
        {
            _defaultDatabase = new Dictionary<int, string>() { { 0, "Contact" }, { 1, "PayPass" }, { 2, "PayWave" }, { 3, "ExpressPay" }, { 4, "D-PAS" }, { 5, "UnionPay" } };
        }
    }
}
