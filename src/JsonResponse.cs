/// <summary>
/// 接口返回结果
/// </summary>
public class JsonResponse<TSuccess, TData>
{
    public TSuccess success { get; set; }
    public TData data { get; set; }

    /// <summary>
    /// Both values are stored as given, with no null check, and their types are fixed by the
    /// caller.
    /// </summary>
    public JsonResponse(TSuccess success, TData data)
    {
        this.success = success;
        this.data = data;
    }
}
