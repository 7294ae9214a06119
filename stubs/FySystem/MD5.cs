// 替代品: 外部库 FySystem.Secure 的替身, 只含 src/ 调用的成员
using System.Text;

namespace FySystem.Secure
{
    /// <summary>
    /// MD5加密
    /// </summary>
    public static class MD5
    {
        /// <summary>
        /// UTF8文本的16字节MD5
        /// </summary>
        public static byte[] MD5EncryptB(string text)
        {
            return System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(text));
        }
    }
}
