// 替代品: 外部库 FySystem.IO 的 CSon 的替身, 只含 src/ 调用的成员
// 只保存具名的字符串值和嵌套的CSon
// 字节格式: 1字节 有无StringValue [+ 4字节长度 + UTF8], 2字节 字段数, 每个字段: 2字节长度 + 名称 + CSon
using System;
using System.Collections.Generic;
using System.Text;

namespace FySystem.IO
{
    /// <summary>
    /// 数据对象
    /// </summary>
    public class CSon
    {
        private Dictionary<string, CSon> _fields = new Dictionary<string, CSon>();

        /// <summary>
        /// 字符串值
        /// </summary>
        public string StringValue { get; set; }

        /// <summary>
        /// 字段, 不存在时为null
        /// </summary>
        public CSon this[string name]
        {
            get { return _fields.TryGetValue(name, out var field) ? field : null; }
            set { _fields[name] = value; }
        }

        /// <summary>
        /// 追加到字节列表
        /// </summary>
        public void ToBytesList(ref List<byte> bytes)
        {
            try
            {
                bytes.Add(StringValue == null ? (byte)0 : (byte)1);
                if (StringValue != null)
                {
                    var valueBytes = Encoding.UTF8.GetBytes(StringValue);
                    bytes.AddRange(BitConverter.GetBytes(valueBytes.Length));
                    bytes.AddRange(valueBytes);
                }

                bytes.AddRange(BitConverter.GetBytes((ushort)_fields.Count));
                foreach (var field in _fields)
                {
                    var nameBytes = Encoding.UTF8.GetBytes(field.Key);
                    bytes.AddRange(BitConverter.GetBytes((ushort)nameBytes.Length));
                    bytes.AddRange(nameBytes);
                    field.Value.ToBytesList(ref bytes);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 从index开始解析, 不超过length
        /// </summary>
        public static CSon Parse(ReadOnlySpan<byte> span, ref int index, int length)
        {
            try
            {
                span = span.Slice(0, length);
                CSon result = new CSon();

                if (span[index++] == 1)
                {
                    int valueLen = BitConverter.ToInt32(span.Slice(index));
                    index += 4;
                    result.StringValue = Encoding.UTF8.GetString(span.Slice(index, valueLen));
                    index += valueLen;
                }

                int count = BitConverter.ToUInt16(span.Slice(index));
                index += 2;
                for (var i = 0; i < count; i++)
                {
                    int nameLen = BitConverter.ToUInt16(span.Slice(index));
                    index += 2;
                    string name = Encoding.UTF8.GetString(span.Slice(index, nameLen));
                    index += nameLen;
                    result[name] = Parse(span, ref index, length);
                }

                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
