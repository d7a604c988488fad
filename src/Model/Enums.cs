namespace GifClient.Model
{
    /// <summary>
    /// 画布比例
    /// </summary>
    public enum WidthHeightRatio
    {
        Auto,
        F11,
        D11,
        D169,
        D916,
        Round
    }

    /// <summary>
    /// 播放效果
    /// </summary>
    public enum Pattern
    {
        None,
        PingPong,
        Reverse
    }

    /// <summary>
    /// 水印显示状态
    /// </summary>
    public enum WatermarkState
    {
        Show,
        Hide
    }

    /// <summary>
    /// 图层效果
    /// </summary>
    public enum Effects
    {
        None
    }
}

namespace GifClient.ViewModels
{
    /// <summary>
    /// 登录步骤
    /// </summary>
    public enum LoginStep
    {
        Wechat,
        Tel,
        Bind
    }
}
