/// <summary>
/// 文件下载返回结果
/// </summary>
public class FileResponse<TSuccess, TName, TData>
{
    /// <summary>
    /// Each property keeps the type argument the caller chose, and the constructor copies its three
    /// arguments unchanged.
    /// </summary>
    public TSuccess success { get; set; }
    public TName name { get; set; }
    public TData data { get; set; }

    public FileResponse(TSuccess success, TName name, TData data)
    {
        this.success = success;
        this.name = name;
        this.data = data;
    }
}
