/*
 * Declares an empty model class in CQL.Models that has no members.
 */
using System.Web;

namespace CQL.Models
{
    public class Common
    {
    }
}
