/*
 * Lists the editions with explicit values, with Community lowest at zero.
 */
namespace MelneVex.Licensing.Models;

public enum ProductEdition { Community = 0, BusinessPro = 1, Enterprise = 2 }
