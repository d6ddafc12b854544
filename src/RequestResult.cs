/*
 * Wraps a server reply; isOk holds only for the exact lowercase state "ok".
 */
namespace MessageHelper
{
    /// <summary>
    /// 服务器的JSON应答
    /// </summary>
    public class RequestResult<T>
    {
        public string state { get; set; }
        public string message { get; set; }
        public T data { get; set; }
        public bool isOk { get { return state == "ok"; } }
    }
}
