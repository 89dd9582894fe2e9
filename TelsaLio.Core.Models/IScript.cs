/*
 * Script base that keeps the HSM object passed to SetHSM, for subclasses to use.
 */
using TelsaLio.ScriptEngine;

namespace TelsaLio.Core.Models
{
    public abstract class IScript : CfgEnv
    {
        protected object Hsm;
        public virtual void SetHSM(object HSM)
        {
            Hsm = HSM;
        }
    }

}
