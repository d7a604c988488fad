using LiteDB;
using System;

namespace GifClient.Model
{
    /// <summary>
    /// 制作记录（LiteDB 集合 "History"）
    /// </summary>
    public class History
    {
        public ObjectId Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// GIF 文件路径
        /// </summary>
        public string Img { get; set; }
        /// <summary>
        /// 宽x高
        /// </summary>
        public string Size { get; set; }
        public DateTime CreateTime { get; set; }
        public long FileSize { get; set; }
    }
}
