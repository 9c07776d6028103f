/*
 * Converts free-form edition text from license payloads into ProductEdition and maps editions back
 * to lowercase tier names. Unrecognised input always ends as Community.
 */
namespace MelneVex.Licensing.Models;

public static class ProductEditionParser
{
    public static bool TryParseEdition(string? value, out ProductEdition edition)
    {
        edition = ProductEdition.Community;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var normalized = value.Trim();
        // Enum member names match first, ignoring case. Enum.TryParse also accepts numeric strings
        // even when no member has that value.
        if (Enum.TryParse<ProductEdition>(normalized, ignoreCase: true, out var numericEdition))
        {
            edition = numericEdition;
            return true;
        }

        // Aliases are matched after lowercasing, so "Business_Pro" becomes BusinessPro. Anything
        // else returns false, with edition left at Community.
        switch (normalized.ToLowerInvariant())
        {
            case "free":
            case "community":
                edition = ProductEdition.Community;
                return true;
            case "pro":
            case "professional":
            case "business_pro":
            case "business":
            case "businesspro":
                edition = ProductEdition.BusinessPro;
                return true;
            case "enterprise":
            case "enterprisepro":
                edition = ProductEdition.Enterprise;
                return true;
            default:
                return false;
        }
    }

    public static ProductEdition ParseEditionOrDefault(string? value)
        => TryParseEdition(value, out var edition)
            ? edition
            : ProductEdition.Community;

    /// <summary>
    /// Any value outside the two named cases, including undefined numbers, yields "community".
    /// </summary>
    public static string ToTierName(ProductEdition edition)
        => edition switch
        {
            ProductEdition.Enterprise => "enterprise",
            ProductEdition.BusinessPro => "businesspro",
            _ => "community"
        };
}
