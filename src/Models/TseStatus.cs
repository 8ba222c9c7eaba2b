/*
 * Reuses the external TSE status response contract as a local sealed model type.
 */
using System.Text.Json.Serialization;

namespace PrisaVan.Models
{
    public sealed class TseStatus : Zenrono.Api.Contracts.V1.Responses.Tse.TseStatusResponse
    {
    }
}
