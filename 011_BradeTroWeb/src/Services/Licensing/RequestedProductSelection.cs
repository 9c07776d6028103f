/*
 * One product and edition asked for in a licence request.
 */
using MelneVex.Licensing.Models;

namespace BradeTro.Web.Services.Licensing;

public sealed record RequestedProductSelection(string ProductCode, ProductEdition Edition);
