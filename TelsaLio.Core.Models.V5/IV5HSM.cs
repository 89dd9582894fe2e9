using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models.V5
{
    /// <summary>
    ///     HSM for V5 devices.
    /// </summary>
    public interface IV5HSM
    {
        /// <param name="parameter">{"MKSLOTID","MSCK", "CMDPARAM"}</param>
        Task<string> MACKeyLoad( Dictionary<string, string> option, params string[] parameter);

        /// <summary>
        /// Like MACKeyLoad, takes its inputs as an ordered positional parameter array, so callers
        /// must keep the expected order.
        /// </summary>
        Task<string> MACRdrMsg(Dictionary<string, string> option, params string[] parameter);

        /// <summary>
        /// 获取生产命令
        /// </summary>
        Task<string> GetMSCKAutoGenCmd(Dictionary<string, string> option, params string[] parameter);

        /// <summary>
        /// 配置 预加载密钥
        /// </summary>
        Task<string> UpdateAutoGenMSCK(Dictionary<string, string> option, params string[] parameter);

        /// <summary>
        /// 下传密钥
        /// </summary>
        Task<string> UpdateMSCK(Dictionary<string, string> option, params string[] parameter);

        /// <summary>
        /// 下发Dukpt密钥
        /// </summary>
        Task<string> UpdateDukpt(Dictionary<string, string> option, params string[] parameter);

        /// <summary>
        /// 下发UIK (User Interface Key)
        /// </summary>
        Task<string> UpdateUIKey(Dictionary<string, string> option, params string[] parameter);
    }
}
