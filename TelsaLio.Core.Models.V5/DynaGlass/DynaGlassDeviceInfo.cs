/*
 * Exposes the reader's key slots as named information groups. The constructor registers nineteen
 * DynaGlassKeyInfo groups, each bound to one slot number. GetInfo resolves a dotted ID to a group
 * and optionally to one of its parsed details, and GetInfoID lists the group names. Each lookup
 * reads the slot from the device again through its group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5.DynaGlass
{
    public partial class DynaGlassDeviceInfo : IDeviceInfo
    {
        DynaGlassDevice Device;
        Dictionary<string, Func<Task<string>>> GetInfoFunctionList = new Dictionary<string, Func<Task<string>>>();
        List<IDeviceInfoGroup> InfoGroup = new List<IDeviceInfoGroup>();

        public DynaGlassDeviceInfo(DynaGlassDevice Device)
        {
            this.Device = Device;

            // Group names are the IDs callers pass to GetInfo, such as MFRQMKINFO used when
            // sending CMAC commands, so renaming a group changes that contract.
            var MTKInfo = new DynaGlassKeyInfo(Device, "MTK INFO", 0x1001);
            var DevTKInfo = new DynaGlassKeyInfo(Device, "DEVTK INFO", 0x1002);
            var FinTKInfo = new DynaGlassKeyInfo(Device, "FINTK INFO", 0x1003);
            var ProdTKInfo = new DynaGlassKeyInfo(Device, "PRODTK INFO", 0x1021);
            var MFGTKInfo = new DynaGlassKeyInfo(Device, "MFGTK INFO", 0x1022);
            var MkInfoInfo = new DynaGlassKeyInfo(Device, "MKIFTK INFO", 0x1081);
            var CliInfoInfo = new DynaGlassKeyInfo(Device, "CLIFTK INFO", 0x1082);
            var FReqMKInfo = new DynaGlassKeyInfo(Device, "FREQMK INFO", 0x1101);
            var MReqMKInfo = new DynaGlassKeyInfo(Device, "MREQMK INFO", 0x1102);
            var MFrqMKInfo = new DynaGlassKeyInfo(Device, "MFRQMK INFO", 0x1111);
            var CReq1MKInfo = new DynaGlassKeyInfo(Device, "CRQ1MK INFO", 0x1121);
            var DKPTM0Info = new DynaGlassKeyInfo(Device, "DKPTM0 INFO", 0x2000);
            var DKPTM1Info = new DynaGlassKeyInfo(Device, "DKPTM1 INFO", 0x2001);
            var DKPTM2Info = new DynaGlassKeyInfo(Device, "DKPTM2 INFO", 0x2002);
            var DKPTM3Info = new DynaGlassKeyInfo(Device, "DKPTM3 INFO", 0x2003);
            var DKPTM4Info = new DynaGlassKeyInfo(Device, "DKPTM4 INFO", 0x2004);
            var DKPTM5Info = new DynaGlassKeyInfo(Device, "DKPTM5 INFO", 0x2005);
            var DKPTM6Info = new DynaGlassKeyInfo(Device, "DKPTM6 INFO", 0x2006);
            var DKPTM7Info = new DynaGlassKeyInfo(Device, "DKPTM7 INFO", 0x2007);

            // The order of adding sets the order GetInfoID reports.
            InfoGroup.Add(MTKInfo);
            InfoGroup.Add(DevTKInfo);
            InfoGroup.Add(FinTKInfo);
            InfoGroup.Add(ProdTKInfo);
            InfoGroup.Add(MFGTKInfo);
            InfoGroup.Add(MkInfoInfo);
            InfoGroup.Add(CliInfoInfo);
            InfoGroup.Add(FReqMKInfo);
            InfoGroup.Add(MReqMKInfo);
            InfoGroup.Add(MFrqMKInfo);
            InfoGroup.Add(CReq1MKInfo);
            InfoGroup.Add(DKPTM0Info);
            InfoGroup.Add(DKPTM1Info);
            InfoGroup.Add(DKPTM2Info);
            InfoGroup.Add(DKPTM3Info);
            InfoGroup.Add(DKPTM4Info);
            InfoGroup.Add(DKPTM5Info);
            InfoGroup.Add(DKPTM6Info);
            InfoGroup.Add(DKPTM7Info);
        }

        string _SN = string.Empty;

        /// <summary>
        /// "GROUP" gives a key slot group's whole info, "GROUP.KEY" one detail of it; names are
        /// compared without spaces and case, so "MFRQMKINFO.KEYID" is the KeyID of "MFRQMK INFO".
        /// </summary>
        public async Task<IData> GetInfo(string ID)
        {
            // Splitting into at most two parts keeps any further dots in the detail name, so A.B.C
            // asks group A for detail B.C.
            var Parts = ID.Split(new char[] { '.' }, 2);
            var Group = InfoGroup.FirstOrDefault(x => string.Compare(x.ID.Replace(" ", ""), Parts[0].Replace(" ", ""), true) == 0);
            if (Group == null)
            {
                throw new InvalidOperationException("Device doesn't have this information ID - " + ID);
            }
            if (Parts.Length == 1)
            {
                // A bare group name returns the raw slot reply followed by key=value lines.
                return new StringData(await Group.GetInfo(), "String");
            }
            // Detail names are those built by DynaGlassKeyInfo, such as KeyID or KCV. A failed
            // slot read surfaces as a ResultException from the group.
            var Detail = (await Group.GetDetailInfo()).FirstOrDefault(x => string.Compare(x.Key.Replace(" ", ""), Parts[1].Replace(" ", ""), true) == 0);
            // FirstOrDefault on a dictionary yields a default pair with a null Key when nothing
            // matches, which is how a missing detail is detected.
            if (Detail.Key == null)
            {
                throw new InvalidOperationException("Device doesn't have this information ID - " + ID);
            }
            return new StringData(Detail.Value, "String");
        }

        public Task<IEnumerable<string>> GetInfoID()
        {
            // Names keep their spaces, as in MTK INFO, and GetInfo still accepts them.
            return Task.FromResult(InfoGroup.Select(x => x.ID));
        }
    }
}
