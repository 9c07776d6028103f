/*
 * Explicit values keep stored numbers stable if members are reordered.
 */
namespace MelneVex.Identity.Domain.Licensing;

/// <summary>
/// Ediciones del producto.
/// </summary>
public enum ProductEdition
{
    Community = 0,
    BusinessPro = 1,
    Enterprise = 2
}
