// 替代品: 外部库 FySystem.Extension 的替身, 只含 src/ 调用的成员
using System;
using System.Collections.Generic;

namespace FySystem.Extension
{
    /// <summary>
    /// 扩展方法
    /// </summary>
    public static class Extension
    {
        /// <summary>
        /// 从start读到末尾, 没有剩余字节时返回null
        /// </summary>
        public static byte[] ReadBytes(this byte[] bytes, int start)
        {
            try
            {
                if (bytes == null || start >= bytes.Length)
                    return null;

                return bytes.ReadBytes(start, bytes.Length - start);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 从start读count个字节
        /// </summary>
        public static byte[] ReadBytes(this byte[] bytes, int start, int count)
        {
            try
            {
                return bytes.AsSpan(start, count).ToArray();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 列表为null或为空
        /// </summary>
        public static bool IsNullOrEmpty<T>(this List<T> list)
        {
            return list == null || list.Count == 0;
        }
    }
}
