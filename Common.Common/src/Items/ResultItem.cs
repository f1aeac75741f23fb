using System.Net;

namespace Common.Common
{
    /// <summary>
    /// The outcome of a call: a new item counts as succeeded until IsOk is set to false.
    /// </summary>
    public class ResultItem
    {
        public bool IsOk { get; set; } = true;
        public string Message { get; set; }
        public object Data { get; set; }
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

        public ResultItem()
        {
        }

        public ResultItem(bool isOk, object data, string message, HttpStatusCode statusCode)
        {
            IsOk = isOk;
            Data = data;
            Message = message;
            StatusCode = statusCode;
        }
    }
}
