/*
 * Holds a result code and text, taken either from the native module or from a wrapper exception. A
 * code of 0 counts as success, and ToString yields an empty string on success or the code and text
 * otherwise.
 */
using System;
using System.ComponentModel;
using System.Text;
namespace E84ApiNet
{
    /// <summary>
    /// 直接返回 来自服务端的应答
    /// </summary>
    public class CResult
    {
        public CResult()
        {
            nCode = 0;
            pText = "";
            bSuccess = true;
        }
        /// <summary>
        /// 此方法用于不抛出异常的情况
        /// </summary>
        /// <param name="pRC"></param>
        public CResult(E84Interface.CResultByC pRC)
        {
            nCode = pRC.nCode;
            bSuccess = (nCode == 0);
            // Decodes only the first nTextSize bytes of the fixed buffer, using Encoding.Default.
            pText = System.Text.Encoding.Default.GetString(pRC.pText, 0, pRC.nTextSize);
        }
        /// <summary>
        /// 用于抛出异常
        /// </summary>
        /// <param name="nCode"></param>
        /// <param name="pText"></param>
        public CResult(int nCode, string pText)
        {
            this.nCode = nCode;
            this.pText = pText;
            this.bSuccess = (nCode == 0);
        }

        /// <summary>
        /// 序列化结果，成功为空字符串
        /// </summary>
        /// <returns></returns>
        [Description("序列化结果，成功为空字符串")]
        public override String ToString()
        {
            if (bSuccess)
            {
                return "";
            }
            // For nCode 5 and text "timeout", this builds 错误，代码：5，描述：timeout.
            string pText = "错误，代码：";
            pText += nCode.ToString();
            pText += "，描述：";
            pText += this.pText;

            return pText;
        }


        public bool bSuccess = false;
        public int nCode;
        public string pText;
    };

}
