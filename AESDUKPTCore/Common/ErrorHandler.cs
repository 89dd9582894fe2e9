using System;
using System.ComponentModel;

namespace AESDUKPTCore.Common
{
    public static class ErrorHandler
    {
        /// <summary>
        /// Returns the text of the instance referenced by the value of this object.
        /// </summary>
        /// <param name="errorCode"></param>
        /// <returns></returns>
        public static string ToErrorString(this ErrorCodes errorCode)
        {
            // Check for a defined error in the Error Enumeration and return 
            if (Enum.IsDefined(typeof(ErrorCodes), errorCode))
                return ToStringEnums(errorCode);
            else
                return "Undefined error code";
        }

        /// <summary>
        /// Returns the text of the instance referenced by the value of this object.
        /// </summary>
        /// <param name="en"></param>
        /// <returns></returns>
        public static string ToStringEnums(Enum en)
        {
            Type type = en.GetType();
            System.Reflection.MemberInfo[] memInfo = type.GetMember(en.ToString());

            if (memInfo != null && memInfo.Length > 0)
            {
                object[] attrs = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

                if (attrs != null && attrs.Length > 0)
                    return ((DescriptionAttribute)attrs[0]).Description;
            }

            return en.ToString();
        }
    }
}
