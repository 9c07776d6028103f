/*
 * Declares an empty public class with no members, fields or behavior.
 */
namespace BradeTro.Web;

public class SharedResource
{
}
