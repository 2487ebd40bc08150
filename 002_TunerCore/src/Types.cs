namespace Tuner.Core;

/// <summary>
/// 连接状态。
/// </summary>
public enum ConnectionState
{
    /// <summary>
    /// 断开。
    /// </summary>
    Disconnected,

    /// <summary>
    /// 连接中。
    /// </summary>
    Connecting,

    /// <summary>
    /// 已连接。
    /// </summary>
    Connected,
}

/// <summary>
/// 框架处理器。
/// </summary>
internal interface IFrameHandler
{
    /// <summary>
    /// 处理数据帧。
    /// </summary>
    /// <param name="frame">数据帧。</param>
    /// <param name="repo">数据源（<see cref="Repository"/> 的实例）。</param>
    void Handle(byte[] frame, Repository repo);
}

/// <summary>
/// 标记处理器所处理的帧 ID（帧头与代码的大写十六进制，如 "FA00"）。
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Class)]
internal sealed class FrameHandlerAttribute(string frameId) : System.Attribute
{
    /// <summary>
    /// 帧 ID。
    /// </summary>
    public string FrameId { get; } = frameId;
}

/// <summary>
/// 全景音效请求类别。
/// </summary>
public enum PanoramicType
{
    /// <summary>
    /// 环绕与低音数据（设备以 FA03 应答）。
    /// </summary>
    SurroundBass = 3,
}
