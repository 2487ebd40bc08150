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
