namespace Garretor.Recorders;

/// <summary>
/// Settings for one recorder.
/// </summary>
public class RecorderConfig
{
    /// <summary>
    /// 记录器名称
    /// </summary>
    public string Name { get; set; } = "Recorder";
    /// <summary>
    /// 是否启用记录
    /// </summary>
    public bool EnableRecord { get; set; } = true;
    /// <summary>
    /// 保留时间（秒）默认30天
    /// </summary>
    public int KeepTime { get; set; } = 2592000;
}
