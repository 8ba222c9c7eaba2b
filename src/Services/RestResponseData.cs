/*
 * Generic envelope: an ok flag and a message with an optional payload.
 */
namespace PrisaVan.Services;

public class RestResponseData<T>
{
    public bool IsOk { get; set; }

    public string? Message { get; set; }

    public T? Data { get; set; }
}
