/*
 * Holds a clip's start and end time, in milliseconds.
 */
namespace GifClient.Model
{
    /// <summary>
    /// 剪辑时间范围（毫秒）
    /// </summary>
    public class TimeRange
    {
        public double StartTime { get; set; }
        public double EndTime { get; set; }
    }
}
