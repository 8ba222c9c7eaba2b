/*
 * Result envelopes with a success flag and message; the plain form adds an optional percent, the
 * generic form a typed payload.
 */
namespace PrisaVan.Models
{
    public class RestResponse
    {
        public bool IsOk { get; set; }
        public string Message { get; set; } = string.Empty;
        public int? Percent { get; set; }
    }

    public class RestResponse<T>
    {
        public bool IsOk { get; set; }
        public string Message { get; set; } = string.Empty;
        public T? Data { get; set; }
    }
}
